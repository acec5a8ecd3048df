// Stand-in for the Civil 3D .NET API: a profile of an alignment (a layout profile keeps the tangents added to it).
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices;

public class Profile : Entity
{
    internal Profile() { }

    public ObjectId AlignmentId { get; private set; }

    public ProfileEntityCollection Entities { get; } = new();

    /// <summary>Makes an empty layout profile of the alignment on the layer (its name and styles are not kept). Returns its id.</summary>
    public static ObjectId CreateByLayout(string profileName, ObjectId alignmentId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
    {
        var profile = new Profile { AlignmentId = alignmentId };
        profile.SetDatabaseDefaults(alignmentId.Database);
        if (layerId.Resolve() is LayerTableRecord layer)
        {
            profile.Layer = layer.Name;
        }

        return CivilDrawing.AppendToModelSpace(alignmentId.Database, profile);
    }
}
