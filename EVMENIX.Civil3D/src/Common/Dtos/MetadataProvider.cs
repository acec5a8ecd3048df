using Autodesk.AutoCAD.ApplicationServices;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The drawing units recorded in the metadata of the grading JSON data: the linear unit format
    /// (LUNITS), its precision (LUPREC) and the insertion unit (INSUNITS) of the host.
    /// </summary>
    public static class MetadataProvider
    {
        public static object GetLengthType() => Application.GetSystemVariable("LUNITS");

        public static object GetPrecision() => Application.GetSystemVariable("LUPREC");

        public static object GetUnitType() => Application.GetSystemVariable("INSUNITS");
    }
}
