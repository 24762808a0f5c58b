using System.Windows;
using IxnoLia.UI.Controls.CredentialControls.ViewModel;

namespace IxnoLia.UI.Controls.CredentialControls.View
{
    /// <summary>
    /// A login window that asks the user again before a local action (the payment tab): the same
    /// sign-in as CredentialsLoginWindow, with no keep-me-logged-in choice.
    /// </summary>
    public class GenericLogInWindow : CredentialsLoginWindow
    {
        public GenericLogInWindow(AuthenticationMode authenticationMode, Window ownerWindow, string windowHeading,
            string positiveActionButtonContent, bool showCancelCommand)
            : base(authenticationMode, ownerWindow, windowHeading, positiveActionButtonContent, showCancelCommand, showKeepLoggedIn: false)
        {
        }
    }
}
