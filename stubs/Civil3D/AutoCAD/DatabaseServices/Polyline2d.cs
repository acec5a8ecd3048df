// Stand-in for the Civil 3D / AutoCAD .NET API: the old-style 2D polyline (Vertex2d objects with bulges, elevation, normal).
using System.Collections;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Planar polyline through Vertex2d objects; enumerating gives the vertex ids. Parameter = vertex index + fraction.</summary>
public class Polyline2d : Curve, IEnumerable
{
    private List<Vertex2d> _vertices = new();
    private bool _closed;
    private double _elevation;
    private Vector3d _normal = Vector3d.ZAxis;
    private Poly2dType _polyType;

    /// <summary>
    /// The type is stored only to pass on to pieces, and the widths only sit on the vertices. The
    /// curve is always the bulged segments between vertices, whereas in AutoCAD the fit-curve and
    /// spline types describe a smoothed polyline.
    /// </summary>
    public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection? bulges)
    {
        _polyType = type; _elevation = elevation; _closed = closed;
        for (int i = 0; i < vertices.Count; i++)
        {
            var p = vertices[i];
            double b = bulges is not null && i < bulges.Count ? bulges[i] : 0;
            _vertices.Add(new Vertex2d(new Point3d(p.X, p.Y, elevation), b, startWidth, endWidth, 0));
        }
    }

    public new bool Closed { get => _closed; set { AssertWriteEnabled(); _closed = value; } }
    protected internal override bool IsClosedCurve => _closed;
    public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value.GetNormal(); } }

    public IEnumerator GetEnumerator() => OwnedVertices.Ids(_vertices).GetEnumerator();

    private Point3d World(Vertex2d v) => GeoUtil.ToWorld(new Point2d(v.Position.X, v.Position.Y), _elevation, _normal);

    internal override IReadOnlyList<CurveSegment> GetSegments()
    {
        var vs = OwnedVertices.Live(_vertices);
        var segs = new List<CurveSegment>();
        int n = vs.Count;
        int count = n < 2 ? 0 : _closed ? n : n - 1;
        for (int i = 0; i < count; i++)
            segs.Add(CurveSegment.Bulged(World(vs[i]), World(vs[(i + 1) % n]), vs[i].Bulge, _normal, i, i + 1));
        if (n == 1) segs.Add(CurveSegment.Line(World(vs[0]), World(vs[0]), 0, 0));
        return segs;
    }

    internal override Curve CreateSubCurve(double from, double to)
    {
        var segs = GetSegments();
        var pts = new Point3dCollection();
        var bulges = new DoubleCollection();
        double end = EndParam;
        double p0 = from;
        while (p0 < to - 1e-12)
        {
            int i = Math.Min((int)Math.Floor(p0 + 1e-12), (int)Math.Ceiling(to) - 1);
            double segEnd = Math.Min(i + 1, to);
            var s = segs[i % segs.Count];
            double f0 = p0 - i, f1 = segEnd - i;
            var start = GetPointAtParameter(p0 > end ? p0 - end : p0);
            var plane = GeoUtil.ToPlane(start, _normal);
            pts.Add(new Point3d(plane.X, plane.Y, _elevation));
            bulges.Add(Math.Tan((s.A1 - s.A0) * (f1 - f0) / 4));
            p0 = segEnd;
        }
        var last = GeoUtil.ToPlane(GetPointAtParameter(to > end ? to - end : to), _normal);
        pts.Add(new Point3d(last.X, last.Y, _elevation));
        bulges.Add(0);
        return new Polyline2d(_polyType, pts, _elevation, false, 0, 0, bulges) { _normal = _normal };
    }

    /// <summary>
    /// Vertex widths are left unchanged, unlike AutoCAD, where scaling a 2D polyline scales its
    /// widths too.
    /// </summary>
    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        var vs = OwnedVertices.Live(_vertices);
        var world = vs.Select(v => World(v).TransformBy(transform)).ToList();
        var (u, v0) = GeoUtil.PlaneAxes(_normal);
        var newNormal = _normal.TransformBy(transform);
        bool mirrored = u.TransformBy(transform).CrossProduct(v0.TransformBy(transform)).DotProduct(newNormal) < 0;
        _normal = newNormal.Length < 1e-15 ? _normal : newNormal.GetNormal();
        if (world.Count > 0) _elevation = GeoUtil.Elevation(world[0], _normal);
        for (int i = 0; i < vs.Count; i++)
        {
            OwnedVertices.Touch(this, vs[i]);
            var p = GeoUtil.ToPlane(world[i], _normal);
            vs[i].SetPositionInternal(new Point3d(p.X, p.Y, _elevation));
            if (mirrored) vs[i].SetBulgeInternal(-vs[i].Bulge);
        }
    }

    /// <summary>Adds one Line or Arc per segment.</summary>
    public override void Explode(DBObjectCollection entitySet)
    {
        foreach (var s in GetSegments())
        {
            Curve c = s.IsArc ? Polyline.ArcOf(s) : new Line(s.P0, s.P1);
            c.SetPropertiesFrom(this);
            entitySet.Add(c);
        }
    }

    protected internal override void OnCloned(DBObject source) => _vertices = _vertices.Select(v => (Vertex2d)v.Clone()).ToList();
    protected internal override void OnAddedToDatabase(Database database) => OwnedVertices.Added(this, _vertices, database);
    protected internal override void OnRemovedFromDatabase(Database database) => OwnedVertices.Removed(_vertices, database);

    protected internal override string? DrawingType => "Polyline2d";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["closed"] = _closed;
        json["elevation"] = _elevation;
        if (!GeoUtil.IsZNormal(_normal) || _normal.Z < 0) json["normal"] = DrawingFile.Vector(_normal);
        var arr = new JsonArray();
        foreach (var v in OwnedVertices.Live(_vertices)) arr.Add(new JsonArray(v.Position.X, v.Position.Y, v.Bulge));
        json["vertices"] = arr;
    }
}
