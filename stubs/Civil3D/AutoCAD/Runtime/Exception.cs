// Stand-in for the Civil 3D / AutoCAD .NET API: the host's exception type with its ErrorStatus.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>An error raised by the host API; <see cref="ErrorStatus"/> tells which.</summary>
public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) => ErrorStatus = errorStatus;
    public Exception(ErrorStatus errorStatus, string message) : base(message) => ErrorStatus = errorStatus;

    public ErrorStatus ErrorStatus { get; }
}
