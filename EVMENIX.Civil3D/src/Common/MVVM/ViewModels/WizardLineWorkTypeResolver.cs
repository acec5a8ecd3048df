/*
 * Maps a wizard page path to the line-work type string sent to the page, using a case-insensitive
 * substring match. A null path throws ArgumentNullException, and a path that matches no marker
 * throws InvalidOperationException.
 */
using System;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    public static class WizardLineWorkTypeResolver
    {
        public static string ResolveLineWorkType(string webviewPath)
        {
            if (webviewPath == null) throw new ArgumentNullException(nameof(webviewPath));

            // Markers are tested in this order, so a path containing both "3d-checks" and
            // "2d-checks" resolves to "3D".
            if (webviewPath.IndexOf("pre-file-check", StringComparison.OrdinalIgnoreCase) >= 0)
                return "PRE_FILE_CHECK";
            if (webviewPath.IndexOf("3d-checks", StringComparison.OrdinalIgnoreCase) >= 0)
                return "3D";
            if (webviewPath.IndexOf("2d-checks", StringComparison.OrdinalIgnoreCase) >= 0)
                return "2D";

            throw new InvalidOperationException($"Unknown wizard path '{webviewPath}'.");
        }
    }
}
