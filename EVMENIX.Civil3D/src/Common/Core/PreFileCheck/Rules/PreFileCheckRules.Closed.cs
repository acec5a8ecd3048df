/*
 * Checks that one boundary layer's collected edges form closed rings and, for layers that need it,
 * that they are valid Civil feature lines. The constructor fixes the layer name and whether an
 * empty layer is a defect; that is true only for the limit-of-grade layer. Detect reads the
 * layer's edges from the context. An empty layer yields at most one missing-boundary defect.
 * Otherwise Detect goes edge by edge: first the feature-line type, then zero elevation, then
 * whether the first and last nodes meet in plan. Defects are pinned at an edge's last node where
 * one is available.
 */
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck.Rules;

/// <summary>
/// Checks that a boundary layer forms closed rings. A missing boundary is only reported for the
/// limit-of-grade layer.
/// </summary>
public sealed class ClosedBoundaryRule : IPreFileCheckRule
{
    /// <summary>z is treated as zero within this tolerance (ft).</summary>
    private const double ElevationZeroTolerance = 1e-6;

    /// <summary>
    /// Layer JSON name used to look up edges, to build RuleId and to fill each message and defect.
    /// </summary>
    private readonly string _jsonLayerName;
    /// <summary>
    /// Decides whether an empty layer is reported at all; other layers may be absent without a
    /// defect.
    /// </summary>
    private readonly bool _missingIsHard;

    public ClosedBoundaryRule(string jsonLayerName)
    {
        _jsonLayerName = jsonLayerName;
        // Case-insensitive comparison, so "limit_of_grade" and "LIMIT_OF_GRADE" both count as the
        // limit-of-grade layer.
        _missingIsHard = string.Equals(
            jsonLayerName,
            LayerManager.LIMIT_OF_GRADE_JSON_NAME,
            System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The layer name is part of RuleId, so several instances for different layers keep separate
    /// ids.
    /// </summary>
    public string RuleId => "closed-boundary/" + _jsonLayerName;

    public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

    public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
    {
        var defects = new List<PreFileCheckDefect>();
        // A null context or null element set yields no defects rather than an exception.
        if (context?.Elements == null)
        {
            return defects;
        }

        // Item1 of the layer lookup is filtered to edge wrappers. A missing layer or null list
        // becomes an empty list, so it falls into the missing-boundary branch below.
        var edges = context.Elements.GetLayerElement(_jsonLayerName)?.Item1
            ?.OfType<EdgeWrapperBase>().ToList() ?? new List<EdgeWrapperBase>();

        if (edges.Count == 0)
        {
            if (!_missingIsHard)
            {
                return defects;
            }

            // With no geometry to anchor to, the defect has no handle and sits at the origin.
            defects.Add(new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = _missingIsHard ? PreFileCheckSeverity.Hard : PreFileCheckSeverity.Warning,
                Handle = null,
                X = 0.0,
                Y = 0.0,
                Message = PreFileCheckDefectMessages.MissingBoundary(_jsonLayerName),
                ErrorType = GradingErrorType.MissingBoundaryLayer,
                LayerName = _jsonLayerName,
            });
            return defects;
        }

        // Looked up once per Detect call and shared by every edge of the layer.
        var requiresFeatureLine = BoundaryLayer3DProfiles.RequiresClosedFeatureLine(_jsonLayerName);
        foreach (var edge in edges)
        {
            // An edge that is not a feature line gets only this defect; continue skips the
            // elevation and closure checks for it.
            if (requiresFeatureLine && !IsCivilFeatureLineEdge(edge))
            {
                var featureAnchor = AnchorPoint(edge);
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = Severity,
                    Handle = edge.HandleId,
                    X = featureAnchor.X,
                    Y = featureAnchor.Y,
                    Message = PreFileCheckDefectMessages.NotFeatureLineBoundary(_jsonLayerName),
                    ErrorType = GradingErrorType.NotFeatureLineBoundary,
                    LayerName = _jsonLayerName,
                });
                continue;
            }

            // This branch does not continue, so the same edge can also get an open-boundary defect
            // below.
            if (requiresFeatureLine && HasZeroElevation(edge))
            {
                var zeroAnchor = AnchorPoint(edge);
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = Severity,
                    Handle = edge.HandleId,
                    X = zeroAnchor.X,
                    Y = zeroAnchor.Y,
                    Message = PreFileCheckDefectMessages.ZeroElevationBoundary(_jsonLayerName),
                    ErrorType = GradingErrorType.ZeroElevationBoundary,
                    LayerName = _jsonLayerName,
                });
            }

            // A wrapper of the closed type is accepted without comparing its end nodes.
            if (edge is PolyEdgeWrapperClosed)
            {
                // Already closed — nothing to check.
                continue;
            }

            var nodes = edge.Nodes;
            // Edges with a null node list or fewer than three nodes are skipped, so a two-node
            // open edge produces no open-boundary defect.
            if (nodes == null || nodes.Count < 3)
            {
                continue;
            }

            var first = nodes[0]?.OriginalPosition;
            var last = nodes[nodes.Count - 1]?.OriginalPosition;
            if (first == null || last == null)
            {
                continue;
            }

            // The comparison uses X and Y only, so ends that differ only in elevation count as
            // closed.
            var tolerance = DocumentManager.ClosedRingEqualPointTolerance;
            if (PlanClosureMath.ArePlanCoincident(first.X, first.Y, last.X, last.Y, tolerance))
            {
                continue;
            }

            // The gap is the plan distance between the ends. Example: first (0,0) and last (3,4)
            // give gap 5, reported as "5.000 apart" and pinned at (3,4).
            var dx = last.X - first.X;
            var dy = last.Y - first.Y;
            var gap = System.Math.Sqrt((dx * dx) + (dy * dy));
            defects.Add(new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = Severity,
                Handle = edge.HandleId,
                X = last.X,
                Y = last.Y,
                Message = PreFileCheckDefectMessages.OpenBoundary(_jsonLayerName, gap),
                ErrorType = GradingErrorType.OpenBoundary,
                LayerName = _jsonLayerName,
            });
        }

        return defects;
    }

    /// <summary>
    /// True for a FeatureLineWrapper, or for any edge whose feature-line object id is present,
    /// valid, not null and not erased.
    /// </summary>
    private static bool IsCivilFeatureLineEdge(EdgeWrapperBase edge)
    {
        if (edge == null)
        {
            return false;
        }

        if (edge is FeatureLineWrapper)
        {
            return true;
        }

        return edge.FeatureLineObjectId.HasValue
            && edge.FeatureLineObjectId.Value.IsValid
            && !edge.FeatureLineObjectId.Value.IsNull
            && !edge.FeatureLineObjectId.Value.IsErased;
    }

    /// <summary>
    /// Returns true at the first node whose |Z| is within 1e-6. Null nodes and null positions are
    /// skipped, and an empty list gives false.
    /// </summary>
    private static bool HasZeroElevation(EdgeWrapperBase edge)
    {
        var nodes = edge?.Nodes;
        if (nodes == null || nodes.Count == 0)
        {
            return false;
        }

        foreach (var n in nodes)
        {
            var pt = n?.OriginalPosition;
            if (pt == null)
            {
                continue;
            }

            if (System.Math.Abs(pt.Z) <= ElevationZeroTolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the last node's plan position, falls back to the first node, and returns the origin
    /// when neither has a position. Middle nodes are never tried.
    /// </summary>
    private static (double X, double Y) AnchorPoint(EdgeWrapperBase edge)
    {
        var nodes = edge?.Nodes;
        if (nodes != null && nodes.Count > 0)
        {
            var last = nodes[nodes.Count - 1]?.OriginalPosition;
            if (last != null)
            {
                return (last.X, last.Y);
            }

            var first = nodes[0]?.OriginalPosition;
            if (first != null)
            {
                return (first.X, first.Y);
            }
        }

        return (0.0, 0.0);
    }
}
