namespace EVMENIX.Civil3D.Common.Constants
{
    /// <summary>
    /// Names of the plug-in's telemetry events, in the snake_case form the other events use
    /// (for example "cad_export_started").
    /// </summary>
    public static class PluginTelemetryEventNames
    {
        /// <summary>
        /// A progress update of a long-running task, sent at most once per throttled step.
        /// </summary>
        public const string PluginProgressUpdated = "plugin_progress_updated";
    }
}
