/*
 * Stable string codes for property-line validation failures. Each value is spelled exactly like
 * its constant name, so a stored or logged code reads back without a mapping.
 */
namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Stable failure codes produced by the shared validator.
    /// </summary>
    public static class PropertyLineFailureCodes
    {
        public const string WrongEntityType = "WrongEntityType";
        public const string ZeroElevationFeatureLine = "ZeroElevationFeatureLine";
        public const string ZeroElevationPolyline3d = "ZeroElevationPolyline3d";
        public const string NoRemediableCurveOnLayer = "NoRemediableCurveOnLayer";
        public const string InvalidBoundaryEntityCount = "InvalidBoundaryEntityCount";
        public const string ValidationUnavailable = "ValidationUnavailable";
        public const string IgnoredCivilGradingObject = "IgnoredCivilGradingObject";

        /// <summary>
        /// Second group of codes; as above, changing a string value breaks matching against any
        /// code produced with the old spelling.
        /// </summary>
        public const string OpenBoundaryFeatureLine = "OpenBoundaryFeatureLine";
        public const string NotFeatureLine = "NotFeatureLine";
        public const string SiteMismatch = "SiteMismatch";
    }
}
