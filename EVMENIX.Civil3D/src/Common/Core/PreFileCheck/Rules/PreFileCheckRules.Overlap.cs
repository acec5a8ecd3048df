/*
 * Reports coincident geometry between collected edges, with one hard defect for each distinct
 * overlap. It first maps every edge handle to its layer name, because the overlap records carry
 * handles but no layers. It then walks each edge's overlap list. Null records and lengths that
 * IsReportableOverlapLength rejects are dropped, and repeats are removed with a shared set of
 * dedupe keys. Each surviving defect is pinned near the middle of the overlap and records both
 * curves' handles and layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck.Rules;

public sealed class OverlapRule : IPreFileCheckRule
{
    public string RuleId => "overlap";

    public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

    public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
    {
        var defects = new List<PreFileCheckDefect>();
        if (context?.Elements == null)
        {
            return defects;
        }

        // Edges come from all collected layers, so overlaps between different layers are found
        // too.
        var edges = PreFileCheckCollectedEdges.All(context.Elements)
            .OfType<EdgeWrapperBase>()
            .ToList();
        if (edges.Count == 0)
        {
            return defects;
        }

        // Overlap partner handles carry no layer context, so index handle → layer here.
        var layerByHandle = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            // A null layer name is stored as empty, which the message later shows as "element".
            var layer = edge.JsonLayerName ?? string.Empty;
            if (!string.IsNullOrEmpty(edge.HandleId))
            {
                // When two edges share a handle, the one enumerated later overwrites the earlier
                // layer.
                layerByHandle[edge.HandleId] = layer;
            }

            // The object's handle string is indexed as well, so a lookup by either the wrapper's
            // handle id or the database handle text finds the layer.
            if (edge.ObjectId.IsValid && !edge.ObjectId.IsNull)
            {
                layerByHandle[edge.ObjectId.Handle.ToString()] = layer;
            }
        }

        // The set is shared across all edges: the first overlap with a given dedupe key is
        // reported and later ones with the same key are skipped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            if (edge.OverlappingSegments == null || edge.OverlappingSegments.Count == 0)
            {
                continue;
            }

            foreach (var overlap in edge.OverlappingSegments)
            {
                // The filter runs before the dedupe, so a rejected overlap never takes a key.
                if (overlap == null
                    || !GraphWrapperVisualizationExtensions.IsReportableOverlapLength(overlap.OverlapLength))
                {
                    continue;
                }

                if (!seen.Add(GraphWrapperVisualizationExtensions.BuildOverlapDedupeKey(overlap)))
                {
                    continue;
                }

                var overlapStart = overlap.Start.Point;
                var overlapEnd = overlap.End.Point;
                // The default pin is the average of the endpoints' XY, with a null point counting
                // as zero. Start (10,20) and end (30,40) pin at (20,30).
                var pinX = ((overlapStart?.X ?? 0.0) + (overlapEnd?.X ?? 0.0)) / 2.0;
                var pinY = ((overlapStart?.Y ?? 0.0) + (overlapEnd?.Y ?? 0.0)) / 2.0;
                // When the overlap curve exists and a midpoint by length is found, that point
                // replaces the endpoint average.
                if (overlap.OverlapCurve != null
                    && MidPoint.TryGetMidpointByLength(overlap.OverlapCurve, out var overlapMid))
                {
                    pinX = overlapMid.X;
                    pinY = overlapMid.Y;
                }

                // Handles not in the index resolve to an empty layer.
                var currentLayer = ResolveLayer(layerByHandle, overlap.CurrentCurveHandleId);
                var testingLayer = ResolveLayer(layerByHandle, overlap.TestingCurveHandleId);
                var defect = new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = Severity,
                    Handle = overlap.CurrentCurveHandleId,
                    X = pinX,
                    Y = pinY,
                    Message = PreFileCheckDefectMessages.Overlap(
                        overlap.OverlapLength,
                        currentLayer,
                        overlap.CurrentCurveHandleId,
                        testingLayer,
                        overlap.TestingCurveHandleId),
                    ErrorType = GradingErrorType.OverlapGeneric,
                    LayerName = currentLayer,
                };
                // The key combines both handles with both 3D endpoints, and missing points
                // contribute zeros.
                defect.Key = PreFileCheckDefectKeys.Overlap(
                    overlap.CurrentCurveHandleId,
                    overlap.TestingCurveHandleId,
                    overlapStart?.X ?? 0.0,
                    overlapStart?.Y ?? 0.0,
                    overlapStart?.Z ?? 0.0,
                    overlapEnd?.X ?? 0.0,
                    overlapEnd?.Y ?? 0.0,
                    overlapEnd?.Z ?? 0.0);
                // The testing curve is recorded as the partner, and the current curve is the
                // defect's own handle.
                defect.PartnerHandle = overlap.TestingCurveHandleId;
                defects.Add(defect);
            }
        }

        return defects;
    }

    /// <summary>
    /// Returns the indexed layer, or an empty string for a null, empty or unknown handle.
    /// </summary>
    private static string ResolveLayer(IDictionary<string, string> layerByHandle, string handle)
    {
        if (string.IsNullOrEmpty(handle))
        {
            return string.Empty;
        }

        return layerByHandle.TryGetValue(handle, out var layer) ? layer : string.Empty;
    }
}
