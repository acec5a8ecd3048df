// Stand-in for the Civil 3D / AutoCAD .NET API: the 3D polyline (straight segments through PolylineVertex3d objects).
using System.Collections;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Straight segments through 3D vertices; enumerating gives the vertex ids. Parameter = vertex index + fraction.</summary>
public class Polyline3d : Curve, IEnumerable
{
    private List<PolylineVertex3d> _vertices = new();
    private bool _closed;

    /// <summary>
    /// The type argument is ignored and the curve is always straight segments between the points,
    /// unlike AutoCAD, where QuadSplinePoly and CubicSplinePoly describe a spline-fit polyline.
    /// </summary>
    public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
    {
        _closed = closed;
        foreach (Point3d p in vertices) _vertices.Add(new PolylineVertex3d(p));
    }

    public new bool Closed { get => _closed; set { AssertWriteEnabled(); _closed = value; } }
    protected internal override bool IsClosedCurve => _closed;
    public double Length => CurveLength;

    public ObjectId AppendVertex(PolylineVertex3d vertexToAppend) => OwnedVertices.Append(this, _vertices, vertexToAppend);

    public IEnumerator GetEnumerator() => OwnedVertices.Ids(_vertices).GetEnumerator();

    internal List<Point3d> Points => OwnedVertices.Live(_vertices).Select(v => v.Position).ToList();

    internal override IReadOnlyList<CurveSegment> GetSegments()
    {
        var pts = Points;
        var segs = new List<CurveSegment>();
        int n = pts.Count;
        int count = n < 2 ? 0 : _closed ? n : n - 1;
        for (int i = 0; i < count; i++) segs.Add(CurveSegment.Line(pts[i], pts[(i + 1) % n], i, i + 1));
        if (n == 1) segs.Add(CurveSegment.Line(pts[0], pts[0], 0, 0));
        return segs;
    }

    internal override Curve CreateSubCurve(double from, double to)
    {
        var pts = Points;
        int n = pts.Count;
        double end = EndParam;
        Point3d At(double p) => GetPointAtParameter(_closed && p > end ? p - end : Math.Min(p, end));
        var list = new Point3dCollection();
        list.Add(At(from));
        for (int k = (int)Math.Floor(from) + 1; k < to - 1e-12; k++) list.Add(pts[k % n]);
        list.Add(At(to));
        return new Polyline3d(Poly3dType.SimplePoly, list, false);
    }

    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        foreach (var v in OwnedVertices.Live(_vertices))
        {
            OwnedVertices.Touch(this, v);
            v.SetPositionInternal(v.Position.TransformBy(transform));
        }
    }

    public override void ReverseCurve()
    {
        AssertWriteEnabled();
        _vertices.Reverse();
    }

    /// <summary>Adds one Line per segment.</summary>
    public override void Explode(DBObjectCollection entitySet)
    {
        foreach (var s in GetSegments())
        {
            var line = new Line(s.P0, s.P1);
            line.SetPropertiesFrom(this);
            entitySet.Add(line);
        }
    }

    protected internal override void OnCloned(DBObject source) => _vertices = _vertices.Select(v => (PolylineVertex3d)v.Clone()).ToList();
    protected internal override void OnAddedToDatabase(Database database) => OwnedVertices.Added(this, _vertices, database);
    protected internal override void OnRemovedFromDatabase(Database database) => OwnedVertices.Removed(_vertices, database);

    protected internal override string? DrawingType => "Polyline3d";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["closed"] = _closed;
        var arr = new JsonArray();
        foreach (var p in Points) arr.Add(DrawingFile.Point(p));
        json["vertices"] = arr;
    }
}
