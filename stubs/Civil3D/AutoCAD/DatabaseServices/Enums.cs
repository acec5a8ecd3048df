// Stand-in for the Civil 3D / AutoCAD .NET API: small database enums (open mode, intersect, versions, cloning...).
namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead = 0, ForWrite = 1 }

/// <summary>Which operands IntersectWith may extend.</summary>
public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

public enum DwgVersion { Current = 33 }

public enum DuplicateRecordCloning { Ignore = 1 }

public enum Poly3dType { SimplePoly = 0 }

public enum Poly2dType { SimplePoly = 0 }

public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

public enum AttachmentPoint
{
    TopLeft = 1, TopCenter = 2, TopRight = 3,
    MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
    BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
}

public enum LineWeight
{
    ByLineWeightDefault = -3, ByLayer = -1,
    LineWeight090 = 90, LineWeight100 = 100,
}

/// <summary>DXF group codes used in result buffers and selection filters.</summary>
public enum DxfCode
{
    Operator = -4,
    Start = 0,
    Text = 1,
    LayerName = 8,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
    ExtendedDataInteger32 = 1071,
}
