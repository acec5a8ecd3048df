/*
 * Small result enums: action validity, and which curve end to extend.
 */
namespace EVMENIX.Civil3D.Common.Types
{
    public enum ActionResultType { Invalid, Valid, None }

    public enum CurveExtensionType { None, ExtendStart, ExtendEnd }
}
