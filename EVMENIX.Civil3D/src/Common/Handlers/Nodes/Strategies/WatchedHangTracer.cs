/*
 * Appends a one-line trace of each hang decision to a log file under the local application data
 * folder, only for edges whose handle is in a fixed watch set compared case-insensitively.
 */
namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Strategies;

using System;
using System.Collections.Generic;
using System.IO;

internal static class WatchedHangTracer
{
    private static readonly HashSet<string> Watched =
        new(StringComparer.OrdinalIgnoreCase) { "B29", "B2A", "B2B", "B79" };

    private static readonly string OutPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LORDETEC", "Civil3D", "Logs", "hang-decisions.log");

    public static void Record(
        EdgeWrapperBase currentEdge,
        EdgeWrapperBase otherEdge,
        string outcome,
        double distance,
        bool reportable,
        double maxExtension)
    {
        try
        {
            string handle = currentEdge?.HandleId;
            // Null, empty or unwatched handles return at once, so unwatched edges cost only a set
            // lookup.
            if (string.IsNullOrEmpty(handle) || !Watched.Contains(handle))
            {
                return;
            }

            // Format R writes doubles so they round-trip exactly; a missing distance prints as
            // NaN.
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {handle}:{currentEdge.JsonLayerName} " +
                          $"vs {otherEdge?.HandleId}:{otherEdge?.JsonLayerName} " +
                          $"outcome={outcome} dist={distance:R} reportable={reportable} maxExt={maxExtension:R}";
            // Any exception from building or writing the line is discarded, so tracing cannot
            // interrupt the caller.
            File.AppendAllText(OutPath, line + Environment.NewLine);
        }
        catch
        {
        }
    }
}
