/*
 * Checks one lot-line edge against another edge for a hang: it runs HangingDetector with
 * isBetweenRW false, traces the decision through WatchedHangTracer, and returns the error only
 * when HangDistancePolicy finds its distance reportable.
 */
namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Strategies;

using global::Dtos;
using global::Utils.CurveUtils;
using Managers;
using Wrappers;

public class LotLineHangCheckerStrategy : IHangCheckerStrategy
{
    public PointDistanceError? CheckHangs(
        EdgeWrapperBase currentEdge,
        EdgeWrapperBase otherEdge,
        double minExtension,
        double maxExtension,
        HangingDetectorProjectionCache projectionCache = null)
    {
        PointDistanceError? error = HangingDetector.GetInvalidIntersectionNodesOptimized(
            currentEdge, otherEdge, minExtension, maxExtension, isBetweenRW: false, projectionCache);

        if (error != null && error.Value.ErrorType != EVMENIX.Civil3D.Common.Types.NodeErrorType.None)
        {
            double d = error.Value.Distance;
            bool r = HangDistancePolicy.IsReportable(
                d, maxExtension, DocumentManager.GlobalEqualPointTolerance,
                DocumentManager.MinIssueLengthToFlag, DocumentManager.VerySmallNodeIssueLengthToFlag);
            // Traced before the decision is acted on, so rejected hangs are recorded too.
            WatchedHangTracer.Record(currentEdge, otherEdge,
                error.Value.ErrorType.ToString(), d, r, maxExtension);
            if (r)
            {
                return error.Value;
            }
        }
        else
        {
            // A null result and a None result are both traced with a NaN distance and give null.
            WatchedHangTracer.Record(currentEdge, otherEdge,
                error == null ? "detector_returned_null" : "ErrorType.None",
                double.NaN, false, maxExtension);
        }

        return null;
    }
}
