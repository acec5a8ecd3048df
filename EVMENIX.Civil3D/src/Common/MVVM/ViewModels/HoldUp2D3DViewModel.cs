using EVMENIX.Civil3D.Common.Core.PreFileCheck;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// 2D/3D check is already running. The hosting WebView is registered with the pre-file-check hold-up host.
    /// </summary>
    public class HoldUp2D3DViewModel : ViewModelBase, IPreFileCheckHoldUpViewModel
    {
        /// <summary>
        /// May be null when no decision is passed; it is forwarded to the registrar as is.
        /// </summary>
        public PreFileCheckGateDecision PreFileCheckDecision { get; }

        public HoldUp2D3DViewModel(PreFileCheckGateDecision preFileCheckDecision = null)
        {
            PreFileCheckDecision = preFileCheckDecision;
        }

        public override void OnLoaded(Microsoft.Web.WebView2.Wpf.WebView2 webView)
        {
            base.OnLoaded(webView);
            // Registration runs after the base OnLoaded so the base setup of the WebView is done
            // first.
            PreFileCheckHoldUpHostRegistrar.TryRegister(webView, PreFileCheckDecision);
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
