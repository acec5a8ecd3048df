// Stand-in for the Civil 3D / AutoCAD .NET API: Tolerance, the point and vector equality tolerances.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>Distances below which two points, or two vectors, count as equal.</summary>
public readonly struct Tolerance
{
    public Tolerance(double equalVector, double equalPoint)
    {
        EqualVector = equalVector;
        EqualPoint = equalPoint;
    }

    public double EqualVector { get; }
    public double EqualPoint { get; }

    /// <summary>The process-wide default: points 1e-10, vectors 1e-12.</summary>
    public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);

    public override string ToString() => $"(EqualVector={EqualVector}, EqualPoint={EqualPoint})";
}
