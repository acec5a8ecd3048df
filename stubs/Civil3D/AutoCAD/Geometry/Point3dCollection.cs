// Stand-in for the Civil 3D / AutoCAD .NET API: Point3dCollection, a growable list of 3D points.
using System.Collections;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>An ordered list of points. Enumerates as non-generic objects, so use foreach (Point3d p in ...) or Cast&lt;Point3d&gt;().</summary>
public sealed class Point3dCollection : IEnumerable, IDisposable
{
    private readonly List<Point3d> _items;

    public Point3dCollection() => _items = new List<Point3d>();
    public Point3dCollection(Point3d[] points) => _items = new List<Point3d>(points);

    public int Count => _items.Count;
    public bool IsDisposed { get; private set; }

    public Point3d this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    /// <summary>Appends <paramref name="value"/> and returns its index.</summary>
    public int Add(Point3d value)
    {
        _items.Add(value);
        return _items.Count - 1;
    }

    public void Clear() => _items.Clear();

    public IEnumerator GetEnumerator() => _items.GetEnumerator();

    public void Dispose() => IsDisposed = true;
}
