// Stand-in for the Civil 3D .NET API: the base of the Civil objects that are not curves.
namespace Autodesk.Civil.DatabaseServices;

/// <summary>
/// A Civil object of the drawing: a surface, site, corridor, alignment, point or grading.
/// </summary>
public abstract class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
{
}
