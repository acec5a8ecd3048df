using System;
using System.Collections.Generic;
using Core;

namespace EVMENIX.Civil3D.Common.Telemetry
{
    /// <summary>
    /// Decides which progress task names are work progress worth a telemetry event. Messages that
    /// only use the progress channel to signal the web UI (tab activation, layer refresh, cancel,
    /// the export events that have their own cad_export_* telemetry) are left out.
    /// </summary>
    public static class ProgressTelemetryTaskFilter
    {
        private static readonly HashSet<string> _excludedTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "UnknownTask",
            "Ready to start",
            "ProjectLayersRefresh",
            "LayerPickCancelled",
            WebSocketTask.ExportToCadStarted.Name,
            WebSocketTask.ExportToCadTrace.Name,
            WebSocketTask.ExportToCadComplete.Name,
            WebSocketTask.ExportToCadSucceeded.Name,
            WebSocketTask.ExportToCadFailed.Name,
            WebSocketTask.ActivatePaletteTab.Name,
            WebSocketTask.ActivateDocument.Name,
            WebSocketTask.OpenDocName.Name,
            WebSocketTask.CancelProcess.Name,
            WebSocketTask.GraphComputed.Name
        };

        public static bool ShouldEmit(string taskName)
        {
            return !string.IsNullOrWhiteSpace(taskName) && !_excludedTasks.Contains(taskName.Trim());
        }
    }
}
