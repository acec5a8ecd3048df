/*
 * Turns the overlap segments already attached to collected edges into defects. A first pass maps
 * each edge's handle, and its object id's handle when valid and non-null, to the edge's layer
 * name. A second pass walks every edge's segments, skips any whose dedupe key has already been
 * emitted, and reports the rest at the segment midpoint, naming the layers of both curves.
 * Segments that share a key are therefore reported once, wherever they are stored.
 */
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;

namespace EVMENIX.Civil3D.Common.Core.FileCheck.Rules
{
  /// <summary>
  /// Reports pairs of collected edges that overlap along a non-zero length, along with the
  /// layers each party lives on (so the report can name what falls on top of what).
  /// </summary>
  public sealed class OverlapRule : IFileCheckRule
  {
    public string RuleId => "overlap";

    public FileCheckSeverity Severity => FileCheckSeverity.Hard;

    public IEnumerable<FileCheckDefect> Detect(FileCheckContext context)
    {
      List<FileCheckDefect> defects = new List<FileCheckDefect>();
      if (context?.Elements == null)
      {
        return defects;
      }

      List<EdgeWrapperBase> edges = FileCheckCollectedEdges.All(context.Elements)
        .OfType<EdgeWrapperBase>()
        .ToList();
      if (edges.Count == 0)
      {
        return defects;
      }

      Dictionary<string, string> layerByHandle =
        new Dictionary<string, string>(System.StringComparer.Ordinal);
      foreach (EdgeWrapperBase edge in edges)
      {
        string layer = edge.JsonLayerName ?? string.Empty;
        if (!string.IsNullOrEmpty(edge.HandleId))
        {
          // A later edge with the same handle overwrites the earlier layer; a null layer name is
          // stored as empty.
          layerByHandle[edge.HandleId] = layer;
        }

        // Indexing by the object id's handle as well lets a segment resolve its layer under either
        // handle string.
        if (edge.ObjectId.IsValid && !edge.ObjectId.IsNull)
        {
          layerByHandle[edge.ObjectId.Handle.ToString()] = layer;
        }
      }

      // One set is shared by all edges, so a duplicate key is skipped even when it sits on a
      // different edge.
      HashSet<string> emitted = new HashSet<string>(System.StringComparer.Ordinal);
      foreach (EdgeWrapperBase edge in edges)
      {
        if (edge.OverlappingSegments == null || edge.OverlappingSegments.Count == 0)
        {
          continue;
        }

        foreach (OverlapSegmentDto segment in edge.OverlappingSegments)
        {
          if (segment == null)
          {
            continue;
          }

          string key = segment.BuildOverlapDedupeKey();
          if (!emitted.Add(key))
          {
            continue;
          }

          Point3dWrapper startPoint = segment.Start.Point;
          Point3dWrapper endPoint = segment.End.Point;
          // A missing endpoint counts as 0; e.g. start (10,4) and end (14,8) give (12,6), but a
          // null end turns it into (5,2).
          double midpointX = ((startPoint?.X ?? 0.0) + (endPoint?.X ?? 0.0)) / 2.0;
          double midpointY = ((startPoint?.Y ?? 0.0) + (endPoint?.Y ?? 0.0)) / 2.0;

          // An unknown or empty handle resolves to an empty layer, which the message prints as
          // "element".
          string layerA = ResolveLayer(layerByHandle, segment.CurrentCurveHandleId);
          string layerB = ResolveLayer(layerByHandle, segment.TestingCurveHandleId);

          // The defect belongs to the current curve through its handle and layer; the testing
          // curve appears only in the message text.
          defects.Add(new FileCheckDefect
          {
            RuleId = RuleId,
            Severity = Severity,
            Handle = segment.CurrentCurveHandleId,
            X = midpointX,
            Y = midpointY,
            Message = FileCheckDefectMessages.Overlap(
              segment.OverlapLength,
              layerA,
              segment.CurrentCurveHandleId,
              layerB,
              segment.TestingCurveHandleId),
            ErrorType = GradingErrorType.OverlapGeneric,
            LayerName = layerA,
          });
        }
      }

      return defects;
    }

    private static string ResolveLayer(IDictionary<string, string> layerByHandle, string handle)
    {
      if (string.IsNullOrEmpty(handle))
      {
        return string.Empty;
      }

      return layerByHandle.TryGetValue(handle, out string layer) ? layer : string.Empty;
    }
  }
}
