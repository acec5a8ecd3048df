namespace EVMENIX.Civil3D.Common.Telemetry
{
    /// <summary>
    /// Single source of truth for the destination-sequence PostHog event names.
    /// The C# ingress tap, the CAD-thread attribution, the browser telemetry
    /// helper and the installed bridge manifest must all agree on these
    /// byte-for-byte; any new event lands here first.
    /// </summary>
    public static class PostHogEventNames
    {
        // Continuity: ingress + attribution
        public const string PluginWebMessageReceived = "plugin_web_message_received";
        /// <summary>
        /// Command lifecycle events: started, then one of completed, failed or cancelled.
        /// </summary>
        public const string PluginCommandStarted = "plugin_command_started";
        public const string PluginCommandCompleted = "plugin_command_completed";
        public const string PluginCommandFailed = "plugin_command_failed";
        public const string PluginCommandCancelled = "plugin_command_cancelled";

        // Continuity: progress / renderer-ready
        public const string PluginProgressUpdated = "plugin_progress_updated";
        /// <summary>
        /// Renderer-ready signal, and the fallback used when it does not arrive.
        /// </summary>
        public const string PluginProgressReadyReceived = "plugin_progress_ready_received";
        public const string PluginProgressFallbackTriggered = "plugin_progress_fallback_triggered";

        // Continuity: lifecycle / update / Sentry
        public const string PluginInitialized = "plugin_initialized";
        public const string PluginRibbonInitialized = "plugin_ribbon_initialized";
        /// <summary>
        /// Update check events: started, then completed, available or failed.
        /// </summary>
        public const string PluginUpdateCheckStarted = "plugin_update_check_started";
        public const string PluginUpdateCheckCompleted = "plugin_update_check_completed";
        public const string PluginUpdateCheckAvailable = "plugin_update_check_available";
        public const string PluginUpdateCheckFailed = "plugin_update_check_failed";
        /// <summary>
        /// Sentry startup outcome events.
        /// </summary>
        public const string PluginSentryInitialized = "plugin_sentry_initialized";
        public const string PluginSentrySkipped = "plugin_sentry_skipped";
        public const string PluginSentryFailed = "plugin_sentry_failed";

        // Continuity: window lifecycle (positive confirmation that a surface view opened)
        public const string PluginWindowOpened = "plugin_window_opened";

        // High-value CAD actions
        public const string CadExportStarted = "cad_export_started";
        /// <summary>
        /// Export events: started, then succeeded or failed.
        /// </summary>
        public const string CadExportSucceeded = "cad_export_succeeded";
        public const string CadExportFailed = "cad_export_failed";
    }
}
