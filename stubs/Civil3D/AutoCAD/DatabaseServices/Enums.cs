// Stand-in for the Civil 3D / AutoCAD .NET API: small database enums (open mode, intersect, versions, cloning...).
namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

/// <summary>Which operands IntersectWith may extend.</summary>
public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

public enum DwgVersion { Current = 33, Newest = 33, AC1027 = 31, AC1032 = 33 }

public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4, Merge = 5 }

public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }

public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

public enum AttachmentPoint
{
    TopLeft = 1, TopCenter = 2, TopRight = 3,
    MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
    BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
}

public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }

public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

public enum LineWeight
{
    ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
    LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
    LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
    LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
    LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
    LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
}

/// <summary>DXF group codes used in result buffers and selection filters.</summary>
public enum DxfCode
{
    Invalid = -9999,
    Operator = -4,
    Start = 0,
    Text = 1,
    XRefPath = 1,
    ShapeName = 2,
    BlockName = 2,
    Handle = 5,
    LinetypeName = 6,
    LayerName = 8,
    Real = 40,
    Int16 = 70,
    Int32 = 90,
    Color = 62,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
    ExtendedDataControlString = 1002,
    ExtendedDataLayerName = 1003,
    ExtendedDataHandle = 1005,
    ExtendedDataXCoordinate = 1010,
    ExtendedDataReal = 1040,
    ExtendedDataInteger16 = 1070,
    ExtendedDataInteger32 = 1071,
}
