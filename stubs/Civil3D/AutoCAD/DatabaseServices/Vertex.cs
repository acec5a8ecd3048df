// Stand-in for the Civil 3D / AutoCAD .NET API: the vertex objects owned by 2D and 3D polylines.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A polyline vertex; a database object of its own, owned by the polyline.</summary>
public abstract class Vertex : Entity
{
    private Point3d _position;

    protected Vertex(Point3d position) => _position = position;

    public Point3d Position { get => _position; set { AssertWriteEnabled(); _position = value; } }

    internal void SetPositionInternal(Point3d p) => _position = p;
}

/// <summary>A vertex of a <see cref="Polyline3d"/> (world coordinates).</summary>
public class PolylineVertex3d : Vertex
{
    public PolylineVertex3d(Point3d point) : base(point) { }
}

/// <summary>A vertex of a <see cref="Polyline2d"/>: position in the polyline's plane (Z = elevation) and bulge; widths are not kept.</summary>
public class Vertex2d : Vertex
{
    private double _bulge;

    public Vertex2d(Point3d point, double bulge, double startWidth, double endWidth, double tangent) : base(point)
    {
        _bulge = bulge;
    }

    public double Bulge { get => _bulge; set { AssertWriteEnabled(); _bulge = value; } }

    internal void SetBulgeInternal(double bulge) => _bulge = bulge;
}

/// <summary>Shared handling of the vertex objects a polyline owns.</summary>
internal static class OwnedVertices
{
    public static ObjectId Append<T>(DBObject owner, List<T> list, T vertex) where T : Vertex
    {
        owner.AssertWriteEnabled();
        if (vertex.DatabaseInternal is not null || list.Contains(vertex)) throw new Runtime.Exception(Runtime.ErrorStatus.AlreadyInDb);
        list.Add(vertex);
        if (owner.DatabaseInternal is { } db) db.AddObject(vertex, owner.ObjectId);
        return vertex.ObjectId;
    }

    public static void Added<T>(DBObject owner, List<T> list, Database db) where T : Vertex
    {
        foreach (var v in list) if (v.DatabaseInternal is null) db.AddObject(v, owner.ObjectId);
    }

    public static void Removed<T>(List<T> list, Database db) where T : Vertex
    {
        foreach (var v in list) if (v.DatabaseInternal == db) db.RemoveObject(v);
    }

    public static List<T> Live<T>(List<T> list) where T : Vertex => list.Where(v => !v.IsErasedInternal).ToList();

    public static IEnumerable<ObjectId> Ids<T>(List<T> list) where T : Vertex =>
        list.Where(v => !v.IsErasedInternal && v.DatabaseInternal is not null).Select(v => v.ObjectId).ToList();

    /// <summary>Opens an owned vertex for write in the owner's transaction (so an abort restores it) before the owner changes it.</summary>
    public static void Touch(DBObject owner, DBObject v)
    {
        if (v.DatabaseInternal is null || v.WriteOpens > 0) return;
        var tr = owner.OpenedIn is { IsActive: true } ? owner.OpenedIn : v.DatabaseInternal.TransactionManager.TopTransaction;
        tr?.OpenForWrite(v);
    }
}
