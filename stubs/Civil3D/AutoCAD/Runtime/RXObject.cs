// Stand-in for the Civil 3D / AutoCAD .NET API: the root of host objects (RXObject) and its disposable base.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>Base of wrapped host objects; Dispose only marks the wrapper disposed.</summary>
public abstract class DisposableWrapper : IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed) return;
        if (OnDispose()) IsDisposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>Called by Dispose; returns false to keep the wrapper usable (e.g. objects owned by a database).</summary>
    protected virtual bool OnDispose() => true;
}

/// <summary>Object with a runtime class.</summary>
public abstract class RXObject : DisposableWrapper
{
    public static RXClass GetClass(Type type) => RXClass.Of(type);
    public RXClass GetRXClass() => RXClass.Of(GetType());
    public virtual object Clone() => MemberwiseClone();
}
