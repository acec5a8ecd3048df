using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using EVMENIX.Civil3D.Common.Auth;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using Exception = System.Exception;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The account button: opens the sign-in page ("login") while no valid session is stored, and
    /// the account page ("account") once the user is signed in. The page reports the sign-in or
    /// sign-out back through the auth bridge (AuthSessionAvailable, AuthLogout), which relabels
    /// this button with the signed-in e-mail address.
    /// </summary>
    public class LoginCommand : BaseCommand
    {
        public const string Parameter = "LOGIN ";

        public const string Title = AddinAccountRibbonLabelPresenter.SignedOutLabel;

        public const string Content = "Sign in to your account.";

        public const string ExpandedContent = "Sign in to your LORDETEC account, or manage it once signed in";

        public const string SmallIcon = AddinAccountRibbonLabelPresenter.SmallIcon;

        public const string LargeIcon = AddinAccountRibbonLabelPresenter.LargeIcon;

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod(Parameter)]
        public void ExecuteLoginCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // The page needs nothing from the host beyond the base view model's loading.
            ModalManager.InitializeModal(new IntroViewModel(), ResolveRoute(AuthSessionService.Current));
        }

        /// <summary>
        /// The account page for a stored, unexpired session; the sign-in page otherwise, including
        /// when the stored session cannot be read.
        /// </summary>
        internal static string ResolveRoute(IAuthSessionService authSessionService)
        {
            try
            {
                AuthTokenStore.AuthState state = authSessionService?.LoadStoredState();
                if (state != null
                    && !string.IsNullOrWhiteSpace(state.Token)
                    && !authSessionService.IsTokenExpired(state.Token))
                {
                    return ModalManager.Account.Path!;
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Could not read the stored session; opening the sign-in page", ex);
            }

            return ModalManager.Login.Path!;
        }
    }
}
