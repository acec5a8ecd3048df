// Stand-in for the Civil 3D / AutoCAD .NET API: DoubleCollection, a growable list of numbers (e.g. split parameters).
using System.Collections;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>An ordered list of doubles. Enumerates as non-generic objects, so use foreach (double d in ...).</summary>
public sealed class DoubleCollection : IEnumerable, IDisposable
{
    private readonly List<double> _items;

    public DoubleCollection() => _items = new List<double>();

    public int Count => _items.Count;
    public bool IsDisposed { get; private set; }

    public double this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    /// <summary>Appends <paramref name="value"/> and returns its index.</summary>
    public int Add(double value)
    {
        _items.Add(value);
        return _items.Count - 1;
    }

    public IEnumerator GetEnumerator() => _items.GetEnumerator();

    public void Dispose() => IsDisposed = true;
}
