// Stand-in for the Civil 3D .NET API: the triangulation behind a TIN surface, built by NetTopologySuite.
using Autodesk.AutoCAD.Geometry;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using NetTopologySuite.Triangulate;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>
/// Delaunay triangles over a surface's points, conforming to its breaklines when it has some,
/// with a spatial index to find the triangle under an XY point.
/// </summary>
internal sealed class TinTriangulation
{
    private static readonly GeometryFactory Factory = new();
    private readonly STRtree<Coordinate[]> _index = new();
    private readonly List<Coordinate[]> _triangles = new();

    /// <summary>
    /// The stub takes no boundaries, so the triangles cover the whole convex hull of the points and
    /// breakline vertices, whereas Civil 3D clips a surface to its outer boundary and leaves out
    /// the area inside each hide boundary.
    /// </summary>
    public TinTriangulation(IReadOnlyList<Point3d> points, IReadOnlyList<IReadOnlyList<Point3d>> breaklines)
    {
        var sites = points.Concat(breaklines.SelectMany(line => line))
            .Select(p => (Coordinate)new CoordinateZ(p.X, p.Y, p.Z))
            .ToArray();
        if (sites.Length < 3)
        {
            return;
        }

        Outline = Factory.CreateMultiPointFromCoords(sites).ConvexHull().Coordinates
            .Select(c => new Point3d(c.X, c.Y, double.IsNaN(c.Z) ? 0.0 : c.Z))
            .ToList();

        var segments = breaklines.Where(line => line.Count >= 2)
            .Select(line => Factory.CreateLineString(line.Select(p => (Coordinate)new CoordinateZ(p.X, p.Y, p.Z)).ToArray()))
            .ToArray();
        Geometry triangles;
        try
        {
            if (segments.Length == 0)
            {
                var builder = new DelaunayTriangulationBuilder();
                builder.SetSites(Factory.CreateMultiPointFromCoords(sites));
                triangles = builder.GetTriangles(Factory);
            }
            else
            {
                var builder = new ConformingDelaunayTriangulationBuilder();
                builder.SetSites(Factory.CreateMultiPointFromCoords(sites));
                builder.Constraints = Factory.CreateMultiLineString(segments);
                triangles = builder.GetTriangles(Factory);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NetTopologySuite.Triangulate.ConstraintEnforcementException)
        {
            // Collinear or degenerate input gives no triangles, as an empty surface does.
            return;
        }

        for (int i = 0; i < triangles.NumGeometries; i++)
        {
            var ring = triangles.GetGeometryN(i).Coordinates;
            if (ring.Length < 3)
            {
                continue;
            }

            var corners = new[] { ring[0], ring[1], ring[2] };
            foreach (var corner in corners.Where(c => double.IsNaN(c.Z)))
            {
                // A point the conforming builder added on a breakline takes its height from that breakline.
                corner.Z = HeightOnBreaklines(corner, breaklines);
            }

            if (Math.Abs(Cross(corners[0], corners[1], corners[2])) < 1e-12)
            {
                continue;
            }

            var envelope = new Envelope(corners[0]);
            envelope.ExpandToInclude(corners[1]);
            envelope.ExpandToInclude(corners[2]);
            _index.Insert(envelope, corners);
            _triangles.Add(corners);
            Count++;
        }

        _index.Build();
    }

    public int Count { get; }

    /// <summary>The outline of the triangulated area (closed: the last point repeats the first).</summary>
    public IReadOnlyList<Point3d> Outline { get; } = Array.Empty<Point3d>();

    /// <summary>The fractions along a plan span where it crosses triangle edges, in order.</summary>
    public IEnumerable<double> EdgeCrossings(PlanSpan span)
    {
        // Arcs are followed as short chords; a crossing is then mapped back onto the span.
        int pieces = span.IsArc ? 32 : 1;
        var result = new SortedSet<double>();
        var edges = _triangles.SelectMany(t => new[] { (t[0], t[1]), (t[1], t[2]), (t[2], t[0]) });
        for (int k = 0; k < pieces; k++)
        {
            var a = span.At((double)k / pieces);
            var b = span.At((double)(k + 1) / pieces);
            foreach (var (p, q) in edges)
            {
                if (TryCross(a.X, a.Y, b.X, b.Y, p, q, out double x, out double y))
                {
                    result.Add(Math.Round(span.Project(x, y).T, 12));
                }
            }
        }

        return result;
    }

    private static bool TryCross(double ax, double ay, double bx, double by, Coordinate p, Coordinate q, out double x, out double y)
    {
        x = y = 0;
        double rx = bx - ax, ry = by - ay, sx = q.X - p.X, sy = q.Y - p.Y;
        double denom = rx * sy - ry * sx;
        if (Math.Abs(denom) < 1e-15)
        {
            return false;
        }

        double t = ((p.X - ax) * sy - (p.Y - ay) * sx) / denom;
        double u = ((p.X - ax) * ry - (p.Y - ay) * rx) / denom;
        if (t < 0 || t > 1 || u < 0 || u > 1)
        {
            return false;
        }

        x = ax + t * rx;
        y = ay + t * ry;
        return true;
    }

    /// <summary>The height at (x, y) interpolated in the triangle that holds it; false outside every triangle.</summary>
    public bool TryFindElevation(double x, double y, out double elevation)
    {
        elevation = double.NaN;
        if (Count == 0)
        {
            return false;
        }

        const double tolerance = 1e-9;
        foreach (var t in _index.Query(new Envelope(x, x, y, y)))
        {
            double area = Cross(t[0], t[1], t[2]);
            double w0 = CrossXY(t[1], t[2], x, y) / area;
            double w1 = CrossXY(t[2], t[0], x, y) / area;
            double w2 = 1.0 - w0 - w1;
            if (w0 >= -tolerance && w1 >= -tolerance && w2 >= -tolerance)
            {
                elevation = w0 * t[0].Z + w1 * t[1].Z + w2 * t[2].Z;
                return true;
            }
        }

        return false;
    }

    private static double Cross(Coordinate a, Coordinate b, Coordinate c) => CrossXY(a, b, c.X, c.Y);

    private static double CrossXY(Coordinate a, Coordinate b, double x, double y) =>
        (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);

    private static double HeightOnBreaklines(Coordinate c, IReadOnlyList<IReadOnlyList<Point3d>> breaklines)
    {
        double best = double.MaxValue, z = 0.0;
        foreach (var line in breaklines)
        {
            for (int i = 0; i + 1 < line.Count; i++)
            {
                Point3d a = line[i], b = line[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                double t = len2 == 0 ? 0 : Math.Clamp(((c.X - a.X) * dx + (c.Y - a.Y) * dy) / len2, 0, 1);
                double px = a.X + t * dx, py = a.Y + t * dy;
                double d = (px - c.X) * (px - c.X) + (py - c.Y) * (py - c.Y);
                if (d < best)
                {
                    best = d;
                    z = a.Z + t * (b.Z - a.Z);
                }
            }
        }

        return z;
    }
}
