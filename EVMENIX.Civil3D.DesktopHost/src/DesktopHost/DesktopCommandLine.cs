using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EVMENIX.Civil3D.DesktopHost;

/// <summary>
/// Reads the arguments the plug-in's DesktopCompanionLauncher passes: flags such as
/// <c>--dev-startup</c>, <c>--shutdown</c> and <c>--open-testing-files</c>, and the valued flags
/// <c>--owner-pid &lt;pid&gt;</c> and <c>--civil-year &lt;yyyy&gt;</c>.
/// </summary>
internal static class DesktopCommandLine
{
    internal static bool HasFlag(IEnumerable<string> args, string flag)
    {
        return args?.Any(arg => string.Equals(arg?.Trim(), flag, StringComparison.OrdinalIgnoreCase)) ?? false;
    }

    /// <summary>
    /// The whole number that follows the flag, or null when the flag is absent or its value is not
    /// a number.
    /// </summary>
    internal static int? GetIntValue(IReadOnlyList<string> args, string flag)
    {
        if (args == null)
        {
            return null;
        }

        for (var i = 0; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i]?.Trim(), flag, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }
}
