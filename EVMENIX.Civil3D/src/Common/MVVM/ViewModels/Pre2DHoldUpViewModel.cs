using EVMENIX.Civil3D.Common.Core.PreFileCheck;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Hold-up page for the 2D pre-check. The hosting WebView is registered with the pre-file-check hold-up host.
    /// </summary>
    public class Pre2DHoldUpViewModel : ViewModelBase, IPreFileCheckHoldUpViewModel
    {
        /// <summary>
        /// Optional; null is stored and forwarded without a check.
        /// </summary>
        public PreFileCheckGateDecision PreFileCheckDecision { get; }

        public Pre2DHoldUpViewModel(PreFileCheckGateDecision preFileCheckDecision = null)
        {
            PreFileCheckDecision = preFileCheckDecision;
        }

        public override void OnLoaded(Microsoft.Web.WebView2.Wpf.WebView2 webView)
        {
            base.OnLoaded(webView);
            // Registered only after the base load, so the WebView is set up before the hold-up
            // host gets it.
            PreFileCheckHoldUpHostRegistrar.TryRegister(webView, PreFileCheckDecision);
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
