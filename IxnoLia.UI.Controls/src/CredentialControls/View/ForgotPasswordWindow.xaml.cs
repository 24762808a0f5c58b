/*
 * Takes an email address and asks the billing service to send a reset code to it. On success it
 * keeps the address in the static RequestedEmail and closes with a true result. The field is
 * prefilled from the given email or, when none is given, the last address a code was sent to,
 * which EnterNewPasswordWindow also reads.
 */
using System;
using System.Windows;
using System.Windows.Input;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Source.Service;
using Resource = IxnoLia.UI.Resources.Resources;

namespace IxnoLia.UI.Controls.CredentialControls.View
{
    /// <summary>
    /// Asks the billing service to email the user a code for a new password. ShowDialog returns
    /// true once it was sent; EnterNewPasswordWindow then takes the code and the new password.
    /// </summary>
    public partial class ForgotPasswordWindow
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ForgotPasswordWindow));

        public ForgotPasswordWindow(Window owner, string email = null)
        {
            InitializeComponent();
            // An owner that is not loaded is ignored, and the window then has no owner.
            if (owner != null && owner.IsLoaded)
            {
                Owner = owner;
            }
            Title = Resource.ForgotPassword_Title;
            headingTextBlock.Text = Resource.ForgotPassword_Title;
            instructionTextBlock.Text = Resource.ForgotPassword_Instruction;
            emailTextBox.Text = email ?? RequestedEmail;
            sendButton.Content = Resource.ForgotPassword_SendButton;
            cancelButton.Content = Resource.Button_Cancel;
            emailTextBox.Focus();
        }

        /// <summary>The email the last code was sent to.</summary>
        internal static string RequestedEmail { get; private set; }

        private void SendClick(object sender, RoutedEventArgs e)
        {
            string email = emailTextBox.Text.Trim();
            // The email is trimmed first, so an entry of only spaces counts as missing.
            if (email.Length == 0)
            {
                errorTextBlock.Text = Resource.MissingRequiredFieldValidationError;
                return;
            }
            bool sent;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                sent = ZuoraBillingService.GetInstance().RequestPasswordReset(email);
            }
            catch (Exception ex)
            {
                Log.Error("Could not ask for a password reset", ex);
                MessageUtil.ShowError(this, Resource.Error, Resource.CouldNotConnectToServers);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // False is taken to mean an address the service does not know.
            if (!sent)
            {
                errorTextBlock.Text = Resource.ForgotPassword_UnknownEmail;
                return;
            }
            // Set only after a successful send, so RequestedEmail always names an address a code
            // went to.
            RequestedEmail = email;
            DialogResult = true;
        }
    }
}
