/*
 * Lists two follow-up actions: hiding the palette or activating a tab.
 */
namespace EVMENIX.Civil3D.Common
{
    public enum PostRemovalKind
    {
        HidePalette = 0,
        ActivateTab = 1,
    }
}
