/*
 * Lists two tab operations: adding a tab or replacing one.
 */
namespace EVMENIX.Civil3D.Common
{
    public enum TabOperationKind
    {
        Add = 0,
        Replace = 1,
    }
}
