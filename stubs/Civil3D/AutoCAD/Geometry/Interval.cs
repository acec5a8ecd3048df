// Stand-in for the Civil 3D / AutoCAD .NET API: Interval, a closed range of curve parameters.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A closed parameter range [LowerBound, UpperBound].</summary>
public sealed class Interval : IDisposable
{
    public Interval(double lowerBound, double upperBound, double tolerance)
    {
        LowerBound = Math.Min(lowerBound, upperBound);
        UpperBound = Math.Max(lowerBound, upperBound);
        Tolerance = tolerance;
    }

    public double LowerBound { get; }
    public double UpperBound { get; }
    public double Tolerance { get; }
    public double Length => UpperBound - LowerBound;
    public bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;
}
