// Stand-in for the Civil 3D / AutoCAD .NET API: a circular arc, counter-clockwise about its normal (parameter = angle).
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>An arc from StartAngle to EndAngle, measured in the plane of <see cref="Normal"/>.</summary>
public class Arc : Curve
{
    private Point3d _center;
    private Vector3d _normal = Vector3d.ZAxis;
    private double _radius, _startAngle, _endAngle;

    public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
    public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
    {
        _center = center; _normal = normal.GetNormal(); _radius = radius;
        _startAngle = GeoUtil.Mod2Pi(startAngle); _endAngle = GeoUtil.Mod2Pi(endAngle);
    }

    public Point3d Center { get => _center; set { AssertWriteEnabled(); _center = value; } }
    public Vector3d Normal { get => _normal; set { AssertWriteEnabled(); _normal = value.GetNormal(); } }
    public double Radius { get => _radius; set { AssertWriteEnabled(); _radius = value; } }
    public double StartAngle { get => _startAngle; set { AssertWriteEnabled(); _startAngle = GeoUtil.Mod2Pi(value); } }
    public double EndAngle { get => _endAngle; set { AssertWriteEnabled(); _endAngle = GeoUtil.Mod2Pi(value); } }
    /// <summary>Swept angle, in (0, 2π].</summary>
    public double TotalAngle { get { double s = GeoUtil.Mod2Pi(_endAngle - _startAngle); return s <= 0 ? GeoUtil.TwoPi : s; } }
    public double Length => _radius * TotalAngle;

    internal override bool ExtendsWhole => true;

    public override double StartParam => _startAngle;
    public override double EndParam => _startAngle + TotalAngle;

    internal override IReadOnlyList<CurveSegment> GetSegments()
    {
        var (u, v) = GeoUtil.PlaneAxes(_normal);
        double a0 = _startAngle, a1 = _startAngle + TotalAngle;
        return new[] { CurveSegment.Arc(_center, u, v, _radius, a0, a1, a0, a1) };
    }

    internal override Curve CreateSubCurve(double from, double to) => new Arc(_center, _normal, _radius, from, to);

    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        var (c, n, r, a0, a1) = TransformArc(_center, _normal, _radius, _startAngle, _startAngle + TotalAngle, transform);
        _center = c; _normal = n; _radius = r; _startAngle = GeoUtil.Mod2Pi(a0); _endAngle = GeoUtil.Mod2Pi(a1);
    }

    /// <summary>Transforms a counter-clockwise arc; a mirroring transform swaps its ends so it stays counter-clockwise.</summary>
    internal static (Point3d, Vector3d, double, double, double) TransformArc(Point3d center, Vector3d normal, double radius, double a0, double a1, Matrix3d m)
    {
        var (u, v) = GeoUtil.PlaneAxes(normal);
        Point3d P(double a) => center + (u * Math.Cos(a) + v * Math.Sin(a)) * radius;
        var c = center.TransformBy(m);
        var s = P(a0).TransformBy(m); var e = P(a1).TransformBy(m);
        var mu = u.TransformBy(m); var mv = v.TransformBy(m);
        var n = mu.CrossProduct(mv);
        if (n.Length < 1e-15) n = normal; else n = n.GetNormal();
        bool mirrored = mu.CrossProduct(mv).DotProduct(normal.TransformBy(m)) < 0;
        if (mirrored) { n = -n; (s, e) = (e, s); }
        var (nu, nv) = GeoUtil.PlaneAxes(n);
        // The radius grows only by how much the transform stretches the first plane axis. A
        // non-uniform scaling therefore still gives an arc here, where AutoCAD refuses it with
        // eCannotScaleNonUniformly.
        double r = mu.Length * radius;
        double na0 = Math.Atan2((s - c).DotProduct(nv), (s - c).DotProduct(nu));
        double na1 = Math.Atan2((e - c).DotProduct(nv), (e - c).DotProduct(nu));
        if (Math.Abs(a1 - a0 - GeoUtil.TwoPi) < 1e-12) na1 = na0 + GeoUtil.TwoPi;
        return (c, n, r, na0, na1);
    }

    public override void ReverseCurve()
    {
        AssertWriteEnabled();
        // Same points, opposite direction: flip the normal and mirror the angles.
        var s = StartPoint; var e = EndPoint;
        _normal = -_normal;
        var (u, v) = GeoUtil.PlaneAxes(_normal);
        _startAngle = GeoUtil.Mod2Pi(Math.Atan2((e - _center).DotProduct(v), (e - _center).DotProduct(u)));
        _endAngle = GeoUtil.Mod2Pi(Math.Atan2((s - _center).DotProduct(v), (s - _center).DotProduct(u)));
    }

    protected internal override string? DrawingType => "Arc";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["center"] = DrawingFile.Point(_center);
        json["radius"] = _radius;
        json["startAngle"] = _startAngle;
        json["endAngle"] = _endAngle;
        if (!GeoUtil.IsZNormal(_normal) || _normal.Z < 0) json["normal"] = DrawingFile.Vector(_normal);
    }
}
