/*
 * Checks one boundary layer's collected edges and reports four kinds of defect: a missing layer,
 * an edge that is not a feature line when the layer requires one, a feature line with a
 * zero-elevation node, and a ring whose first and last nodes do not meet in plan. Detect walks the
 * edges in order. A failed feature-line test ends the checks for that edge, while a zero-elevation
 * defect is recorded and the closure test still runs. The constructor's layer name drives the rule
 * id, the layer lookup and the severity used when the layer is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Core.FileCheck.Rules
{
  /// <summary>
  /// Requires each configured boundary layer to contain closed geometry on the work plane
  /// (first and last vertices within <see cref="DocumentManager.ClosedRingEqualPointTolerance"/>).
  /// </summary>
  public sealed class ClosedBoundaryRule : IFileCheckRule
  {
    /// <summary>
    /// Z values at or below this in absolute value count as zero; e.g. Z = 0.0000005 is flagged, Z
    /// = 0.00001 is not.
    /// </summary>
    private const double ElevationZeroTolerance = 1e-6;
    private readonly string _jsonLayerName;
    private readonly bool _missingIsHard;

    public ClosedBoundaryRule(string jsonLayerName)
    {
      _jsonLayerName = jsonLayerName;
      // A missing boundary is a hard defect only for the limit-of-grade layer, matched in any
      // casing; every other layer gets a warning.
      _missingIsHard = string.Equals(
        jsonLayerName,
        LayerManager.LIMIT_OF_GRADE_JSON_NAME,
        StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The layer name is part of the id, so several instances of this rule for different layers
    /// produce distinguishable defects.
    /// </summary>
    public string RuleId => "closed-boundary/" + _jsonLayerName;

    public FileCheckSeverity Severity => FileCheckSeverity.Hard;

    public IEnumerable<FileCheckDefect> Detect(FileCheckContext context)
    {
      List<FileCheckDefect> defects = new List<FileCheckDefect>();
      // With no elements at all, nothing is reported, not even a missing boundary.
      if (context?.Elements == null)
      {
        return defects;
      }

      // Only edge wrappers from the first tuple item are checked; a null lookup or null item
      // becomes an empty list and is then reported as a missing layer.
      List<EdgeWrapperBase> edges = context.Elements.GetLayerElement(_jsonLayerName)?.Item1?
        .OfType<EdgeWrapperBase>().ToList() ?? new List<EdgeWrapperBase>();
      if (edges.Count == 0)
      {
        // With no geometry to point at, the defect has no handle and sits at the origin.
        defects.Add(new FileCheckDefect
        {
          RuleId = RuleId,
          Severity = _missingIsHard ? FileCheckSeverity.Hard : FileCheckSeverity.Warning,
          Handle = null,
          X = 0.0,
          Y = 0.0,
          Message = FileCheckDefectMessages.MissingBoundary(_jsonLayerName),
          ErrorType = GradingErrorType.MissingBoundaryLayer,
          LayerName = _jsonLayerName,
        });
        return defects;
      }

      bool requiresFeatureLine = BoundaryLayer3DProfiles.RequiresClosedFeatureLine(_jsonLayerName);

      foreach (EdgeWrapperBase edge in edges)
      {
        // A non-feature-line edge gets this single defect; its elevation and closure are not
        // checked.
        if (requiresFeatureLine && !IsCivilFeatureLineEdge(edge))
        {
          (double anchorX, double anchorY) = AnchorPoint(edge);
          defects.Add(new FileCheckDefect
          {
            RuleId = RuleId,
            Severity = Severity,
            Handle = edge.HandleId,
            X = anchorX,
            Y = anchorY,
            Message = FileCheckDefectMessages.NotFeatureLineBoundary(_jsonLayerName),
            ErrorType = GradingErrorType.NotFeatureLineBoundary,
            LayerName = _jsonLayerName,
          });
          continue;
        }

        // No continue here, so one edge can carry both a zero-elevation and an open-boundary
        // defect.
        if (requiresFeatureLine && HasZeroElevation(edge))
        {
          (double anchorX, double anchorY) = AnchorPoint(edge);
          defects.Add(new FileCheckDefect
          {
            RuleId = RuleId,
            Severity = Severity,
            Handle = edge.HandleId,
            X = anchorX,
            Y = anchorY,
            Message = FileCheckDefectMessages.ZeroElevationBoundary(_jsonLayerName),
            ErrorType = GradingErrorType.ZeroElevationBoundary,
            LayerName = _jsonLayerName,
          });
        }

        // Closed polyline wrappers count as closed without comparing their end nodes.
        if (edge is PolyEdgeWrapperClosed)
        {
          continue;
        }

        List<NodeWrapper> nodes = edge.Nodes;
        // Edges with fewer than three nodes are passed over without any defect.
        if (nodes == null || nodes.Count < 3)
        {
          continue;
        }

        Point3dWrapper start = nodes[0]?.OriginalPosition;
        Point3dWrapper end = nodes[nodes.Count - 1]?.OriginalPosition;
        // An end node without a position cannot be measured, so the edge is skipped rather than
        // reported.
        if (start == null || end == null)
        {
          continue;
        }

        double tolerance = DocumentManager.ClosedRingEqualPointTolerance;
        if (PlanClosureMath.ArePlanCoincident(start.X, start.Y, end.X, end.Y, tolerance))
        {
          continue;
        }

        // The gap is measured in plan only and Z is ignored; e.g. start (0,0) and end (3,4) give
        // 5, printed as "5.000", with the defect placed at the end point.
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double gap = Math.Sqrt(dx * dx + dy * dy);
        defects.Add(new FileCheckDefect
        {
          RuleId = RuleId,
          Severity = Severity,
          Handle = edge.HandleId,
          X = end.X,
          Y = end.Y,
          Message = FileCheckDefectMessages.OpenBoundary(_jsonLayerName, gap),
          ErrorType = GradingErrorType.OpenBoundary,
          LayerName = _jsonLayerName,
        });
      }

      return defects;
    }

    /// <summary>
    /// True for a FeatureLineWrapper, or for any edge whose FeatureLineObjectId has a value that is
    /// valid, non-null and not erased.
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
    /// Stops at the first node whose Z is within tolerance of zero; nodes without a position are
    /// skipped, and a null or empty node list gives false.
    /// </summary>
    private static bool HasZeroElevation(EdgeWrapperBase edge)
    {
      List<NodeWrapper> nodes = edge?.Nodes;
      if (nodes == null || nodes.Count == 0)
      {
        return false;
      }

      foreach (NodeWrapper node in nodes)
      {
        Point3dWrapper position = node?.OriginalPosition;
        if (position != null && Math.Abs(position.Z) <= ElevationZeroTolerance)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Uses the last node's plan position, then the first node's, and the origin when neither node
    /// has a position.
    /// </summary>
    private static (double X, double Y) AnchorPoint(EdgeWrapperBase edge)
    {
      List<NodeWrapper> nodes = edge?.Nodes;
      if (nodes != null && nodes.Count > 0)
      {
        Point3dWrapper end = nodes[nodes.Count - 1]?.OriginalPosition;
        if (end != null)
        {
          return (end.X, end.Y);
        }

        Point3dWrapper start = nodes[0]?.OriginalPosition;
        if (start != null)
        {
          return (start.X, start.Y);
        }
      }

      return (0.0, 0.0);
    }
  }
}
