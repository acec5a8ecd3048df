namespace EVMENIX.Civil3D.Common.Handlers.Nodes.Services;

using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

/// <summary>
/// A plan grid over edge bounds, so a query only tests edges lying near a given edge. The cell
/// size is twice the search radius given when the grid is built; the service keeps the cell
/// size and the edge bounds of the grid it built last.
/// </summary>
public class SpatialIndexService
{
    private readonly Dictionary<EdgeWrapperBase, Extents3d> _boundsByEdge =
        new Dictionary<EdgeWrapperBase, Extents3d>(ReferenceEqualityComparer.Instance);

    private double _cellSize = 1.0;

    /// <summary>
    /// Builds the grid: every edge whose drawing object is a curve is listed in each cell its
    /// plan bounds touch. Edges that cannot be read as curves are left out.
    /// </summary>
    public Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> CreateSpatialLookup(
        List<EdgeWrapperBase> edges,
        Transaction transaction,
        double searchRadius)
    {
        var lookup = new Dictionary<Tuple<int, int>, List<EdgeWrapperBase>>();
        _boundsByEdge.Clear();
        _cellSize = CellSizeFor(searchRadius);

        if (edges == null || transaction == null)
            return lookup;

        foreach (var edge in edges)
        {
            if (edge == null || !TryGetBounds(edge, transaction, out var bounds))
                continue;

            _boundsByEdge[edge] = bounds;
            ForEachCell(bounds, 0.0, key =>
            {
                if (!lookup.TryGetValue(key, out var cellEdges))
                {
                    cellEdges = new List<EdgeWrapperBase>();
                    lookup[key] = cellEdges;
                }
                cellEdges.Add(edge);
            });
        }

        return lookup;
    }

    /// <summary>
    /// The edges listed in the cells the edge's bounds, grown by the search radius, touch; each
    /// once. The edge itself is among them when it is in the grid; callers skip it.
    /// </summary>
    public IEnumerable<EdgeWrapperBase> GetCandidateEdges(
        Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
        EdgeWrapperBase edge,
        double searchRadius,
        Transaction transaction)
    {
        var candidates = new List<EdgeWrapperBase>();
        if (spatialLookup == null || edge == null)
            return candidates;

        if (!_boundsByEdge.TryGetValue(edge, out var bounds)
            && (transaction == null || !TryGetBounds(edge, transaction, out bounds)))
            return candidates;

        var seen = new HashSet<EdgeWrapperBase>(ReferenceEqualityComparer.Instance);
        ForEachCell(bounds, Math.Max(0.0, searchRadius), key =>
        {
            if (!spatialLookup.TryGetValue(key, out var cellEdges))
                return;

            foreach (var candidate in cellEdges)
            {
                if (candidate != null && seen.Add(candidate))
                    candidates.Add(candidate);
            }
        });

        return candidates;
    }

    private static double CellSizeFor(double searchRadius)
    {
        double cellSize = 2.0 * searchRadius;
        return cellSize > 0.0 && !double.IsNaN(cellSize) && !double.IsInfinity(cellSize) ? cellSize : 1.0;
    }

    private void ForEachCell(Extents3d bounds, double margin, Action<Tuple<int, int>> visit)
    {
        int minX = (int)Math.Floor((bounds.MinPoint.X - margin) / _cellSize);
        int minY = (int)Math.Floor((bounds.MinPoint.Y - margin) / _cellSize);
        int maxX = (int)Math.Floor((bounds.MaxPoint.X + margin) / _cellSize);
        int maxY = (int)Math.Floor((bounds.MaxPoint.Y + margin) / _cellSize);

        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                visit(Tuple.Create(x, y));
            }
        }
    }

    private static bool TryGetBounds(EdgeWrapperBase edge, Transaction transaction, out Extents3d bounds)
    {
        bounds = default;
        try
        {
            if (!edge.ObjectId.IsValid || edge.ObjectId.IsNull || edge.ObjectId.IsErased)
                return false;

            if (transaction.GetObject(edge.ObjectId, OpenMode.ForRead) is not Curve curve)
                return false;

            bounds = curve.GeometricExtents;
            return true;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return false;
        }
    }
}
