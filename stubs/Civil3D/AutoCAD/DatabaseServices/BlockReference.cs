// Stand-in for the Civil 3D / AutoCAD .NET API: an insert of a block definition at a position, rotation and scale.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class BlockReference : Entity
{
    private Point3d _position;
    private ObjectId _blockTableRecord;
    private double _rotation, _scale = 1;
    private Vector3d _normal = Vector3d.ZAxis;

    public BlockReference(Point3d position, ObjectId blockTableRecord) { _position = position; _blockTableRecord = blockTableRecord; }

    public Point3d Position { get => _position; set { AssertWriteEnabled(); _position = value; } }
    public ObjectId BlockTableRecord { get => _blockTableRecord; set { AssertWriteEnabled(); _blockTableRecord = value; } }
    public double Rotation { get => _rotation; set { AssertWriteEnabled(); _rotation = value; } }
    /// <summary>Stand-in only: the uniform scale factor.</summary>
    public double Scale { get => _scale; set { AssertWriteEnabled(); _scale = value; } }
    public string Name => (_blockTableRecord.Resolve() as BlockTableRecord)?.Name ?? string.Empty;

    /// <summary>Block (definition) coordinates to world: scale, rotate about the normal, move to the position.</summary>
    public Matrix3d BlockTransform =>
        Matrix3d.Displacement(Point3d.Origin.GetVectorTo(_position))
        * Matrix3d.Rotation(_rotation, _normal, Point3d.Origin)
        * Matrix3d.Scaling(_scale, Point3d.Origin);

    protected internal override IEnumerable<Point3d> ExtentsPoints()
    {
        if (_blockTableRecord.Resolve() is not DatabaseServices.BlockTableRecord btr) yield break;
        var m = BlockTransform;
        foreach (var e in btr.Entities.Where(e => !e.IsErasedInternal))
            foreach (var p in e.ExtentsPoints()) yield return p.TransformBy(m);
    }

    public override void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        var x = new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(transform);
        // Only the length of the transformed X direction sets the scale, and the normal is kept. A
        // non-uniform scaling or a tilt out of the plane ends up here as a uniform scale and a
        // turn in the XY plane. AutoCAD's block reference instead keeps per-axis ScaleFactors and
        // updates its Normal.
        _scale *= x.Length;
        _rotation = GeoUtil.Mod2Pi(Math.Atan2(x.Y, x.X));
        _position = _position.TransformBy(transform);
    }

    /// <summary>Transformed copies of the definition's entities.</summary>
    public override void Explode(DBObjectCollection entitySet)
    {
        if (_blockTableRecord.Resolve() is not DatabaseServices.BlockTableRecord btr) return;
        foreach (var e in btr.Entities.Where(e => !e.IsErasedInternal))
            entitySet.Add(e.GetTransformedCopy(BlockTransform));
    }

    protected internal override string? DrawingType => "BlockReference";

    protected internal override void WriteDrawingJson(JsonObject json)
    {
        json["block"] = Name;
        json["position"] = DrawingFile.Point(_position);
        if (_rotation != 0) json["rotation"] = _rotation;
        if (_scale != 1) json["scale"] = _scale;
    }
}
