// Stand-in for the Civil 3D / AutoCAD .NET API: Entity3d, the disposable base of 3D geometry objects.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>Base of the 3D geometry classes. Holds no native resources; Dispose only sets IsDisposed.</summary>
public abstract class Entity3d : IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        IsDisposed = true;
        GC.SuppressFinalize(this);
    }
}
