// Stand-in for the Civil 3D / AutoCAD .NET API: the lightweight polyline (2D vertices with bulges, elevation, normal).
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Planar polyline. Vertex points are in the plane of <see cref="Normal"/> at <see cref="Elevation"/>; the bulge at
/// vertex i shapes the segment to vertex i+1. Parameter = vertex index + fraction along the segment.
/// </summary>
public class Polyline : Curve
{
    private struct Vertex
    {
        public Point2d Point;
        public double Bulge, StartWidth, EndWidth;
    }

    private List<Vertex> _vertices = new();
    private bool _closed;
    private double _elevation;
    private Vector3d _normal = Vector3d.ZAxis;

    public Polyline() { }

    public int NumberOfVertices => _vertices.Count;

    public new bool Closed { get => _closed; set { AssertWriteEnabled(); _closed = value; } }
    protected internal override bool IsClosedCurve => _closed;

    public double Elevation { get => _elevation; set { AssertWriteEnabled(); _elevation = value; } }
    public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value.GetNormal(); } }

    public double Length => CurveLength;

    private void CheckIndex(int index, int count)
    {
        if (index < 0 || index >= count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, $"Vertex index {index} is out of range.");
    }

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        AssertWriteEnabled();
        if (index < 0 || index > _vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, $"Vertex index {index} is out of range.");
        _vertices.Insert(index, new Vertex { Point = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
    }

    public void RemoveVertexAt(int index)
    {
        AssertWriteEnabled();
        CheckIndex(index, _vertices.Count);
        _vertices.RemoveAt(index);
    }

    public Point2d GetPoint2dAt(int index) { CheckIndex(index, _vertices.Count); return _vertices[index].Point; }
    public Point3d GetPoint3dAt(int value) { CheckIndex(value, _vertices.Count); return GeoUtil.ToWorld(_vertices[value].Point, _elevation, _normal); }

    public void SetPointAt(int index, Point2d pt)
    {
        AssertWriteEnabled();
        CheckIndex(index, _vertices.Count);
        var v = _vertices[index]; v.Point = pt; _vertices[index] = v;
    }

    public double GetBulgeAt(int index) { CheckIndex(index, _vertices.Count); return _vertices[index].Bulge; }

    public void SetBulgeAt(int index, double bulge)
    {
        AssertWriteEnabled();
        CheckIndex(index, _vertices.Count);
        var v = _vertices[index]; v.Bulge = bulge; _vertices[index] = v;
    }

    public double GetStartWidthAt(int index) { CheckIndex(index, _vertices.Count); return _vertices[index].StartWidth; }
    public double GetEndWidthAt(int index) { CheckIndex(index, _vertices.Count); return _vertices[index].EndWidth; }

    public void SetStartWidthAt(int index, double width)
    {
        AssertWriteEnabled();
        CheckIndex(index, _vertices.Count);
        var v = _vertices[index]; v.StartWidth = width; _vertices[index] = v;
    }

    public void SetEndWidthAt(int index, double width)
    {
        AssertWriteEnabled();
        CheckIndex(index, _vertices.Count);
        var v = _vertices[index]; v.EndWidth = width; _vertices[index] = v;
    }

    private int SegmentCount => _vertices.Count < 2 ? 0 : _closed ? _vertices.Count : _vertices.Count - 1;

    public SegmentType GetSegmentType(int index)
    {
        if (_vertices.Count == 1) return index == 0 ? SegmentType.Point : SegmentType.Empty;
        if (index < 0 || index >= SegmentCount) return SegmentType.Empty;
        var a = _vertices[index]; var b = _vertices[(index + 1) % _vertices.Count];
        if (a.Point.GetDistanceTo(b.Point) < 1e-12) return SegmentType.Coincident;
        return Math.Abs(a.Bulge) > 1e-12 ? SegmentType.Arc : SegmentType.Line;
    }

    private CurveSegment Segment(int index)
    {
        if (index < 0 || index >= SegmentCount) throw new Runtime.Exception(ErrorStatus.InvalidIndex, $"Segment index {index} is out of range.");
        var a = _vertices[index]; var b = _vertices[(index + 1) % _vertices.Count];
        return CurveSegment.Bulged(GeoUtil.ToWorld(a.Point, _elevation, _normal), GeoUtil.ToWorld(b.Point, _elevation, _normal), a.Bulge, _normal, index, index + 1);
    }

    public LineSegment2d GetLineSegment2dAt(int index)
    {
        if (GetSegmentType(index) is not (SegmentType.Line or SegmentType.Coincident)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not a line segment.");
        return new LineSegment2d(_vertices[index].Point, _vertices[(index + 1) % _vertices.Count].Point);
    }

    public CircularArc3d GetArcSegmentAt(int index)
    {
        if (GetSegmentType(index) != SegmentType.Arc) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not an arc segment.");
        var s = Segment(index);
        return (CircularArc3d)ToGe(s);
    }

    internal override IReadOnlyList<CurveSegment> GetSegments()
    {
        var segs = new List<CurveSegment>(SegmentCount);
        for (int i = 0; i < SegmentCount; i++) segs.Add(Segment(i));
        if (segs.Count == 0 && _vertices.Count == 1)
        {
            var p = GetPoint3dAt(0);
            segs.Add(CurveSegment.Line(p, p, 0, 0));
        }
        return segs;
    }

    internal override Curve CreateSubCurve(double from, double to)
    {
        var piece = new Polyline { _elevation = _elevation, _normal = _normal };
        int n = _vertices.Count;
        int SegIndex(double p) => ((int)Math.Floor(p) % n + n) % n;
        double p0 = from;
        while (p0 < to - 1e-12)
        {
            int i = Math.Min((int)Math.Floor(p0 + 1e-12), (int)Math.Ceiling(to) - 1);
            double segEnd = Math.Min(i + 1, to);
            int si = SegIndex(i);
            var v = _vertices[si];
            double f0 = p0 - i, f1 = segEnd - i;
            double sweep = 4 * Math.Atan(v.Bulge) * (f1 - f0);
            var start = PointAtWrapped(p0);
            piece._vertices.Add(new Vertex { Point = GeoUtil.ToPlane(start, _normal), Bulge = Math.Tan(sweep / 4), StartWidth = v.StartWidth, EndWidth = v.EndWidth });
            p0 = segEnd;
        }
        piece._vertices.Add(new Vertex { Point = GeoUtil.ToPlane(PointAtWrapped(to), _normal) });
        return piece;
    }

    private Point3d PointAtWrapped(double p)
    {
        double end = EndParam;
        if (_closed && p > end) p -= end;
        return GetPointAtParameter(Math.Min(p, end));
    }

    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        var newNormal = _normal.TransformBy(transform);
        var (u, v) = GeoUtil.PlaneAxes(_normal);
        bool mirrored = u.TransformBy(transform).CrossProduct(v.TransformBy(transform)).DotProduct(newNormal) < 0;
        newNormal = newNormal.Length < 1e-15 ? _normal : newNormal.GetNormal();
        var world = Enumerable.Range(0, _vertices.Count).Select(i => GetPoint3dAt(i).TransformBy(transform)).ToList();
        double width = u.TransformBy(transform).Length;
        _normal = newNormal;
        _elevation = world.Count > 0 ? GeoUtil.Elevation(world[0], _normal) : GeoUtil.Elevation(Point3d.Origin.TransformBy(transform), _normal);
        for (int i = 0; i < _vertices.Count; i++)
        {
            var vx = _vertices[i];
            vx.Point = GeoUtil.ToPlane(world[i], _normal);
            if (mirrored) vx.Bulge = -vx.Bulge;
            vx.StartWidth *= width; vx.EndWidth *= width;
            _vertices[i] = vx;
        }
    }

    public override void ReverseCurve()
    {
        AssertWriteEnabled();
        int n = _vertices.Count;
        if (n < 2) return;
        var old = _vertices.ToList();
        var result = new List<Vertex>(n);
        if (!_closed)
        {
            for (int i = n - 1; i >= 0; i--)
            {
                var v = old[i];
                var seg = i > 0 ? old[i - 1] : default;
                result.Add(new Vertex { Point = v.Point, Bulge = i > 0 ? -seg.Bulge : 0, StartWidth = i > 0 ? seg.EndWidth : 0, EndWidth = i > 0 ? seg.StartWidth : 0 });
            }
        }
        else
        {
            // Keep vertex 0 first; walk backwards around the ring.
            for (int k = 0; k < n; k++)
            {
                int i = (n - k) % n;
                var seg = old[(i - 1 + n) % n];
                result.Add(new Vertex { Point = old[i].Point, Bulge = -seg.Bulge, StartWidth = seg.EndWidth, EndWidth = seg.StartWidth });
            }
        }
        _vertices = result;
    }

    /// <summary>Adds one Line or Arc per segment.</summary>
    public override void Explode(DBObjectCollection entitySet)
    {
        foreach (var s in GetSegments())
        {
            Curve c;
            if (s.IsArc) c = ArcOf(s);
            else c = new Line(s.P0, s.P1);
            c.SetPropertiesFrom(this);
            entitySet.Add(c);
        }
    }

    /// <summary>An Arc entity for an arc piece (a clockwise piece becomes the counter-clockwise arc between the same ends).</summary>
    internal static Arc ArcOf(CurveSegment s)
    {
        var n = s.Normal;
        var (u, v) = GeoUtil.PlaneAxes(n);
        bool ccw = s.A1 >= s.A0;
        var sp = ccw ? s.At(0) : s.At(1);
        var ep = ccw ? s.At(1) : s.At(0);
        double a0 = Math.Atan2((sp - s.C).DotProduct(v), (sp - s.C).DotProduct(u));
        double a1 = Math.Atan2((ep - s.C).DotProduct(v), (ep - s.C).DotProduct(u));
        return new Arc(s.C, n, s.R, a0, a1);
    }

    protected internal override string? DrawingType => "Polyline";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["closed"] = _closed;
        json["elevation"] = _elevation;
        if (!GeoUtil.IsZNormal(_normal) || _normal.Z < 0) json["normal"] = DrawingFile.Vector(_normal);
        var arr = new JsonArray();
        foreach (var v in _vertices) arr.Add(new JsonArray(v.Point.X, v.Point.Y, v.Bulge));
        json["vertices"] = arr;
    }
}
