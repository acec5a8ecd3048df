using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using EdgeWrapperBase = EVMENIX.Civil3D.Common.EdgeWrapperBase;
using NodeWrapper = EVMENIX.Civil3D.Common.NodeWrapper;

namespace Dtos
{
    /// <summary>
    /// Entry point of the hang analysis: hands a pair of curves to the right of way checker when
    /// the pair is checked against a right of way, otherwise to the lot line checker.
    /// </summary>
    public static class HangChecker
    {
        private static readonly HangCheckerBase LotLineChecker = new LotLineHangChecker();
        private static readonly HangCheckerBase RightOfWayChecker = new RightOfWayHangChecker();

        /// <summary>
        /// Measures how far curve A's end overruns or falls short of curve B. Never returns an
        /// empty result: "no hang" is a result with ErrorType None.
        /// </summary>
        public static PointDistanceError AnalyzeHang(
            Curve curveA,
            Curve curveB,
            double minGap,
            double maxGap,
            ISet<NodeWrapper> nodesA,
            ISet<NodeWrapper> nodesB,
            Intersect intersectionEnds,
            double tolerance,
            bool isBetweenRightOfWays,
            EdgeWrapperBase edgeWrapperA,
            EdgeWrapperBase edgeWrapperB)
        {
            HangCheckerBase checker = isBetweenRightOfWays ? RightOfWayChecker : LotLineChecker;
            return checker.AnalyzeHang(curveA, curveB, minGap, maxGap, nodesA, nodesB, intersectionEnds, tolerance, edgeWrapperA, edgeWrapperB);
        }
    }
}
