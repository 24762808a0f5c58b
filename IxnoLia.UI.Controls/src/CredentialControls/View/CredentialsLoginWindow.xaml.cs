/*
 * Runs a modal sign-in. The constructor builds a CredentialsLoginViewModel for the mode, fills the
 * labels and decides whether the user may cancel, and WindowLoaded places the window and copies
 * any known password into the box. PositiveClick copies the password into the view model, checks
 * it in the background, and then either closes with a true result or clears the password. The
 * forgot-password link chains ForgotPasswordWindow and then EnterNewPasswordWindow.
 */
using System.Windows;
using System.Windows.Input;
using IxnoLia.UI.Controls.CredentialControls.ViewModel;
using IxnoLia.UI.Source.Utils;
using Resource = IxnoLia.UI.Resources.Resources;

namespace IxnoLia.UI.Controls.CredentialControls.View
{
    /// <summary>
    /// Asks the user to log in. ShowDialog returns when the service accepted the sign-in
    /// (ViewModel.IsUserAuthentic) or the user cancelled.
    /// </summary>
    public partial class CredentialsLoginWindow
    {
        private readonly Rect? _windowSizeAndLocation;

        /// <param name="windowSizeAndLocation">When given, the window is centred on this area (its owner's).</param>
        public CredentialsLoginWindow(AuthenticationMode authenticationMode, Window ownerWindow, string windowHeading,
            string positiveActionButtonContent, bool showCancelCommand = false, bool showKeepLoggedIn = true,
            bool keepLoggedIn = false, Rect? windowSizeAndLocation = null)
        {
            InitializeComponent();
            ViewModel = new CredentialsLoginViewModel(authenticationMode) { KeepLoggedIn = keepLoggedIn };
            DataContext = ViewModel;
            _windowSizeAndLocation = windowSizeAndLocation;
            // Only a loaded window is taken as owner; otherwise the dialog is centred on the
            // screen.
            if (ownerWindow != null && ownerWindow.IsLoaded)
            {
                Owner = ownerWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Title = windowHeading;
            headingTextBlock.Text = windowHeading;
            idLabel.Text = Resource.Login_EmailLabel;
            passwordLabel.Text = Resource.Login_PasswordLabel;
            keepLoggedInCheckBox.Content = Resource.Login_KeepLoggedIn;
            keepLoggedInCheckBox.Visibility = showKeepLoggedIn ? Visibility.Visible : Visibility.Collapsed;
            forgotPasswordLinkButton.Content = Resource.Login_ForgotPassword;
            positiveButton.Content = positiveActionButtonContent;
            cancelButton.Content = Resource.Button_Cancel;
            cancelButton.Visibility = showCancelCommand ? Visibility.Visible : Visibility.Collapsed;
            // Without a cancel command, the title bar's close button is hidden as well, so the
            // user is offered no way out besides signing in.
            HideClose = !showCancelCommand;
        }

        public CredentialsLoginViewModel ViewModel { get; private set; }

        /// <summary>Hides the window while its program sits in the tray.</summary>
        public void HideWindowInTray()
        {
            Hide();
        }

        public void UnHideWindowFromTray()
        {
            Show();
            Activate();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            if (_windowSizeAndLocation.HasValue)
            {
                Rect area = _windowSizeAndLocation.Value;
                // Centres on the given area once the actual size is known; for example, an area at
                // Left 100 and Width 800 with a window 400 wide gives Left 100 + (800 − 400) / 2 =
                // 300.
                Left = area.Left + (area.Width - ActualWidth) / 2;
                Top = area.Top + (area.Height - ActualHeight) / 2;
            }
            passwordBox.Password = ViewModel.Password ?? string.Empty;
            // Focus goes to the first field still to fill: the ID box when no ID is known, the
            // password box otherwise.
            if (string.IsNullOrEmpty(ViewModel.ID))
            {
                idTextBox.Focus();
            }
            else
            {
                passwordBox.Focus();
            }
        }

        private void PositiveClick(object sender, RoutedEventArgs e)
        {
            ViewModel.Password = passwordBox.Password;
            // Disabling the button keeps a second click from starting another check while one
            // runs.
            positiveButton.IsEnabled = false;
            spinner.Visibility = Visibility.Visible;
            spinner.StartAnimation();
            ViewModel.Authenticate(Dispatcher, () =>
            {
                spinner.StopAnimation();
                spinner.Visibility = Visibility.Collapsed;
                positiveButton.IsEnabled = true;
                // Setting DialogResult closes the dialog; IsVisible keeps that from being done to
                // a window hidden in the tray while the check ran.
                if (ViewModel.IsUserAuthentic && IsVisible)
                {
                    DialogResult = true;
                }
                else
                {
                    // A refused sign-in clears the password so it is typed again;
                    // ViewModel.ErrorMessage carries the reason.
                    passwordBox.Clear();
                }
            });
        }

        private void ForgotPasswordClick(object sender, RoutedEventArgs e)
        {
            var forgotPasswordWindow = new ForgotPasswordWindow(this, ViewModel.ID);
            // Only a sent code (true) leads on to entering the new password.
            if (forgotPasswordWindow.ShowDialog() == true)
            {
                new EnterNewPasswordWindow { Owner = this }.ShowDialog();
            }
        }

        private void PasswordKeyDown(object sender, KeyEventArgs e)
        {
            KeyDownHelper.SubmitOnEnter(sender, e, positiveButton);
        }

        private void NextOnEnter(object sender, KeyEventArgs e)
        {
            KeyDownHelper.NextOnEnter(sender, e);
        }
    }
}
