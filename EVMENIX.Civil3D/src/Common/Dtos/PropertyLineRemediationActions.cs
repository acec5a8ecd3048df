/*
 * Two stable identifiers for property-line fixes, each string spelled exactly like its constant
 * name, letter case included.
 */
namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Stable remediation action identifiers.
    /// </summary>
    public static class PropertyLineRemediationActions
    {
        public const string CreateFeatureLineFromSurface = "CreateFeatureLineFromSurface";
        public const string AssignElevationFromSurface = "AssignElevationFromSurface";
    }
}
