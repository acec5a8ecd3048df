using System;

namespace EVMENIX.Civil3D.Common.Auth
{
    /// <summary>
    /// Shows the session on the ribbon's account (login) button: the signed-in e-mail address, or
    /// "Login" when there is no valid session.
    /// </summary>
    internal sealed class AddinAccountRibbonLabelPresenter : IAccountRibbonLabelPresenter
    {
        internal const string SignedOutLabel = "Login";
        internal const string SignedInFallbackLabel = "Account";
        internal const string SmallIcon = "Icons/command_smallicon.ico";
        internal const string LargeIcon = "Icons/command_largeicon.ico";

        public void UpdateAccountLabel(string? token, string? providedEmail, IAuthSessionService authSessionService)
        {
            (string label, string content) = BuildLabel(token, providedEmail, authSessionService);
            AddinRibbonServices.UpdateRibbonButtonInfo(
                LoginCommand.Parameter,
                label,
                content,
                content,
                SmallIcon,
                LargeIcon);
        }

        /// <summary>
        /// A token that is missing or expired counts as signed out. The e-mail given wins over the
        /// one read from the token.
        /// </summary>
        internal static (string Label, string Content) BuildLabel(string? token, string? providedEmail, IAuthSessionService authSessionService)
        {
            bool signedIn = !string.IsNullOrWhiteSpace(token)
                && (authSessionService == null || !authSessionService.IsTokenExpired(token));
            if (!signedIn)
            {
                return (SignedOutLabel, "Sign in to your account.");
            }

            string? email = providedEmail;
            if (string.IsNullOrWhiteSpace(email) && authSessionService != null)
            {
                try
                {
                    email = authSessionService.TryExtractEmailFromToken(token!);
                }
                catch (Exception)
                {
                    email = null;
                }
            }

            return string.IsNullOrWhiteSpace(email)
                ? (SignedInFallbackLabel, "Signed in.")
                : (email!, "Signed in as " + email + ".");
        }
    }
}
