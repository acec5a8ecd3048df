// Stand-in for the Civil 3D / AutoCAD .NET API: runtime class descriptors (RXClass) keyed by .NET type.
using System.Collections.Concurrent;

namespace Autodesk.AutoCAD.Runtime;

/// <summary>Describes a host class; one instance per .NET type, so == compares classes.</summary>
public sealed class RXClass
{
    private static readonly ConcurrentDictionary<Type, RXClass> Classes = new();
    private static readonly ConcurrentDictionary<Type, (string Name, string DxfName)> Names = new();

    /// <summary>Host class and DXF names of the stand-in's own types, by full type name.</summary>
    private static readonly Dictionary<string, (string Name, string DxfName)> Known = new()
    {
        ["Autodesk.AutoCAD.DatabaseServices.Line"] = ("AcDbLine", "LINE"),
        ["Autodesk.AutoCAD.DatabaseServices.Arc"] = ("AcDbArc", "ARC"),
        ["Autodesk.AutoCAD.DatabaseServices.Circle"] = ("AcDbCircle", "CIRCLE"),
        ["Autodesk.AutoCAD.DatabaseServices.Polyline"] = ("AcDbPolyline", "LWPOLYLINE"),
        ["Autodesk.AutoCAD.DatabaseServices.Polyline2d"] = ("AcDb2dPolyline", "POLYLINE"),
        ["Autodesk.AutoCAD.DatabaseServices.Polyline3d"] = ("AcDb3dPolyline", "POLYLINE"),
        ["Autodesk.AutoCAD.DatabaseServices.Vertex2d"] = ("AcDb2dVertex", "VERTEX"),
        ["Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d"] = ("AcDb3dPolylineVertex", "VERTEX"),
        ["Autodesk.AutoCAD.DatabaseServices.DBPoint"] = ("AcDbPoint", "POINT"),
        ["Autodesk.AutoCAD.DatabaseServices.DBText"] = ("AcDbText", "TEXT"),
        ["Autodesk.AutoCAD.DatabaseServices.MText"] = ("AcDbMText", "MTEXT"),
        ["Autodesk.AutoCAD.DatabaseServices.MLeader"] = ("AcDbMLeader", "MULTILEADER"),
        ["Autodesk.AutoCAD.DatabaseServices.BlockReference"] = ("AcDbBlockReference", "INSERT"),
        ["Autodesk.AutoCAD.DatabaseServices.DBDictionary"] = ("AcDbDictionary", "DICTIONARY"),
        ["Autodesk.AutoCAD.DatabaseServices.Xrecord"] = ("AcDbXrecord", "XRECORD"),
        ["Autodesk.AutoCAD.DatabaseServices.LayerTableRecord"] = ("AcDbLayerTableRecord", "LAYER"),
        ["Autodesk.AutoCAD.DatabaseServices.BlockTableRecord"] = ("AcDbBlockTableRecord", "BLOCK_RECORD"),
        ["Autodesk.AutoCAD.DatabaseServices.RegAppTableRecord"] = ("AcDbRegAppTableRecord", "APPID"),
    };

    private RXClass(Type type)
    {
        Type = type;
        if (Names.TryGetValue(type, out var n) || Known.TryGetValue(type.FullName ?? "", out n)) { Name = n.Name; DxfName = n.DxfName; }
        else
        {
            bool civil = type.Namespace?.StartsWith("Autodesk.Civil", StringComparison.Ordinal) == true
                         || type.Namespace?.StartsWith("Autodesk.Aec", StringComparison.Ordinal) == true;
            Name = (civil ? "AeccDb" : "AcDb") + type.Name;
            DxfName = (civil ? "AECC_" : "") + type.Name.ToUpperInvariant();
        }
    }

    /// <summary>Stand-in only: sets the class and DXF names reported for <paramref name="type"/> (call before first use).</summary>
    public static void Register(Type type, string name, string dxfName)
    {
        Names[type] = (name, dxfName);
        Classes.TryRemove(type, out _);
    }

    internal static RXClass Of(Type type) => Classes.GetOrAdd(type, t => new RXClass(t));

    /// <summary>Stand-in only: the .NET type this class describes.</summary>
    public Type Type { get; }
    public string Name { get; }
    public string DxfName { get; }

    public bool IsDerivedFrom(RXClass other) => other != null && (other.Type == Type || Type.IsSubclassOf(other.Type));

    public override string ToString() => Name;
}
