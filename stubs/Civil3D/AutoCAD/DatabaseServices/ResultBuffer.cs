// Stand-in for the Civil 3D / AutoCAD .NET API: a list of typed values (group code + value).
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class ResultBuffer : DisposableWrapper, IEnumerable
{
    private readonly List<TypedValue> _values;

    public ResultBuffer(params TypedValue[] values) => _values = new List<TypedValue>(values ?? Array.Empty<TypedValue>());

    public void Add(TypedValue value) => _values.Add(value);
    public TypedValue[] AsArray() => _values.ToArray();
    public IEnumerator GetEnumerator() => _values.GetEnumerator();

    public override string ToString() => "(" + string.Join(",", _values) + ")";
}

/// <summary>A DXF group code and its value.</summary>
public readonly struct TypedValue : IEquatable<TypedValue>
{
    public TypedValue(int typeCode, object? value) { TypeCode = (short)typeCode; Value = value; }

    public short TypeCode { get; }
    public object? Value { get; }

    public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);
    public override bool Equals(object? obj) => obj is TypedValue t && Equals(t);
    public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
    public override string ToString() => $"({TypeCode},{Value})";
}
