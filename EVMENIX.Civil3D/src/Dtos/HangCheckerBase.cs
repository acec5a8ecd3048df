/*
 * Shared groundwork for the overhang and underhang checks between two curves. Derived checkers
 * implement AnalyzeHang and the two protected handlers, and use the helpers here to build their
 * inputs and results. FindIntersectionPoint flattens both curves to the XY plane, keeps the
 * crossing nearest an end of curveA and reports whether that point lies on each curve.
 * AreCurvesColinearAtEndpoint and the endpoint-node resolvers then narrow down the case. Outcomes
 * are PointDistanceError values, filled with a stable handle id and an ElementType from the
 * helpers. The element checks read ExtensionInfo lists already stored on an edge instead of
 * intersecting curves again, and the overhang one is guarded against re-entry on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using NodeWrapper = EVMENIX.Civil3D.Common.NodeWrapper;
using EdgeWrapperBase = EVMENIX.Civil3D.Common.EdgeWrapperBase;
using ElementType = EVMENIX.Civil3D.Common.Types.ElementType;
using CustomPoint3dComparer = EVMENIX.Civil3D.Common.CustomPoint3dComparer;
using ExtensionInfo = EVMENIX.Civil3D.Common.ExtensionInfo;
using Point3dWrapper = EVMENIX.Civil3D.Common.Wrappers.Point3dWrapper;
using NodeErrorType = EVMENIX.Civil3D.Common.Types.NodeErrorType;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Handlers.Nodes;

namespace Dtos
{
    /// <summary>
    /// Holds no instance state of its own, so a derived checker's results depend only on its
    /// arguments and the shared DocumentManager tolerances.
    /// </summary>
    public abstract class HangCheckerBase
    {
        /// <summary>
        /// Entry point each derived checker supplies. Because PointDistanceError is used as a
        /// nullable value type in this class, a "nothing wrong" outcome is a value with ErrorType
        /// None, as built by CreateNoErrorObject, rather than null.
        /// </summary>
        public abstract PointDistanceError AnalyzeHang(Curve curveA, Curve curveB, double minGap, double maxGap, ISet<NodeWrapper> nodesA, ISet<NodeWrapper> nodesB, Intersect intersectionEnds, double tolerance, EdgeWrapperBase edgeWrapperA, EdgeWrapperBase edgeWrapperB);
        
        /// <summary>
        /// Optional result: a derived handler returns null when it has no verdict for this case.
        /// </summary>
        protected abstract PointDistanceError? HandleNodeNotFoundCase((Point3d Point, double Distance)? pointOnCurveA, Curve curveA, Point3d ip, double minGap, double maxGap, ISet<NodeWrapper> nodesB, CustomPoint3dComparer comparor, Point3dWrapper wrapperA, NodeWrapper endNode, NodeWrapper startNode, EdgeWrapperBase edgeWrapperA, string currentCurveHandleId, string testingCurveHandleId, ElementType currentElement, ElementType testingElement);
        protected abstract PointDistanceError? HandleOverhangWhenOnBothCurves(Curve curveA, NodeWrapper foundNodeA, Point3d ip, double maxGap, NodeWrapper endNode, NodeWrapper startNode, EdgeWrapperBase edgeWrapperA, string currentCurveHandleId, string testingCurveHandleId, ElementType currentElement, ElementType testingElement);

        /// <summary>
        /// Re-entry flag for CheckElementsOverhangUnderhang. ThreadStatic gives each thread its own
        /// copy, so a check running on one thread never blocks a check on another.
        /// </summary>
        [ThreadStatic]
        private static bool _isCheckingOverhangUnderhang;

        /// <summary>
        /// Per-run DTO id: edge-scoped UNS handle when set; otherwise AutoCAD on a frozen snapshot wrapper (tests).
        /// New/recreated crop surfaces carry a valid UNS handle in normal API runs.
        /// </summary>
        protected static string GetStableCurveHandleIdForDto(EdgeWrapperBase edgeWrapper, Curve curve)
        {
            // The edge's handle id wins whenever it is non-empty. The curve's database handle is
            // only the fallback, and a null curve gives an empty string, so the id is never null.
            if (!string.IsNullOrEmpty(edgeWrapper?.HandleId))
                return edgeWrapper.HandleId;
            return curve?.ObjectId.Handle.ToString() ?? string.Empty;
        }

        /// <summary>Shared endpoint tolerance (same as profile building / <see cref="DocumentManager.EndpointMatchTolerance"/>).</summary>
        protected static double EndpointMatchTolerance => DocumentManager.EndpointMatchTolerance;

        /// <summary>
        /// When two nodes coincide in plan at a crop endpoint, prefer the owner edge's serialized node.
        /// Isolated multi-BSR runs can leave the opposite stale crop node as the ActiveNodeSet representative.
        /// </summary>
        protected static NodeWrapper ResolveNodeAtCurveEndpoint(ISet<NodeWrapper> nodes, Point3d endpoint, NodeWrapper fallback)
        {
            // Read once so that every comparison in this call uses the same tolerance as profile
            // building.
            double tol = EndpointMatchTolerance;
            // Projects each node to its plan X,Y. Nodes without an OriginalPosition map to null,
            // and the selection helper, not this method, decides what happens to them and when the
            // fallback is returned.
            return HangEndpointSelection.ResolveAtEndpoint(nodes, fallback, endpoint.X, endpoint.Y,
                node => node?.OriginalPosition != null
                    ? new HangEndpointSelection.PlanPosition(node.OriginalPosition.X, node.OriginalPosition.Y)
                    : null,
                tol);
        }

        /// <summary>
        /// Swaps a candidate node for the owner edge's own node at the same plan spot. Start is
        /// tested before end, so on a very short edge whose two ends both match, the start node
        /// wins.
        /// </summary>
        protected static NodeWrapper ResolveOwnerEndpointNode(EdgeWrapperBase ownerEdge, NodeWrapper candidate)
        {
            // Without an owner edge or a candidate position there is nothing to compare, and the
            // candidate (possibly null) comes back unchanged.
            if (ownerEdge == null || candidate?.OriginalPosition == null)
                return candidate;

            double tol = EndpointMatchTolerance;
            if (IsSamePlanPosition(ownerEdge.StartNode, candidate, tol))
                return ownerEdge.StartNode;
            if (IsSamePlanPosition(ownerEdge.EndNode, candidate, tol))
                return ownerEdge.EndNode;
            return candidate;
        }

        /// <summary>
        /// Compares only X and Y and ignores Z, so nodes stacked at different elevations count as
        /// the same position.
        /// </summary>
        private static bool IsSamePlanPosition(NodeWrapper node, NodeWrapper other, double tolerance)
        {
            Point3dWrapper a = node?.OriginalPosition;
            Point3dWrapper b = other?.OriginalPosition;
            if (a == null || b == null)
                return false;

            // The test is a per-axis box, not a Euclidean distance. With tolerance 0.01, offsets
            // of 0.008 and 0.009 both pass even though the straight-line gap is about 0.012.
            return Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;
        }

        /// <summary>
        /// A result for a pair with no issue: no point, zero distance and ErrorType None. It still
        /// carries both curve ids and element kinds so the caller can tell which pair was checked.
        /// </summary>
        protected PointDistanceError CreateNoErrorObject(string currentCurveHandleId, string testingCurveHandleId, ElementType currentElement = ElementType.LotLine, ElementType testingElement = ElementType.LotLine)
        {
            return new PointDistanceError
            {
                Point = null,
                Distance = 0,
                ErrorType = NodeErrorType.None,
                CurrentCurveHandleId = currentCurveHandleId,
                TestingCurveHandleId = testingCurveHandleId,
                CurrentElement = currentElement,
                TestingElement = testingElement
            };
        }

        /// <summary>
        /// Maps a JSON layer name to an element kind, ignoring case. A null, empty or unrecognised
        /// name falls back to LotLine, so the method never fails and always returns a kind.
        /// </summary>
        protected ElementType GetElementTypeFromJsonLayerName(string jsonLayerName)
        {
            if (string.IsNullOrEmpty(jsonLayerName))
                return ElementType.LotLine;

            if (jsonLayerName.Equals(LayerManager.LOTLINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.LotLine;
            if (jsonLayerName.Equals(LayerManager.RIGHT_OF_WAY_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.RightOfWay;
            if (jsonLayerName.Equals(LayerManager.CURB_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.Curb;
            if (jsonLayerName.Equals(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.EdgeOfPavement;
            if (jsonLayerName.Equals(LayerManager.EDGE_OF_SWALE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.EdgeOfSwale;
            if (jsonLayerName.Equals(LayerManager.ROAD_CENTER_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.RoadCenterLine;
            if (jsonLayerName.Equals(LayerManager.PROPERTY_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.PropertyLine;
            if (jsonLayerName.Equals(LayerManager.POND_TOP_OF_BANK_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.PondTopOfBank;
            if (jsonLayerName.Equals(LayerManager.LIMIT_OF_GRADE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.LimitOfGrade;
            if (jsonLayerName.Equals(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.LimitOfExclusion;
            if (jsonLayerName.Equals(LayerManager.BASIN_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.Basin;

            return ElementType.LotLine;
        }

        /// <summary>
        /// Gives the same mapping as the instance method, including the LotLine fallback, for
        /// callers that have no checker instance.
        /// </summary>
        public static ElementType GetElementTypeFromJsonLayerNameStatic(string jsonLayerName)
        {
            if (string.IsNullOrEmpty(jsonLayerName))
                return ElementType.LotLine;

            if (jsonLayerName.Equals(LayerManager.LOTLINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.LotLine;
            if (jsonLayerName.Equals(LayerManager.RIGHT_OF_WAY_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.RightOfWay;
            if (jsonLayerName.Equals(LayerManager.CURB_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.Curb;
            if (jsonLayerName.Equals(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.EdgeOfPavement;
            if (jsonLayerName.Equals(LayerManager.EDGE_OF_SWALE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.EdgeOfSwale;
            if (jsonLayerName.Equals(LayerManager.ROAD_CENTER_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.RoadCenterLine;
            if (jsonLayerName.Equals(LayerManager.PROPERTY_LINE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.PropertyLine;
            if (jsonLayerName.Equals(LayerManager.POND_TOP_OF_BANK_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.PondTopOfBank;
            if (jsonLayerName.Equals(LayerManager.LIMIT_OF_GRADE_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.LimitOfGrade;
            if (jsonLayerName.Equals(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.LimitOfExclusion;
            if (jsonLayerName.Equals(LayerManager.BASIN_JSON_NAME, StringComparison.OrdinalIgnoreCase))
                return ElementType.Basin;

            return ElementType.LotLine;
        }

        /// <summary>
        /// Checks if two curves are colinear at endpoints.
        /// Returns true if the intersection point is at an endpoint of either curve and the tangents there are parallel (colinear).
        /// </summary>
        protected bool AreCurvesColinearAtEndpoint(Curve curveA, Curve curveB, Point3d intersectionPoint, double endpointTolerance = 1.0, double parallelTolerance = 0.984807753012208) // cos(10deg)
        {
            // Any failure in the geometry calls below ends in the catch, which treats the pair as
            // not colinear.
            try
            {
                // Check if intersection point is at an endpoint of either curve
                double distA_End = intersectionPoint.DistanceTo(curveA.StartPoint);
                // distA_End holds the distance to curveA's start point and distA_Start the
                // distance to its end point. Only their comparison at the tangent step relies on
                // this.
                double distA_Start = intersectionPoint.DistanceTo(curveA.EndPoint);
                // A point within endpointTolerance (1.0 by default) of either end of a curve
                // counts as being at that curve's endpoint.
                bool onA = distA_End <= endpointTolerance || distA_Start <= endpointTolerance;
                
                double distB_Start = intersectionPoint.DistanceTo(curveB.StartPoint);
                double distB_End = intersectionPoint.DistanceTo(curveB.EndPoint);
                bool onB = distB_Start <= endpointTolerance || distB_End <= endpointTolerance;

                // The point only has to be at an endpoint of one of the two curves to continue; it
                // need not be at an endpoint of both.
                if (!onA && !onB)
                    return false;

                // The fallback parameter is the end of curveA nearer to the point: distA_End is
                // the distance to the start, so a point closer to the start picks StartParam.
                Vector3d tangentA = GetTangentNearPoint(curveA, intersectionPoint, distA_End <= distA_Start ? curveA.StartParam : curveA.EndParam);
                Vector3d tangentB = GetTangentNearPoint(curveB, intersectionPoint, distB_Start <= distB_End ? curveB.StartParam : curveB.EndParam);

                // A zero or near-zero derivative has no direction, and GetNormal would be
                // meaningless, so such a pair is reported as not colinear.
                if (tangentA.Length <= DocumentManager.GlobalEqualPointTolerance ||
                    tangentB.Length <= DocumentManager.GlobalEqualPointTolerance)
                    return false;

                Vector3d normalA = tangentA.GetNormal();
                Vector3d normalB = tangentB.GetNormal();

                // The absolute value makes opposite directions count as parallel. With the default
                // cos(10°) of about 0.985, tangents 5° apart (0.996) pass and tangents 15° apart
                // (0.966) fail.
                double dot = Math.Abs(normalA.DotProduct(normalB));
                return dot >= parallelTolerance;
            }
            catch (Exception ex)
            {
                // If we can't check colinearity, be conservative and return false
                GradingFeatureLinesLogger.Debug("\nWarning: Could not check colinearity at endpoint: " + ex.Message + "\n");
                return false;
            }
        }

        /// <summary>
        /// Gets the tangent at the point's projection onto the curve, without extending the curve.
        /// If that throws, it uses the given end parameter, and if that also throws, it returns a
        /// zero vector, which AreCurvesColinearAtEndpoint rejects.
        /// </summary>
        private static Vector3d GetTangentNearPoint(Curve curve, Point3d point, double fallbackParam)
        {
            try
            {
                Point3d closest = curve.GetClosestPointTo(point, false);
                double param = curve.GetParameterAtPoint(closest);
                return curve.GetFirstDerivative(param);
            }
            catch
            {
                try
                {
                    return curve.GetFirstDerivative(fallbackParam);
                }
                catch
                {
                    return new Vector3d(0.0, 0.0, 0.0);
                }
            }
        }

        protected (Point3d IntersectionPoint, bool IsOnCurveA, bool IsOnCurveB, Point3d ClosestPoint, Point3dWrapper IpFromCurveOneWrapper, (Point3d, double)? PointOnCurveA)? FindIntersectionPoint(Curve curveA, Curve curveB, Intersect intersectionEnds, double tolerance, double minGap)
        {
            // Filled by IntersectWith below. Every point in it is a crossing in the XY projection.
            Point3dCollection intersectionPoints = new Point3dCollection();
            Point3d firstPoint;

            // Use an XY-aligned plane for intersection so this method behaves consistently
            // for single-level and multi-level alignments. Vertical separation between
            // levels no longer produces false intersections.
            using (Plane intersectionPlane = new Plane(Point3d.Origin, Vector3d.ZAxis))
            {
                // With ProjectPlane semantics the crossings are found in plan, so curves at
                // different elevations still meet here if they cross in XY.
                curveA.IntersectWith(curveB, intersectionEnds, intersectionPlane, intersectionPoints, System.IntPtr.Zero, System.IntPtr.Zero);
            }
            if (intersectionPoints.Count == 0)
                return null;

            var startA = curveA.StartPoint;
            var endA = curveA.EndPoint;
            // With several crossings, the one nearest either end of curveA is kept, since hangs
            // are judged at curve ends. For example, crossings 0.3 and 40 units from curveA's
            // nearest end keep the 0.3 one.
            firstPoint = intersectionPoints.Cast<Point3d>()
                .OrderBy(ip => Math.Min(ip.DistanceTo(startA), ip.DistanceTo(endA)))
                .First();

            try
            {
                // Passing false means the curve is not extended, so a crossing found on an
                // extension snaps back to the nearest point of the real curve.
                Point3d ipFromCurveOne = curveA.GetClosestPointTo(firstPoint, false);
                // Keeps the crossing's plan X,Y but takes Z from curveA, giving a point at
                // curveA's elevation.
                Point3d ipFromCurveOneAdj = new Point3d(firstPoint.X, firstPoint.Y, ipFromCurveOne.Z);
                (Point3d, double)? pointOnCurveA = Checker.IsPointOnCurve(curveA, ipFromCurveOneAdj, false, tolerance);
                // On curve A only if the on-curve test succeeds and the point it returns lies
                // strictly closer than minGap to the adjusted point.
                bool isIpOnCurveAAligned = pointOnCurveA != null && pointOnCurveA.Value.Item1.DistanceTo(ipFromCurveOneAdj) < minGap;

                Point3d ipFromCurveTwo = curveB.GetClosestPointTo(firstPoint, false);
                Point3d ipFromCurveTwoAdj = new Point3d(firstPoint.X, firstPoint.Y, ipFromCurveTwo.Z);
                // Use a very tight tolerance for curveB check to avoid false positives at t=0 or t=1
                (Point3d, double)? pointOnCurveB = Checker.IsPointOnCurve(curveB, ipFromCurveTwoAdj, false, 1e-06);
                // Same rule for curve B, using its own Z from its closest point. The result is
                // only compared with minGap and never returned as a point.
                bool isIpOnCurveBAligned = pointOnCurveB != null && pointOnCurveB.Value.Item1.DistanceTo(ipFromCurveTwoAdj) < minGap;

                Point3dWrapper ipFromCurveOneWrapper = Point3dWrapper.ToPoint3dWrapper(ipFromCurveOne);

                // Tuple order matters to callers. IntersectionPoint is the Z-adjusted point on
                // curveA, while ClosestPoint and its wrapper are the raw closest point on curveA
                // before the XY override.
                return (ipFromCurveOneAdj, isIpOnCurveAAligned, isIpOnCurveBAligned, ipFromCurveOne, ipFromCurveOneWrapper, pointOnCurveA);
            }
            catch (Exception)
            {
                // A failure in any closest-point or on-curve call makes the whole method return
                // null, the same as when the curves do not cross at all.
                GradingFeatureLinesLogger.Debug("Hang Checker failed to compute closestpointto");
                return null;
            }
        }

        #region Non-Last underhangs Elements
        /// <summary>
        /// Reports whether any extension of the edge meets another element at the given node. Nine
        /// lists are tried in a fixed order, and the first match returns true. A null or empty list
        /// is skipped, and an edge with no match in any list gives false.
        /// </summary>
        protected bool CheckElementsIntersections(NodeWrapper nakedNode, EdgeWrapperBase edgeWrapper)
        {
            double spatialTolerance = DocumentManager.GlobalEqualPointTolerance;
            double maxGap = DocumentManager.MaxIssueLengthToFlag;

            if (edgeWrapper.RightOfWaysExtensionInfo != null && edgeWrapper.RightOfWaysExtensionInfo.Any() && 
                edgeWrapper.RightOfWaysExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }
            
            if (edgeWrapper.SidewalkExtensionInfo != null && edgeWrapper.SidewalkExtensionInfo.Any() && 
                 edgeWrapper.SidewalkExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }

            if (edgeWrapper.CurbExtensionInfo != null && edgeWrapper.CurbExtensionInfo.Any() && 
                edgeWrapper.CurbExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }

            if (edgeWrapper.EdgeOfPavementExtensionInfo != null && edgeWrapper.EdgeOfPavementExtensionInfo.Any() && 
                edgeWrapper.EdgeOfPavementExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }

            if (edgeWrapper.PropertyLineExtensionInfo != null && edgeWrapper.PropertyLineExtensionInfo.Any() && 
                edgeWrapper.PropertyLineExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }

            if (edgeWrapper.PondTopOfBankExtensionInfo != null && edgeWrapper.PondTopOfBankExtensionInfo.Any() && 
                edgeWrapper.PondTopOfBankExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }

            if (edgeWrapper.LimitOfGradeExtensionInfo != null && edgeWrapper.LimitOfGradeExtensionInfo.Any() && 
                edgeWrapper.LimitOfGradeExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }

            if (edgeWrapper.LimitOfExclusionExtensionInfo != null && edgeWrapper.LimitOfExclusionExtensionInfo.Any() && 
                edgeWrapper.LimitOfExclusionExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }

            if (edgeWrapper.BasinExtensionInfo != null && edgeWrapper.BasinExtensionInfo.Any() && 
                edgeWrapper.BasinExtensionInfo.Any(extensionInfo => HasIntersectionAtNode(nakedNode, extensionInfo)))
            {
                return true;
            }

            return false;
        }
        #endregion

        #region Overhang Underhang Elements
        /// <summary>
        /// Unlike CheckElementsIntersections, this looks only at the edge's right-of-way
        /// extensions. It returns true as soon as one of them has a hang error against the edge it
        /// meets.
        /// </summary>
        protected bool CheckElementsOverhangUnderhang(EdgeWrapperBase edgeWrapper, double minExtension, double maxExtension)
        {
            // Any call made on this thread while the flag is set returns false at once, so this
            // check cannot recurse into itself.
            if (_isCheckingOverhangUnderhang)
                return false;
            try
            {
                // Set inside try so that the finally clears it on every exit, including an
                // exception or the early return true. Otherwise later checks on this thread would
                // always return false.
                _isCheckingOverhangUnderhang = true;

                if (edgeWrapper.RightOfWaysExtensionInfo != null && edgeWrapper.RightOfWaysExtensionInfo.Any() && 
                    edgeWrapper.RightOfWaysExtensionInfo.Any(extensionInfo => CheckExtensionInfoOverhangUnderhang(extensionInfo, edgeWrapper, minExtension, maxExtension)))
                {
                    return true;
                }
            }
            finally
            {
                _isCheckingOverhangUnderhang = false;
            }

            return false;
        }

        private bool CheckExtensionInfoOverhangUnderhang(ExtensionInfo extensionInfo, EdgeWrapperBase edgeWrapper, double minExtension, double maxExtension)
        {
            // An invalid extension, or one with no edge it meets, cannot be tested and counts as
            // no problem.
            if (!extensionInfo.IsValid || extensionInfo.ClosestIntersectionEdgeWrapper == null)
                return false;
            
            // Runs the full hang detection between this edge and the edge its extension meets,
            // with the caller's min and max extension as the allowed range.
            PointDistanceError? result = HangingDetector.GetInvalidIntersectionNodesOptimized(
                edgeWrapper, 
                extensionInfo.ClosestIntersectionEdgeWrapper, 
                minExtension, 
                maxExtension,
                true,
                null);

            // Both no result and a result with ErrorType None count as no issue. Only a real error
            // type makes this extension a problem.
            if (!result.HasValue || result.Value.ErrorType == NodeErrorType.None)
                return false;

            return true;
        }
        #endregion

        /// <summary>
        /// Checks if a node is already connected to elements at its position.
        /// Uses extension info (ClosestIntersection) which was already calculated for ALL edges.
        /// This is much faster than recalculating intersections between curves.
        /// </summary>
        protected bool HasIntersectionAtNode(NodeWrapper nakedNode, ExtensionInfo extensionInfo)
        {
            // A null node, null or invalid extension info, or no recorded intersection gives
            // false, so callers can pass entries without checking them first.
            if (nakedNode == null || extensionInfo == null || !extensionInfo.IsValid)
                return false;

            // ClosestIntersection already represents where this element intersects another element
            // No need to recalculate intersections between curves - we already have this information!
            if (extensionInfo.ClosestIntersection == null)
                return false;

            // Check if the intersection point is at the nakedNode position
            // Use a tolerance that accounts for the fact that nakedNode might be a corner node
            // and the intersection point might be slightly different
            double tolerance = DocumentManager.GlobalEqualPointTolerance * 2.0; // Use larger tolerance for corner nodes
            
            try
            {
                // Compare actual X,Y coordinates rather than just distance
                // This ensures we're comparing the right points
                Point3d intersectionPoint = extensionInfo.ClosestIntersection.OriginalPosition.GetAutocadPoint3d();
                // A node or intersection without an OriginalPosition throws here, and the catch
                // below turns that into false.
                Point3d nodePoint = nakedNode.OriginalPosition.GetAutocadPoint3d();
                
                var comparor = new CustomPoint3dComparer(tolerance, false);
                var intersectionWrapper = Point3dWrapper.ToPoint3dWrapper(intersectionPoint);
                var nodeWrapper = Point3dWrapper.ToPoint3dWrapper(nodePoint);
                
                // Check if X,Y coordinates match within tolerance
                if (Math.Abs(intersectionWrapper.X - nodeWrapper.X) <= comparor.Tolerance &&
                    Math.Abs(intersectionWrapper.Y - nodeWrapper.Y) <= comparor.Tolerance)
                {
                    return true;
                }
                
                // Also check using the comparison method as fallback
                if (comparor.Equals(intersectionWrapper, nodeWrapper))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // If we can't compare points, log but don't fail
                GradingFeatureLinesLogger.Debug($"\nWarning: Error checking intersection point from extension info: " + ex.Message + "\n");
            }
            
            // Reached when neither test matches or when reading the points threw.
            return false;
        }
    }
}
