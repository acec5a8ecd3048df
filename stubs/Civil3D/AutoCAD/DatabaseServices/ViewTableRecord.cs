// Stand-in for the Civil 3D / AutoCAD .NET API: a view (centre, size and direction of what is shown).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public class ViewTableRecord : SymbolTableRecord
{
    private Point2d _centerPoint;
    private double _height = 1, _width = 1;
    private Point3d _target;
    private Vector3d _viewDirection = Vector3d.ZAxis;

    public Point2d CenterPoint { get => _centerPoint; set { AssertWriteEnabled(); _centerPoint = value; } }
    public double Height { get => _height; set { AssertWriteEnabled(); _height = value; } }
    public double Width { get => _width; set { AssertWriteEnabled(); _width = value; } }
    public Point3d Target { get => _target; set { AssertWriteEnabled(); _target = value; } }
    public Vector3d ViewDirection { get => _viewDirection; set { AssertWriteEnabled(); _viewDirection = value; } }
}
