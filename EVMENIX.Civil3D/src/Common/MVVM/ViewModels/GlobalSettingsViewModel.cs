namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// The data context of <c>GlobalSettingsView</c>. The view's buttons only acknowledge the
    /// click, so it binds to nothing of its own yet.
    /// </summary>
    public sealed class GlobalSettingsViewModel : ViewModelBase
    {
    }
}
