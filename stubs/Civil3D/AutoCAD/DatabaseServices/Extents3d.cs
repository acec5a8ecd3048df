// Stand-in for the Civil 3D / AutoCAD .NET API: an axis-aligned 3D bounding box.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public struct Extents3d : IEquatable<Extents3d>
{
    public Extents3d(Point3d min, Point3d max)
    {
        MinPoint = new Point3d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
        MaxPoint = new Point3d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
    }

    public Point3d MinPoint { get; private set; }
    public Point3d MaxPoint { get; private set; }

    public void AddPoint(Point3d point)
    {
        MinPoint = new Point3d(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
        MaxPoint = new Point3d(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
    }

    public void AddExtents(Extents3d src)
    {
        AddPoint(src.MinPoint);
        AddPoint(src.MaxPoint);
    }

    public bool Equals(Extents3d other) => MinPoint == other.MinPoint && MaxPoint == other.MaxPoint;
    public override bool Equals(object? obj) => obj is Extents3d e && Equals(e);
    public override int GetHashCode() => HashCode.Combine(MinPoint, MaxPoint);
    public static bool operator ==(Extents3d a, Extents3d b) => a.Equals(b);
    public static bool operator !=(Extents3d a, Extents3d b) => !a.Equals(b);
    public override string ToString() => $"({MinPoint},{MaxPoint})";
}
