// Stand-in for the Civil 3D .NET API: the exception Civil operations raise.
namespace Autodesk.Civil;

/// <summary>An error raised by a Civil operation (not an AutoCAD <c>Runtime.Exception</c>).</summary>
public class CivilException : Exception
{
}
