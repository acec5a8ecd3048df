/*
 * Strategy that checks one edge against another within a minimum and maximum extension, returning
 * a PointDistanceError or null; the projection cache is optional.
 */
using global::Utils.CurveUtils;
using global::Dtos;

namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Strategies
{
    public interface IHangCheckerStrategy
    {
        PointDistanceError? CheckHangs(EdgeWrapperBase currentEdge,
            EdgeWrapperBase otherEdge,
            double minExtension,
            double maxExtension,
            HangingDetectorProjectionCache? projectionCache = null);
    }
}
