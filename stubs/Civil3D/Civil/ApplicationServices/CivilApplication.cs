// Stand-in for the Civil 3D .NET API: the Civil side of the host, giving the active drawing's Civil document.
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices;

public static class CivilApplication
{
    private static readonly ConditionalWeakTable<Database, CivilDocument> Documents = new();

    /// <summary>The Civil document of the working (active) drawing; null when no drawing is open.</summary>
    public static CivilDocument ActiveDocument =>
        HostApplicationServices.WorkingDatabase is { } db ? Documents.GetValue(db, d => new CivilDocument(d)) : null!;
}
