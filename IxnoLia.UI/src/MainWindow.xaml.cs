/*
 * Runs the registration wizard's main window. It clamps the Step and NumSteps dependency
 * properties and shows them in the step indicator and title bar, and it checks the login fields
 * against the billing service. The login check is asynchronous: LoginButtonClicked starts it and
 * IsDeviceRegisteredEventHandler acts on the DeviceStatus it returns. For an unregistered or
 * migrating device, that handler caches the credentials, looks up the user's accounts, filters
 * them and opens MigrateAccountPage. The overridden credential hooks keep the login area in step
 * with the application context, and a failed forced login shuts the app down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxnoLia.UI.Controls.CredentialControls.View;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Pages;
using IxnoLia.UI.Presentation;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using IxnoLia.UI.Controls.CredentialControls.ViewModel;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.AsyncHelpers;
using Controls = IxnoLia.UI.Controls;
using Resource=IxnoLia.UI.Resources.Resources;

namespace IxnoLia.UI
{
    public partial class MainWindow
    {
        # region DependencyProperties

        /// <summary>
        /// Values written through SetValue directly, such as by a binding, skip the clamping and UI
        /// refresh in the Step setter; the default of 0 stays until the setter first runs.
        /// </summary>
        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register("Step", typeof(int), typeof(MainWindow),
                new PropertyMetadata(0));

        /// <summary>
        /// Defaults to 3, so Step can reach 4 before anything else sets NumSteps.
        /// </summary>
        public static readonly DependencyProperty NumStepsProperty =
            DependencyProperty.Register("NumSteps", typeof(int), typeof(MainWindow),
                new PropertyMetadata(3));

        # endregion

        /// <summary>
        /// Set to true by SetLoggedInUser after the billing service accepts the device;
        /// UpdateTitleBar reads it to choose between the login combo box and the user name.
        /// </summary>
        private bool _userLoggedIn;
        public bool UserLoggedIn { get { return _userLoggedIn; } }

        public void UpdateStepIndicator()
        {
            StepIndicatorText.Text = GetStepIndicatorText();
        }

        public string GetStepIndicatorText()
        {
            // Fills the resource format with {0} as Step and {1} as NumSteps; with NumSteps 3 and
            // Step 4, the one step past the end that the Step setter allows, it returns an empty
            // string.
            return (Step <= NumSteps) ? String.Format(StepXofY, Step, NumSteps) : "";
        }

        private void UpdateTitleBar()
        {
            if (_userLoggedIn)
            {
                titleLabel.Visibility = Visibility.Visible;
            }
            // The first step, or the unclamped default 0, shows the login area instead of the
            // title and step indicator.
            if (Step <= 1)
            {
                if (!_userLoggedIn)
                {
                    SwitchToLoginUIPullDownMode();
                }
                else
                {
                    ShowUserName();
                }

                // Runs after either branch, so at step 1 the combo box is visible even after
                // ShowUserName collapsed it; only loggedInUserName keeps the visibility
                // ShowUserName gave it.
                loginComboBox.Visibility = Visibility.Visible;
                titleLabel.Visibility = Visibility.Collapsed;
                StepIndicatorText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Later steps show the title and indicator, and ShowUserName hides the login combo
                // box.
                titleLabel.Visibility = Visibility.Visible;
                StepIndicatorText.Visibility = Visibility.Visible;
                ShowUserName();
            }
        }

        /// <summary>
        /// Fetched once when the type loads and shared by every login check in this class.
        /// </summary>
        private static readonly IBillingServiceApi BillingService = ZuoraBillingService.GetInstance();

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(MainWindow));

        /// <summary>
        /// The setter clamps to 1 through NumSteps+1: with NumSteps 3, 0 becomes 1 and 7 becomes 4.
        /// </summary>
        public int Step
        {
            get { return (int)GetValue(StepProperty); }
            set {
                int newValue = value;
                if (newValue < 1)
                    newValue = 1;
                if (newValue > NumSteps+1)
                    newValue = NumSteps+1;
                SetValue(StepProperty, newValue);
                // The indicator and title bar are refreshed after SetValue, so they read the
                // clamped value.
                UpdateStepIndicator();
                UpdateTitleBar();
            }

        }

        /// <summary>
        /// The setter does not re-clamp Step: a Step of 4 stays 4 if NumSteps drops to 2, and the
        /// indicator then reads empty.
        /// </summary>
        public int NumSteps
        {
            get { return (int)GetValue(NumStepsProperty); }
            set
            {
                SetValue(NumStepsProperty, value);
                UpdateStepIndicator();
                UpdateTitleBar();
            }
        }

        private static readonly String StepXofY = Resource.Registration_StepIndicator;

        public MainWindow()
        {
            InitializeComponent();
            // In the designer the constructor returns before the caching handlers and
            // ContentRendered are hooked up, so the designer never touches the application
            // context.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            InitializeCachingEventHandlers();

            // IndicateInitialLoginCompleted runs when the content is first rendered.
            ContentRendered += MainWindowContentRendered;
        }

        private void PrivacyText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowPrivacyStatement();
        }

        private void ShowPrivacyStatement()
        {
            BrowserUtils.LaunchUrl(Resource.Privacy_URL);
        }

        public void DragWindow(object sender, MouseButtonEventArgs args)
        {
            // WPF's DragMove throws unless the left button is down, hence this check.
            if (args.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void MainWindowContentRendered(object sender, EventArgs e)
        {
            AppContext.IndicateInitialLoginCompleted();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled while the registration context reports busy; otherwise the SOAP
            // agent service instance is destroyed before the window goes.
            if (RegistrationApplicationContext.Instance.IsBusy == true)
            {
                e.Cancel = true;
                return;
            }

            SoapAgentServiceApi.DestroyInstance();
        }

        private void LoginComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting to index 0 keeps the combo box showing its first item; the reset raises
            // SelectionChanged at most once more, and then the index is already 0.
            loginComboBox.SelectedIndex = 0;
        }

        private void LoginComboBoxPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.Source == loginComboBox)
            {
                // Only clicks on the combo box itself are swallowed; when its drop-down is closed,
                // the mouse capture is released.
                e.Handled = true;
                if (loginComboBox.IsDropDownOpen == false)
                {
                    Mouse.Capture(null);
                }
            }
        }

        private void IndicateWorking()
        {
            loginSpinner.Visibility = Visibility.Visible;
            loginSpinner.StartAnimation();
            loginButton.IsEnabled = false;
        }

        /// <summary>
        /// The spinner is hidden, and the button is re-enabled only when both fields hold text, the
        /// same rule UserLoginKeyUp uses.
        /// </summary>
        private void IndicateReady()
        {
            loginSpinner.Visibility = Visibility.Hidden;
            //disable continue button if password text box is empty
            loginButton.IsEnabled = (userPasswordPasswordBox.Password != String.Empty) && (userIDTextBox.Text != String.Empty);
        }

        private void LoginButtonClicked(object sender, RoutedEventArgs routedEventArgs)
        {
            // The button stays disabled until IsDeviceRegisteredEventHandler or the catch below
            // calls IndicateReady.
            IndicateWorking();
            LoginInErrorMessageLabel.Text = String.Empty;
            try
            {
                //verify that provided credentials belong to a valid registered device
                BillingService.IsDeviceRegisteredAsync(
                    userIDTextBox.Text, userPasswordPasswordBox.Password, HardwareIdentifier.ReadLocal().Id, Dispatcher,
                    IsDeviceRegisteredEventHandler
                    );
            }
            catch (Exception ex)
            {
                // Only a failure to start the call lands here, such as a throw from
                // HardwareIdentifier.ReadLocal; it gets the same message as rejected credentials.
                Log.Error("Could not start asynchronious validation of credentials", ex);
                LoginInErrorMessageLabel.Text = Resource.InvalidCredentialsMessage;
                IndicateReady();
            }
        }

        //handler to handle "IsDeviceRegisteredAsync(...)" async response
        private void IsDeviceRegisteredEventHandler(object sender, AsyncEventArgsGeneric<DeviceStatus> e)
        {
            // The finally block calls IndicateReady on every path, including the early return and
            // the exception thrown for an unknown status.
            try
            {
                // Errors and cancellation are checked before ResultData is read.
                if (e.Error != null || e.Canceled == true)
                {
                    HandleCredentialIssues(e);
                    return;
                }

                Log.DebugFormat("Login - Device is {0}", e.ResultData);
                //handle billing service response
                switch (e.ResultData)
                {
                    case DeviceStatus.Invalid:
                        //user entered wrong credentials or has an invalid device id clear entered password and display error message
                        userPasswordPasswordBox.Password = String.Empty;
                        HandleCredentialIssues(e);
                        break;

                    case DeviceStatus.Registered:
                        // Device was already registered
                        userPasswordPasswordBox.Password = String.Empty;
                        MessageUtil.ShowError(this, Resource.Error, Resource.Error_AlreadyRegisteredError);
                        break;

                    case DeviceStatus.Unregistered:
                    case DeviceStatus.UserAccountMigration:
                        {
                            List<UserAccount> userAccounts = null;
                            // The credentials are cached and _userLoggedIn set before the account
                            // lookup; if the lookup fails, LogOut removes them from the context
                            // again.
                            Credentials credentials = SetLoggedInUser(e);

                            List<UserAccount> unfilteredUserAccounts = null;

                            // This runs synchronously inside the async response handler, on
                            // whatever thread that handler runs.
                            if (!FindExistingAccounts(credentials, out unfilteredUserAccounts))
                            {
                                Log.Debug("Login - FindExistingAccounts returned false, logging out");
                                LogOut();
                                break;
                            }

                            if (unfilteredUserAccounts != null && unfilteredUserAccounts.Count > 0)
                            {
                                // For migration, only accounts whose DeviceSerialNumber equals
                                // this host's hardware ID are kept; three accounts with one match
                                // give a list of one.
                                if (e.ResultData == DeviceStatus.UserAccountMigration)  //User has multiple accounts so find the one with a device id and show which to migrate
                                {
                                    Log.DebugFormat("Login - Filtering unfilteredUserAccounts.Count={0} list by deviceid={1}",
                                                        unfilteredUserAccounts.Count, credentials.DeviceId);
                                    userAccounts = unfilteredUserAccounts.Where(uA => uA.DeviceSerialNumber == credentials.DeviceId).ToList();
                                    Log.DebugFormat("Login - Filtering userAccounts.Count={0}", userAccounts.Count);
                                }
                                else if (e.ResultData == DeviceStatus.Unregistered) // User trying to register with existing account
                                {
                                    Log.DebugFormat("Login - Filtering unfilteredUserAccounts.Count={0} list by empty device serial number", unfilteredUserAccounts.Count);
                                    // Keeps only accounts whose DeviceSerialNumber is not null,
                                    // empty or whitespace.
                                    userAccounts = unfilteredUserAccounts.Where(uA => !String.IsNullOrWhiteSpace(uA.DeviceSerialNumber)).ToList();
                                    Log.DebugFormat("Login - Filtering userAccounts.Count={0}", userAccounts.Count);
                                }
                            }
                            else
                            {
                                // A null or empty result from the service sends null to the
                                // migration page.
                                userAccounts = null;
                            }

                            Log.DebugFormat("Login - userAccounts.Count={0}", (userAccounts == null ? "NULL" : userAccounts.Count.ToString()));
                            // The migration page receives null, an empty list or the filtered
                            // list.
                            NavigateToMigrationPage(userAccounts);
                            break;
                        }

                    case DeviceStatus.LockedAccount:
                        userPasswordPasswordBox.Password = String.Empty;
                        MessageUtil.ShowError(this, Resource.Error, Resource.Error_AccountLocked);
                        break;

                    case DeviceStatus.ConnectionFailure:
                        userPasswordPasswordBox.Password = String.Empty;
                        MessageUtil.ShowError(this, Resource.Error, Resource.CouldNotConnectToServers);
                        break;

                    default:
                        userPasswordPasswordBox.Password = String.Empty;
                        // The exception escapes the handler after the finally block re-enables the
                        // login button.
                        throw new ArgumentOutOfRangeException("DeviceStatus", "Unexpected value " + e.ResultData);
                }
            }
            finally
            {
                IndicateReady();
            }
        }

        /// <summary>
        /// Returns true with whatever the service returned, or false with null after logging and
        /// showing an error. The log names only the ID, never the password. A null credentials
        /// object fails inside the try, and the else branch logs it.
        /// </summary>
        private bool FindExistingAccounts(Credentials credentials, out List<UserAccount> unfilteredUserAccounts)
        {
            try
            {
                unfilteredUserAccounts = BillingService.FindExistingAccounts(credentials.ID, credentials.Password);
            }
            catch (Exception exc)
            {
                if (credentials != null)
                {
                    Log.Error(String.Format("FindExistingAccounts(ID[{0}]",
                                    credentials.ID), exc);
                }
                else
                {
                    Log.Error("FindExistingAccounts, credentials object is null.", exc);
                }

                MessageUtil.ShowError(this, Resource.Error,
                        Resource.Error_RegistrationPage_InternalErrorWithFindExistingAccounts);
                unfilteredUserAccounts = null;
                return false;
            }
            return true;
        }

        private void NavigateToMigrationPage(IList<UserAccount> userAccounts)
        {
            //display AccountMigratePage by navigating to it
            ContentFrame.Navigate(new MigrateAccountPage(userAccounts));
        }

        /// <summary>
        /// An error shows the invalid-credentials text, a cancellation clears the message, and any
        /// other case, reached from DeviceStatus.Invalid, also shows the invalid-credentials text.
        /// </summary>
        private void HandleCredentialIssues(AsyncEventArgsGeneric<DeviceStatus> e)
        {
            if (e.Error != null)
            {
                MainWindow.Log.Warn("Failed to validate credentials in response", e.Error);
                LoginInErrorMessageLabel.Text = Resource.InvalidCredentialsMessage;
                return;
            }
            if (e.Canceled)
            {
                MainWindow.Log.Info("User cancled request to validate credentials");
                LoginInErrorMessageLabel.Text = String.Empty;
                return;
            }

            //generally is the case where user entered incorrect password
            LoginInErrorMessageLabel.Text = IxnoLia.UI.Resources.Resources.InvalidCredentialsMessage;
        }

        private Credentials SetLoggedInUser(AsyncEventArgsGeneric<DeviceStatus> e)
        {
            LoginInErrorMessageLabel.Text = String.Empty;
            // Built from the current field contents and this host's hardware ID; the status is the
            // one just returned by the billing service.
            Credentials credentials = new Credentials()
            {
                Password = userPasswordPasswordBox.Password,
                ID = userIDTextBox.Text,
                DeviceId = HardwareIdentifier.ReadLocal().Id,   // The HardwareID of this host
                UserDeviceAssociationStatus = e.ResultData
            };
            AppContext.CacheCredentials(
                    credentials,
                    true
                );
            loginComboBox.IsDropDownOpen = false;
            _userLoggedIn = true;
            return credentials;
        }

        private void ShowUserName()
        {
            loginComboBox.Visibility = Visibility.Collapsed;
            // The user name is shown only on the migration pages; the login combo box is collapsed
            // in every case.
            if (ContentFrame.Content is MigrateAccountPage || ContentFrame.Content is MigrationProgressPage)
            {
                loggedInUserName.Visibility = Visibility.Visible;
            }
            else
            {
                loggedInUserName.Visibility = Visibility.Collapsed;
            }
        }

        public void LogOut()
        {
            AppContext.RemoveCredentials();
        }

        private void ForgotPasswordClick(object sender, RoutedEventArgs e)
        {
            // The dialog is owned by this window's Owner, not by this window.
            ForgotPasswordWindow forgotPasswordWindow = new ForgotPasswordWindow(Owner, null);
            bool? result = forgotPasswordWindow.ShowDialog();
            // Opens the new-password dialog only on an explicit true; a null or false result does
            // nothing.
            if (result != null && (bool)result)
            {
                ShowNewPasswordWindow();
            }
        }

        private void ShowNewPasswordWindow()
        {
            EnterNewPasswordWindow window = new EnterNewPasswordWindow();
            window.ShowDialog();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            SwitchToLoginUIPullDownMode();
        }

        private void SwitchToLoginUIPullDownMode()
        {
            loginComboBox.Visibility = Visibility.Visible;
            loggedInUserName.Visibility = Visibility.Collapsed;
        }

        private void ClearCredentialsFromUIElements()
        {
            loggedInUserName.Text = String.Empty;
            userPasswordPasswordBox.Password = String.Empty;
            userIDTextBox.Text = String.Empty;
            // The button is disabled because both login fields are now empty.
            loginButton.IsEnabled = false;
        }

        private void ShutdownApp()
        {
            try
            {
                // Close throws InvalidOperationException if the window is already closing;
                // Environment.Exit(-1) is then skipped and only a warning is logged.
                Close();
                Environment.Exit(-1);
            }
            catch (InvalidOperationException)
            {
                Log.Warn("InvalidOperation trying to close this window because it is already closing.");
            }
        }

        protected override void RetrieveCredentialsHandler(CredentialEventArgs e)
        {
            //if this is called the user wasn't logged in so show log in window
            Credentials credentials = new Credentials();
            // The dialog is modal, so ShowDialog blocks until the user finishes; its ID and
            // password start from a newly constructed Credentials object.
            CredentialsLoginWindow loginWindow = new CredentialsLoginWindow(
                                            AuthenticationMode.UnAuthenticated, this,
                                            Resource.GeneralLoginRequestTitle, Resource.ButtonContinue_Content,
                                            false, true, false, null
                                        );
            loginWindow.ViewModel.ID = credentials.ID;
            loginWindow.ViewModel.Password = credentials.Password;
            loginWindow.ShowDialog();
            // Only an authenticated result is handed back. Otherwise the request is marked
            // canceled and the app shuts down with exit code -1.
            if (loginWindow.ViewModel.IsUserAuthentic == true)
            {
                e.Credentials = loginWindow.ViewModel.ToCredentials();
            }
            else
            {
                // User did not actually login, leave registration app.
                e.Credentials = null;
                e.Canceled = true;
                Log.Info("User did not enter valid credentials and was required to, app shutting down");
                ShutdownApp();
            }
        }

        protected override void UserLoggedInEventHandler(Credentials credentials)
        {
            // The account ID doubles as the displayed user name; ShowUserName then decides whether
            // it is visible for the current page.
            loggedInUserName.Text = credentials.ID;
            ShowUserName();
        }

        protected override void RemoveCredentialsHandler(CredentialsRemovedEventArgs e)
        {
            // Empties the login fields and user name, then shows the login combo box again.
            ClearCredentialsFromUIElements();
            SwitchToLoginUIPullDownMode();
        }

        /// <summary>
        /// The same singleton that WindowClosing checks for IsBusy.
        /// </summary>
        protected override ApplicationContext AppContext { get { return RegistrationApplicationContext.Instance; } }

        public override string HelpContextID { get {
            // Looks up the help context attached to the type of the page in ContentFrame, so it
            // expects a page to be loaded; a blank result falls back to the base value.
            string helpContext = Presentation.UIAttributes.AttributeHelpers.GetHelpContext(ContentFrame.Content.GetType());
            if (String.IsNullOrWhiteSpace(helpContext))
            {
                return base.HelpContextID;
            }
            else
            {
                return helpContext;
            }
        } }

        private void userPasswordPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the password box submits through loginButton.
            KeyDownHelper.SubmitOnEnter(sender, e, loginButton);
        }

        private void UserLoginKeyUp(object sender, KeyEventArgs e)
        {
            //disable continue button if password or userID text boxes are empty
            loginButton.IsEnabled = userPasswordPasswordBox.Password != String.Empty && userIDTextBox.Text != string.Empty;
        }
    }
}
