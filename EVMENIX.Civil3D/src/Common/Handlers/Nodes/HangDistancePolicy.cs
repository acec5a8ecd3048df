/*
 * Decides whether a measured hang distance is reportable: it must exceed the equal-point tolerance
 * and not exceed maxExtension.
 */
namespace EVMENIX.Civil3D.Common.Handlers.Nodes;

internal static class HangDistancePolicy
{
    public static bool IsReportable(
        double distance,
        double maxExtension,
        double equalPointTolerance,
        double minIssueLengthToFlag,
        double verySmallNodeIssueLengthToFlag)
    {
        if (distance <= equalPointTolerance || distance > maxExtension)
        {
            return false;
        }

        // Inside that window, only long or very small distances pass; e.g. thresholds 0.5 and 0.01
        // drop 0.3.
        return distance >= minIssueLengthToFlag || distance < verySmallNodeIssueLengthToFlag;
    }
}
