// Stand-in for the Civil 3D / AutoCAD .NET API: the base of curves (parameters, distances, closest points, splitting).
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A curve. Every query works on the pieces from <see cref="GetSegments"/>; derived classes (including the
/// Civil entities of this assembly) describe their geometry there and build split pieces in <see cref="CreateSubCurve"/>.
/// </summary>
public abstract class Curve : Entity
{
    /// <summary>The pieces of the curve, in order, covering [StartParam, EndParam].</summary>
    internal abstract IReadOnlyList<CurveSegment> GetSegments();

    /// <summary>A new curve of the right kind for the parameter range [from, to] (to &gt; EndParam wraps on closed curves).</summary>
    internal abstract Curve CreateSubCurve(double from, double to);

    internal override IReadOnlyList<CurveSegment> IntersectionSegments => GetSegments();
    internal override bool IsClosedForIntersection => Closed;

    public virtual double StartParam => GetSegments() is { Count: > 0 } s ? s[0].Param0 : 0.0;
    public virtual double EndParam => GetSegments() is { Count: > 0 } s ? s[^1].Param1 : 0.0;

    public virtual Point3d StartPoint
    {
        get => GetSegments() is { Count: > 0 } s ? s[0].At(0) : throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
        set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
    }

    public virtual Point3d EndPoint
    {
        get => GetSegments() is { Count: > 0 } s ? s[^1].At(1) : throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
        set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
    }

    public bool Closed => IsClosedCurve;
    protected internal virtual bool IsClosedCurve => false;

    /// <summary>Total length (named like the concrete classes' Length).</summary>
    internal double CurveLength => GetSegments().Sum(s => s.Length);

    private int SegmentIndexAt(double param, out double local)
    {
        var segs = GetSegments();
        if (segs.Count == 0) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
        double start = segs[0].Param0, end = segs[^1].Param1;
        double tol = 1e-9 * Math.Max(1.0, Math.Abs(end - start));
        if (param < start - tol || param > end + tol) throw new Runtime.Exception(ErrorStatus.InvalidInput, $"Parameter {param} is outside [{start}, {end}].");
        param = Math.Clamp(param, start, end);
        for (int i = 0; i < segs.Count; i++)
        {
            if (param <= segs[i].Param1 || i == segs.Count - 1)
            {
                local = Math.Clamp(segs[i].ToLocal(param), 0, 1);
                return i;
            }
        }
        local = 1;
        return segs.Count - 1;
    }

    public virtual Point3d GetPointAtParameter(double value)
    {
        int i = SegmentIndexAt(value, out double t);
        return GetSegments()[i].At(t);
    }

    public virtual double GetDistanceAtParameter(double value)
    {
        var segs = GetSegments();
        int i = SegmentIndexAt(value, out double t);
        double d = 0;
        for (int k = 0; k < i; k++) d += segs[k].Length;
        return d + segs[i].Length * t;
    }

    public virtual double GetParameterAtDistance(double dist)
    {
        var segs = GetSegments();
        double total = segs.Sum(s => s.Length);
        double tol = 1e-9 * Math.Max(1.0, total);
        if (dist < -tol || dist > total + tol) throw new Runtime.Exception(ErrorStatus.InvalidInput, $"Distance {dist} is outside [0, {total}].");
        dist = Math.Clamp(dist, 0, total);
        for (int i = 0; i < segs.Count; i++)
        {
            double len = segs[i].Length;
            if (dist <= len || i == segs.Count - 1)
                return segs[i].ToParam(len <= 0 ? 0 : Math.Clamp(dist / len, 0, 1));
            dist -= len;
        }
        return EndParam;
    }

    public virtual Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));

    /// <summary>Parameter of a point on the curve; throws if the point is not on it.</summary>
    public virtual double GetParameterAtPoint(Point3d point)
    {
        var (param, onCurve) = ClosestParam(point, false);
        if (onCurve.DistanceTo(point) > GeoUtil.PointTol * Math.Max(1.0, Scale()))
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "The point is not on the curve.");
        return param;
    }

    public virtual double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));

    public virtual Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => ClosestParam(givenPoint, extend).Point;

    public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
    {
        // Closest along the projection direction: project the curve and point onto the plane normal to direction.
        var dir = direction.GetNormal();
        Point3d Flat(Point3d p) => p - dir * (p - Point3d.Origin).DotProduct(dir);
        var target = Flat(givenPoint);
        double D(double param) => Flat(GetPointAtParameter(param)).DistanceTo(target);
        int n = 256;
        double step = (EndParam - StartParam) / n, bestParam = StartParam, bestD = double.MaxValue;
        for (int i = 0; i <= n; i++)
        {
            double param = StartParam + step * i, d = D(param);
            if (d < bestD) { bestD = d; bestParam = param; }
        }
        // The sampled point is refined between its neighbouring samples, so the result is the
        // closest point itself rather than the nearest of the 257 samples.
        double lo = Math.Max(StartParam, bestParam - step), hi = Math.Min(EndParam, bestParam + step);
        for (int k = 0; k < 100; k++)
        {
            double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
            if (D(m1) <= D(m2)) hi = m2; else lo = m1;
        }
        return GetPointAtParameter((lo + hi) / 2);
    }

    /// <summary>The parameter and point of the curve closest to p (the end pieces extended when asked).</summary>
    internal (double Param, Point3d Point) ClosestParam(Point3d p, bool extend)
    {
        var segs = GetSegments();
        if (segs.Count == 0) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
        bool ext = extend && !Closed;
        double bestD = double.MaxValue, bestParam = 0; Point3d best = default;
        for (int i = 0; i < segs.Count; i++)
        {
            bool es = ext && (i == 0 || ExtendsWhole), ee = ext && (i == segs.Count - 1 || ExtendsWhole);
            double t = segs[i].ClosestLocal(p, es, ee);
            var q = segs[i].At(t);
            double d = q.DistanceTo(p);
            if (d < bestD - 1e-12) { bestD = d; best = q; bestParam = segs[i].ToParam(t); }
        }
        return (bestParam, best);
    }

    private double Scale()
    {
        var segs = GetSegments();
        double m = 0;
        foreach (var s in segs) m = Math.Max(m, Math.Max(Math.Abs(s.P0.X) + Math.Abs(s.P0.Y), Math.Abs(s.P1.X) + Math.Abs(s.P1.Y)));
        return Math.Min(m * 1e-3, 1e3);
    }

    public virtual Vector3d GetFirstDerivative(double value)
    {
        int i = SegmentIndexAt(value, out double t);
        var s = GetSegments()[i];
        double span = s.Param1 - s.Param0;
        return span == 0 ? s.DerivativeLocal(t) : s.DerivativeLocal(t) / span;
    }

    public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(ClosestParam(point, false).Param);

    /// <summary>Pieces between the given parameters (new curves, not database-resident).</summary>
    public virtual DBObjectCollection GetSplitCurves(DoubleCollection parameters)
    {
        var list = new List<double>();
        foreach (double p in parameters) list.Add(p);
        return Split(list);
    }

    private DBObjectCollection Split(List<double> parameters)
    {
        double start = StartParam, end = EndParam, tol = 1e-9 * Math.Max(1.0, end - start);
        var result = new DBObjectCollection();
        var ps = parameters.Where(p => p >= start - tol && p <= end + tol).Select(p => Math.Clamp(p, start, end)).OrderBy(p => p).ToList();
        var cuts = new List<double>();
        foreach (var p in ps)
            if (cuts.Count == 0 || p - cuts[^1] > tol) cuts.Add(p);
        if (Closed)
        {
            // Parameters at start and end are the same point on a closed curve.
            if (cuts.Count > 1 && cuts[^1] >= end - tol && cuts[0] <= start + tol) cuts.RemoveAt(cuts.Count - 1);
            if (cuts.Count == 0) { result.Add(Piece(start, end)); return result; }
            for (int i = 0; i < cuts.Count; i++)
            {
                double a = cuts[i], b = i + 1 < cuts.Count ? cuts[i + 1] : cuts[0] + (end - start);
                result.Add(Piece(a, b));
            }
            return result;
        }
        cuts.RemoveAll(p => p <= start + tol || p >= end - tol);
        double from = start;
        foreach (var c in cuts) { result.Add(Piece(from, c)); from = c; }
        result.Add(Piece(from, end));
        return result;
    }

    private Curve Piece(double from, double to)
    {
        var piece = CreateSubCurve(from, to);
        piece.SetPropertiesFrom(this);
        return piece;
    }

    /// <summary>Reverses the direction of the curve.</summary>
    public virtual void ReverseCurve() => throw new Runtime.Exception(ErrorStatus.NotApplicable);

    /// <summary>The curve as a geometry-library curve (line, arc or composite of them).</summary>
    public virtual Curve3d GetGeCurve()
    {
        var pieces = GetSegments().Select(ToGe).ToArray();
        return pieces.Length == 1 ? pieces[0] : new CompositeCurve3d(pieces);
    }

    internal static Curve3d ToGe(CurveSegment s) => s.IsArc
        ? (s.A1 >= s.A0
            ? new CircularArc3d(s.C, s.U.CrossProduct(s.V), s.U, s.R, s.A0, s.A1)
            : new CircularArc3d(s.C, s.V.CrossProduct(s.U), s.U, s.R, -s.A0, -s.A1))
        : new LineSegment3d(s.P0, s.P1);

    protected internal override IEnumerable<Point3d> ExtentsPoints()
    {
        foreach (var s in GetSegments())
        {
            yield return s.At(0);
            yield return s.At(1);
            if (!s.IsArc) continue;
            // Extreme points of the circle along X, Y and Z that lie on the arc.
            foreach (var axis in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
            {
                double a = Math.Atan2(s.V.DotProduct(axis), s.U.DotProduct(axis));
                foreach (var ang in new[] { a, a + Math.PI })
                {
                    double t = s.LocalOfAngle(ang, false);
                    if (t >= 0 && t <= 1) yield return s.At(t);
                }
            }
        }
    }
}
