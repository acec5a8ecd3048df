using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.FeatureLine;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Gives the road lines (curbs, right of way, edge of pavement and road center line) their
    /// elevations from the road surface of the projection elements, before the naked lot line
    /// nodes are extended to them: every node of a road edge takes the surface elevation at its
    /// plan position, and a road edge that already has a Civil 3D feature line has that feature
    /// line draped on the surface. Nodes outside the surface keep their elevation. Without a road
    /// surface nothing changes.
    /// </summary>
    public class CollectCurbRwEopElevationsHandler : BaseExtensionHandler
    {
        private const string CollectElevationsMessage = "Collecting curb, right of way, edge of pavement and center line elevations";

        /// <summary>
        /// The caller's site context; road feature lines are read, not created, so the step does
        /// not add anything to a site.
        /// </summary>
        private readonly Site _site;
        private readonly SiteManager _siteManager;

        public CollectCurbRwEopElevationsHandler(
            BlockLotElements blockLotElements,
            SurfaceElements projectionElements,
            Site site = null,
            SiteManager siteManager = null)
            : base(blockLotElements, projectionElements)
        {
            _site = site;
            _siteManager = siteManager;
        }

        public override bool CanRun() =>
            _blockLotElements != null && RoadSurface != null && RoadEdges().Any();

        private SurfaceWrapper RoadSurface => _projectionElements?.Roads.Item1?
            .OfType<SurfaceWrapper>()
            .FirstOrDefault(s => s != null && !s.ObjectId.IsNull);

        public override void Execute()
        {
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            var surface = RoadSurface;
            var edges = RoadEdges().ToList();
            OnProcessingStarted(CollectElevationsMessage, edges.Count, cancelAndFinish: true);
            _lastProgressUpdate = DateTime.Now;

            int nodesElevated = 0;
            int featureLinesDraped = 0;
            int outsideSurface = 0;

            try
            {
                using var tx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CollectCurbRwEopElevations");

                for (int i = 0; i < edges.Count; i++)
                {
                    if (_cancel)
                    {
                        tx.Complete();
                        return;
                    }

                    var (layerName, edge) = edges[i];
                    if (i % 15 == 0 || i == edges.Count - 1)
                    {
                        UpdateProgressWithThrottling($"Collecting {layerName} elevations: {i + 1}/{edges.Count}");
                    }

                    // A node shared by several road edges is sampled once per edge; the value is
                    // the same.
                    foreach (var node in PiPointsPopulator.EnumerateAllNodes(edge).Distinct())
                    {
                        if (node?.OriginalPosition == null)
                            continue;

                        var (isValid, _) = node.TryGetElevationAtSurface(surface.ObjectId, node.OriginalPosition, out double elevation);
                        if (isValid && ElevationResolutionPolicy.HasResolvedElevation(elevation))
                        {
                            node.Elevation = elevation;
                            node.OriginalPosition.Z = elevation;
                            nodesElevated++;
                        }
                        else
                        {
                            outsideSurface++;
                        }
                    }

                    if (edge.FeatureLineObjectId.HasValue)
                    {
                        PiPointsPopulator.AssignElevationFromSurface(edge, surface, useExistingTransaction: true);
                        featureLinesDraped++;
                    }
                }

                tx.Complete();
            }
            finally
            {
                _logger.LogOperation("CollectCurbRwEopElevations.Complete", "Road line elevations collected",
                    new Dictionary<string, object>
                    {
                        ["RoadEdges"] = edges.Count,
                        ["NodesElevated"] = nodesElevated,
                        ["NodesOutsideSurface"] = outsideSurface,
                        ["FeatureLinesDraped"] = featureLinesDraped,
                        ["SiteName"] = _site?.Name,
                        ["HasSiteManager"] = _siteManager != null
                    });
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// The curb, right of way, edge of pavement and road center line edges, with their JSON
        /// layer names.
        /// </summary>
        private IEnumerable<(string LayerName, EdgeWrapperBase Edge)> RoadEdges()
        {
            var layers = new (string, List<GeometryWrapperBase>)[]
            {
                (LayerManager.CURB_JSON_NAME, _blockLotElements?.Curbs?.Item1),
                (LayerManager.RIGHT_OF_WAY_JSON_NAME, _blockLotElements?.RightOfWays?.Item1),
                (LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, _blockLotElements?.EdgeOfPavements?.Item1),
                (LayerManager.ROAD_CENTER_LINE_JSON_NAME, _blockLotElements?.RoadCL?.Item1)
            };

            foreach (var (layerName, geometry) in layers)
            {
                if (geometry == null)
                    continue;
                foreach (var edge in geometry.OfType<EdgeWrapperBase>())
                {
                    if (edge.IsValid && !edge.ObjectId.IsErased)
                        yield return (layerName, edge);
                }
            }
        }
    }
}
