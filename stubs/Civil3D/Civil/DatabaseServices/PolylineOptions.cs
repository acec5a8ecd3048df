// Stand-in for the Civil 3D .NET API: the options for making an alignment from a polyline.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices;

public sealed class PolylineOptions
{
    public ObjectId PlineId { get; set; }

    public bool AddCurvesBetweenTangents { get; set; }

    public bool EraseExistingEntities { get; set; }
}
