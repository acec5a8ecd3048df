// Stand-in for the Civil 3D / AutoCAD .NET API: CompositeCurve3d, a chain of curves joined end to end.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// Curves joined end to end. The parameter runs from 0; each piece takes a stretch as long as its own
/// parameter interval, in order.
/// </summary>
public sealed class CompositeCurve3d : Curve3d
{
    private readonly Curve3d[] _curves;
    private readonly double[] _offsets; // composite parameter where each piece starts
    private readonly double _total;

    public CompositeCurve3d(Curve3d[] curves)
    {
        if (curves == null || curves.Length == 0)
            throw new ArgumentException("A composite curve needs at least one curve.", nameof(curves));
        _curves = (Curve3d[])curves.Clone();
        _offsets = new double[_curves.Length];
        double t = 0.0;
        for (int i = 0; i < _curves.Length; i++)
        {
            _offsets[i] = t;
            using var interval = _curves[i].GetInterval();
            t += interval.Length;
        }
        _total = t;
    }

    /// <summary>The pieces, in order.</summary>
    public Curve3d[] GetCurves() => (Curve3d[])_curves.Clone();

    public override Point3d StartPoint => _curves[0].StartPoint;
    public override Point3d EndPoint => _curves[^1].EndPoint;

    public override Interval GetInterval() => new Interval(0.0, _total, Tolerance.Global.EqualVector);

    public override Point3d EvaluatePoint(double parameter)
    {
        int i = PieceAt(parameter);
        return _curves[i].EvaluatePoint(ToLocal(i, parameter));
    }

    public override double GetParameterOf(Point3d point)
    {
        double best = 0.0, bestDist = double.MaxValue;
        for (int i = 0; i < _curves.Length; i++)
        {
            double local = _curves[i].GetParameterOf(point);
            double d = point.DistanceTo(_curves[i].EvaluatePoint(local));
            if (d < bestDist)
            {
                bestDist = d;
                using var interval = _curves[i].GetInterval();
                best = _offsets[i] + (local - interval.LowerBound);
            }
        }
        return best;
    }

    private int PieceAt(double parameter)
    {
        for (int i = _curves.Length - 1; i > 0; i--)
            if (parameter >= _offsets[i]) return i;
        return 0;
    }

    private double ToLocal(int piece, double parameter)
    {
        using var interval = _curves[piece].GetInterval();
        return interval.LowerBound + (parameter - _offsets[piece]);
    }
}
