// Stand-in for the Civil 3D / AutoCAD .NET API: a graphical object (layer, colour, extents, transforms, intersections).
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A graphical database object owned by a block table record.</summary>
public abstract class Entity : DBObject
{
    private string _layer = "0";
    private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);

    /// <summary>The layer name; setting it needs the layer to exist in the entity's (or the working) database.</summary>
    public string Layer
    {
        get => _layer;
        set
        {
            AssertWriteEnabled();
            var db = DatabaseInternal ?? HostApplicationServices.WorkingDatabase;
            if (db is not null)
            {
                var id = db.FindLayer(value);
                if (id.IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"Layer '{value}' does not exist.");
                _layer = ((LayerTableRecord)id.Resolve()!).Name;
            }
            else _layer = value;
        }
    }

    internal void SetLayerNameInternal(string name) => _layer = name;

    public ObjectId LayerId
    {
        get => (DatabaseInternal ?? HostApplicationServices.WorkingDatabase)?.FindLayer(_layer) ?? ObjectId.Null;
        set
        {
            AssertWriteEnabled();
            if (value.Resolve() is not LayerTableRecord layer) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not a layer id.");
            _layer = layer.Name;
        }
    }

    public Color Color
    {
        get => _color;
        set { AssertWriteEnabled(); _color = value ?? throw new ArgumentNullException(nameof(value)); }
    }

    /// <summary>ACI index: 256 = ByLayer, 0 = ByBlock.</summary>
    public int ColorIndex
    {
        get => _color.ColorIndex;
        set { AssertWriteEnabled(); _color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value); }
    }

    /// <summary>The block table record that owns the entity.</summary>
    public ObjectId BlockId => OwnerIdInternal;

    /// <summary>The host's screen: nothing is drawn here.</summary>
    public void Highlight() { }
    public void Unhighlight() { }

    /// <summary>Layer and colour from the current settings of the (working) database.</summary>
    public void SetDatabaseDefaults() => SetDatabaseDefaults(DatabaseInternal ?? HostApplicationServices.WorkingDatabase);

    public void SetDatabaseDefaults(Database? database)
    {
        AssertWriteEnabled();
        _layer = (database?.Clayer.Resolve() as LayerTableRecord)?.Name ?? "0";
        _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    }

    public void SetPropertiesFrom(Entity entity)
    {
        AssertWriteEnabled();
        _layer = entity._layer;
        _color = entity._color;
    }

    /// <summary>Flags the entity's graphics for regeneration; the stand-in has no display, so this only checks write access.</summary>
    public void RecordGraphicsModified(bool setModified) => AssertWriteEnabled();

    /// <summary>World-space bounding box; throws for an entity with no geometry.</summary>
    public virtual Extents3d GeometricExtents
    {
        get
        {
            var pts = ExtentsPoints().ToList();
            if (pts.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The entity has no extents.");
            var ext = new Extents3d(pts[0], pts[0]);
            foreach (var p in pts) ext.AddPoint(p);
            return ext;
        }
    }

    /// <summary>Points whose bounding box is the extents.</summary>
    protected internal virtual IEnumerable<Point3d> ExtentsPoints() => Enumerable.Empty<Point3d>();

    public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

    public Entity GetTransformedCopy(Matrix3d transform)
    {
        var copy = (Entity)Clone();
        copy.TransformBy(transform);
        return copy;
    }

    /// <summary>Adds the simpler entities this one breaks into (not database-resident).</summary>
    public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

    public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        => Intersections.Find(this, entityPointer, intersectType, null, points);

    public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        => Intersections.Find(this, entityPointer, intersectType, projectionPlane, points);

    /// <summary>Geometry used by IntersectWith: the pieces and whether the ends may be extended. Empty for non-curves.</summary>
    internal virtual IReadOnlyList<CurveSegment> IntersectionSegments => Array.Empty<CurveSegment>();
    internal virtual bool IsClosedForIntersection => false;
    /// <summary>True when extending means the whole underlying line or circle (Line, Arc).</summary>
    internal virtual bool ExtendsWhole => false;

    /// <summary>Stand-in only: the drawing-file "type" written for this entity, or null if it is not written.</summary>
    protected internal virtual string? DrawingType => null;

    /// <summary>Stand-in only: writes the entity's own fields into its drawing-file object (common fields are written already).</summary>
    protected internal virtual void WriteDrawingJson(JsonObject json) { }
}
