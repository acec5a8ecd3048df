// Stand-in for the Civil 3D .NET API: the AEC base of entities that carry a base curve (parcel segments).
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.DatabaseServices;

/// <summary>An AEC entity; a curve whose geometry is also handed out as a plain AutoCAD curve (<see cref="BaseCurve"/>).</summary>
public abstract class Entity : Curve
{
    /// <summary>A copy of the entity's geometry as a plain curve that is not in any database.</summary>
    public abstract Curve BaseCurve { get; }
}
