// Stand-in for the Civil 3D / AutoCAD .NET API: a data record (a result buffer) stored in a dictionary.
namespace Autodesk.AutoCAD.DatabaseServices;

public class Xrecord : DBObject
{
    private TypedValue[] _data = Array.Empty<TypedValue>();

    /// <summary>A copy of the stored values; setting stores a copy.</summary>
    public ResultBuffer? Data
    {
        get => _data.Length == 0 ? null : new ResultBuffer(_data);
        set { AssertWriteEnabled(); _data = value?.AsArray() ?? Array.Empty<TypedValue>(); }
    }
}
