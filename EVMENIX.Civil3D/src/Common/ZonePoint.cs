using System;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// A plain 3D point of zone geometry (rings, COGO points, zoom extents) that crosses the export
    /// interfaces without any CAD type. Two points are equal when their coordinates are equal.
    /// </summary>
    public sealed class ZonePoint : IEquatable<ZonePoint>
    {
        public ZonePoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public bool Equals(ZonePoint? other)
        {
            return other is not null && X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object? obj) => obj is ZonePoint other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y, Z);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
