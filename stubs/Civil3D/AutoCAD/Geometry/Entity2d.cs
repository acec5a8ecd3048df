// Stand-in for the Civil 3D / AutoCAD .NET API: Entity2d, the disposable base of 2D geometry objects.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>Base of the 2D geometry classes. Holds no native resources; Dispose only sets IsDisposed.</summary>
public abstract class Entity2d : IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        IsDisposed = true;
        GC.SuppressFinalize(this);
    }
}
