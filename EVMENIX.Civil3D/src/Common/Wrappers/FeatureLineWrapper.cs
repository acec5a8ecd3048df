using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Processors;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;
using FeatureLinePointType = Autodesk.Civil.FeatureLinePointType;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Edge over a grading feature line. The feature line's PI points become nodes (with their
    /// elevations) and each span between them a line or arc sub-edge sharing those nodes; a closed
    /// feature line ends on its first node again.
    /// </summary>
    public class FeatureLineWrapper : EdgeWrapperBase
    {
        /// <summary>
        /// Reads the feature line's spans. Bulges come from the feature line; with
        /// <paramref name="bulgeBudgetMs"/> above zero, spans still unread when that many
        /// milliseconds have passed are taken as straight.
        /// </summary>
        public FeatureLineWrapper(FeatureLine featureLine, string jsonLayerName, long bulgeBudgetMs = 0L)
            : base(featureLine, false, jsonLayerName)
        {
            FeatureLine = featureLine;
            FeatureLineObjectId = featureLine.ObjectId;
            BuildSubEdges(featureLine, jsonLayerName, bulgeBudgetMs);
        }

        /// <summary>
        /// The wrapped feature line as it was when the wrapper was built.
        /// </summary>
        public FeatureLine FeatureLine { get; }

        /// <summary>
        /// The line and arc spans between the PI points, in order.
        /// </summary>
        public List<EdgeWrapperBase> SubEdgeWrappers { get; } = new List<EdgeWrapperBase>();

        private void BuildSubEdges(FeatureLine featureLine, string jsonLayerName, long bulgeBudgetMs)
        {
            using (Polyline plan = CurveProcessor.BuildLwPolylineFromFeatureLine(featureLine, null, bulgeBudgetMs))
            {
                if (plan == null || plan.NumberOfVertices < 2)
                {
                    return;
                }

                // The plan polyline holds X and Y only; the nodes take the PI point elevations.
                Point3dCollection piPoints = featureLine.GetPoints(FeatureLinePointType.PIPoint);
                int vertexCount = plan.NumberOfVertices;
                var nodes = new List<NodeWrapper>(vertexCount);
                for (int i = 0; i < vertexCount; i++)
                {
                    Point3d point = piPoints[i];
                    nodes.Add(new NodeWrapper(new Point3dWrapper(point.X, point.Y, point.Z), false) { Elevation = point.Z });
                }

                int spanCount = plan.Closed ? vertexCount : vertexCount - 1;
                var chain = new List<NodeWrapper> { nodes[0] };
                for (int i = 0; i < spanCount; i++)
                {
                    int next = (i + 1) % vertexCount;
                    NodeWrapper startNode = nodes[i];
                    NodeWrapper endNode = nodes[next];
                    EdgeWrapperBase span = CreateSpan(plan, i, next, startNode, endNode, jsonLayerName);
                    span.Parent = this;
                    span.StartNode = startNode;
                    span.EndNode = endNode;
                    SubEdgeWrappers.Add(span);
                    chain.Add(endNode);
                }

                Nodes = chain;
            }
        }

        private EdgeWrapperBase CreateSpan(Polyline plan, int index, int nextIndex, NodeWrapper startNode, NodeWrapper endNode, string jsonLayerName)
        {
            double bulge = plan.GetBulgeAt(index);
            if (Math.Abs(bulge) >= 1e-10)
            {
                try
                {
                    using (Arc arc = CurveProcessor.CreateArcFromBulge(plan.GetPoint2dAt(index), plan.GetPoint2dAt(nextIndex),
                               startNode.Elevation, endNode.Elevation, bulge))
                    {
                        arc.Layer = LayerName;
                        return new ArcEdgeWrapper(arc, false, jsonLayerName);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException
                                               or Autodesk.AutoCAD.Runtime.Exception)
                {
                    // A bulge that gives no valid arc is taken as a straight span below.
                }
            }

            return new LineEdgeWrapper(startNode, endNode, ObjectId, LayerName, jsonLayerName, "Line");
        }
    }
}
