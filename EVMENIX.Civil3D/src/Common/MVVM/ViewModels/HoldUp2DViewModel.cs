using EVMENIX.Civil3D.Common.Core.PreFileCheck;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// 2D check is already running. The hosting WebView is registered with the pre-file-check hold-up host.
    /// </summary>
    public class HoldUp2DViewModel : ViewModelBase, IPreFileCheckHoldUpViewModel
    {
        /// <summary>
        /// May be null; the registrar receives whatever the caller supplied.
        /// </summary>
        public PreFileCheckGateDecision PreFileCheckDecision { get; }

        public HoldUp2DViewModel(PreFileCheckGateDecision preFileCheckDecision = null)
        {
            PreFileCheckDecision = preFileCheckDecision;
        }

        public override void OnLoaded(Microsoft.Web.WebView2.Wpf.WebView2 webView)
        {
            base.OnLoaded(webView);
            // The base OnLoaded must run first so the WebView is prepared before registration.
            PreFileCheckHoldUpHostRegistrar.TryRegister(webView, PreFileCheckDecision);
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
