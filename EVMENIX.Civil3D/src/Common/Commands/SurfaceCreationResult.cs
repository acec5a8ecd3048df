namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Outcome of SurfaceManagerCore.CreateSurfaceAndApplyLabels: success with the main surface
    /// (null in a zone-only export), or the reason nothing or not everything was built.
    /// </summary>
    public sealed class SurfaceCreationResult
    {
        private SurfaceCreationResult(bool isSuccess, SurfaceHandle mainSurface, string outcome, StyleKind? failedStyle = null)
        {
            IsSuccess = isSuccess;
            MainSurface = mainSurface;
            Outcome = outcome;
            FailedStyle = failedStyle;
        }

        public bool IsSuccess { get; }

        public SurfaceHandle MainSurface { get; }

        /// <summary>
        /// "created", "zone_only", "skipped_no_feature_lines", "main_surface_creation_failed" or
        /// "style_resolution_failed".
        /// </summary>
        public string Outcome { get; }

        /// <summary>
        /// The style kind that could not be resolved, for a style resolution failure.
        /// </summary>
        public StyleKind? FailedStyle { get; }

        public static SurfaceCreationResult Ok(SurfaceHandle mainSurface) => new(true, mainSurface, "created");

        public static SurfaceCreationResult OkZoneOnly() => new(true, SurfaceHandle.Null, "zone_only");

        public static SurfaceCreationResult SkippedNoFeatureLines() => new(false, SurfaceHandle.Null, "skipped_no_feature_lines");

        public static SurfaceCreationResult FailedMainSurfaceCreation() => new(false, SurfaceHandle.Null, "main_surface_creation_failed");

        public static SurfaceCreationResult FailedStyleResolution(StyleKind failedStyle) => new(false, SurfaceHandle.Null, "style_resolution_failed", failedStyle);
    }
}
