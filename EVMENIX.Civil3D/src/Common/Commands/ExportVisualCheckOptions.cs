namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>Runtime toggle for the export visual check. Disabled by default.</summary>
    public static class ExportVisualCheckOptions
    {
        /// <summary>
        /// A mutable static field, so a change affects every caller for the rest of the process
        /// lifetime.
        /// </summary>
        public static bool Enabled = false;
    }
}
