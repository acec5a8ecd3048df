// Stand-in for the Civil 3D / AutoCAD .NET API: the persistent per-database object handle (hex counter).
namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A database-unique number, shown in hex.</summary>
public readonly struct Handle : IEquatable<Handle>, IComparable<Handle>
{
    private readonly long _value;
    public Handle(long value) => _value = value;

    public long Value => _value;

    public bool Equals(Handle other) => _value == other._value;
    public override bool Equals(object? obj) => obj is Handle h && Equals(h);
    public override int GetHashCode() => _value.GetHashCode();
    public int CompareTo(Handle other) => _value.CompareTo(other._value);
    public override string ToString() => _value.ToString("X");
}
