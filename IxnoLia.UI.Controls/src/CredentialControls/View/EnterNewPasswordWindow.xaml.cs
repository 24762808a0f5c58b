/*
 * Collects the email, the emailed code and a new password typed twice, checks them locally, and
 * then asks the billing service to reset the password. The email is prefilled from
 * ForgotPasswordWindow.RequestedEmail, so it follows a successful request there. DialogResult
 * becomes true only after the service accepts the reset.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Connected.Shared.Security;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Source.Service;
using Resource = IxnoLia.UI.Resources.Resources;

namespace IxnoLia.UI.Controls.CredentialControls.View
{
    /// <summary>
    /// Sets a new password with the code the billing service emailed (ForgotPasswordWindow).
    /// </summary>
    public partial class EnterNewPasswordWindow
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(EnterNewPasswordWindow));

        public EnterNewPasswordWindow()
        {
            InitializeComponent();
            Title = Resource.EnterNewPassword_Title;
            headingTextBlock.Text = Resource.EnterNewPassword_Title;
            instructionTextBlock.Text = Resource.EnterNewPassword_Instruction;
            emailLabel.Text = Resource.Login_EmailLabel;
            emailTextBox.Text = ForgotPasswordWindow.RequestedEmail;
            codeLabel.Text = Resource.EnterNewPassword_CodeLabel;
            passwordLabel.Text = Resource.EnterNewPassword_PasswordLabel;
            confirmLabel.Text = Resource.EnterNewPassword_ConfirmLabel;
            saveButton.Content = Resource.EnterNewPassword_SaveButton;
            cancelButton.Content = Resource.Button_Cancel;
            codeTextBox.Focus();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            string password = passwordBox.Password;
            // Checks run in order and stop at the first failure, showing its message: missing
            // fields, then length, then content rules, then the confirmation match; email and code
            // are trimmed, the password is not.
            if (emailTextBox.Text.Trim().Length == 0 || codeTextBox.Text.Trim().Length == 0 || password.Length == 0)
            {
                errorTextBlock.Text = Resource.MissingRequiredFieldValidationError;
                return;
            }
            if (!PasswordUtil.IsPasswordLengthOk(password.Length))
            {
                errorTextBlock.Text = Resource.PasswordTooShortValidationError;
                return;
            }
            if (!PasswordUtil.IsValidPassword(password))
            {
                errorTextBlock.Text = Resource.PasswordInvalidValidationError;
                return;
            }
            if (password != confirmPasswordBox.Password)
            {
                errorTextBlock.Text = Resource.PasswordMismatchValidationError;
                return;
            }
            bool reset;
            // The wait cursor covers the blocking service call; finally resets it on every path,
            // including the error return.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                reset = ZuoraBillingService.GetInstance().ResetPassword(emailTextBox.Text.Trim(), codeTextBox.Text.Trim(), password);
            }
            catch (Exception ex)
            {
                // A thrown call is treated as a connection problem: it is logged and reported in a
                // message box, and the window stays open.
                Log.Error("Could not set the new password", ex);
                MessageUtil.ShowError(this, Resource.Error, Resource.CouldNotConnectToServers);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // A false answer is shown as a wrong code, and the window stays open for another try.
            if (!reset)
            {
                errorTextBlock.Text = Resource.EnterNewPassword_WrongCode;
                return;
            }
            MessageBox.Show(this, Resource.EnterNewPassword_Done, Title);
            // After the user acknowledges the message, setting DialogResult closes the window with
            // a true result.
            DialogResult = true;
        }
    }
}
