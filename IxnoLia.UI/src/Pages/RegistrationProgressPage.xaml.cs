/*
 * Runs account registration on a BackgroundWorker while the page shows a spinner and step
 * messages, then sets up the confirmation or failure screen. The worker, real or mock depending on
 * RegistrationApplicationContext.IsMockUI, checks the email against the billing service, assigns a
 * cluster, creates the billing account, subscribes to the free trial and activates the account. It
 * records the outcome in _registrationPassed, which CompletedRegistration reads on completion.
 * RegistrationApplicationContext.Instance.IsBusy is shared state that blocks closing while work
 * runs. CloseImpl then optionally launches the agent UI with arguments built from the upload
 * options, and shuts the application down.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using log4net;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.Profile;
using IxnoLia.UI.Pages.ViewModel;

namespace IxnoLia.UI.Pages
{
    public partial class RegistrationProgressPage : Page
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RegistrationProgressPage));
        /// <summary>
        /// Created before InitializeComponent and started at the end of the constructor, so
        /// registration begins as soon as the page is built, before it is loaded.
        /// </summary>
        private readonly BackgroundWorker _worker;

        private readonly SignUpVM _signUpSelections;
        private readonly UploadOptionVM _uploadOptionSelections;
        /// <summary>
        /// Written only by the worker thread and read in CompletedRegistration and CloseImpl; it
        /// defaults to false, so a worker that throws before setting it ends in the failure branch.
        /// </summary>
        private bool _registrationPassed;

        /// <summary>
        /// Registration Page, shows progress while Account is being registered and
        /// creates account in the billing service.
        /// </summary>
        /// <param name="signUpSelections">Signup Parameters.</param>
        /// <param name="uploadOptionSelections">Upload Options Parameters.</param>
        public RegistrationProgressPage(SignUpVM signUpSelections, UploadOptionVM uploadOptionSelections)
        {
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;

            InitializeComponent();
            Loaded += OnPageLoaded;
            // Closing the main window goes through the same close logic as the Close button, in
            // silent mode.
            Application.Current.MainWindow.Closing += CloseApplicationClick;

            _signUpSelections = signUpSelections;
            _uploadOptionSelections = uploadOptionSelections;

            // Exactly one DoWork handler is attached; the mock one sleeps about three seconds and
            // always reports success.
            if (RegistrationApplicationContext.Instance.IsMockUI)
            {
                _worker.DoWork += MockStartRegistration;
            }
            else
            {
                _worker.DoWork += StartRegistration;
            }

            IndicateRegistrationRunning();

            _worker.RunWorkerCompleted += CompletedRegistration;
            _worker.ProgressChanged += UpdateProgress;
            // All handlers are attached before the worker starts, so no progress or completion
            // event is missed.
            _worker.RunWorkerAsync();
        }

        void IndicateRegistrationRunning()
        {
            accountCreationSpinner.Visibility = Visibility.Visible;
            accountCreationSpinner.StartAnimation();
            StatusText.Foreground = new SolidColorBrush(Colors.Green);
            StatusText.FontSize = 14;
        }

        void IndicateRegistrationSucceeded()
        {
            accountCreationSpinner.Visibility = Visibility.Hidden;
            StatusText.Foreground = new SolidColorBrush(Colors.Green);
            StatusText.FontSize = 18;
        }

        void IndicateRegistrationFailed()
        {
            accountCreationSpinner.Visibility = Visibility.Hidden;
            StatusText.Foreground = new SolidColorBrush(Colors.Red);
            StatusText.FontSize = 14;
        }

        void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;

            if (mainWindow != null) mainWindow.Step = 4;
        }

        /// <summary>
        /// Update progress on UI.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateProgress(object sender, ProgressChangedEventArgs e)
        {
            // Only the message text is shown; the percentage argument is ignored, which is why the
            // real worker passes 1 at every step.
            StatusText.Text = e.UserState.ToString();
        }

        /// <summary>
        /// Unit testing Background worker.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MockStartRegistration(object sender, DoWorkEventArgs e)
        {
            // Do some non-blocking action and update the UI with progress.
            _worker.ReportProgress(1, "Contemplating...");
            Thread.Sleep(1000);
            _worker.ReportProgress(30, "Computing...");
            Thread.Sleep(1000);
            _worker.ReportProgress(90, "Having some alone time...");
            Thread.Sleep(1000);
            _registrationPassed = true;
        }

        /// <summary>
        /// Real registration background worker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartRegistration(object sender, DoWorkEventArgs e)
        {
            Log.Debug("Registration started.");
            RegistrationApplicationContext.Instance.IsBusy = true;
            
            // Do some non-blocking action and update the UI with progress.
            _worker.ReportProgress(1, IxnoLia.UI.Resources.Resources.RegistrationProgress_Step_StartingRegistration);
            
            //STEP 1: Validate Email by needing account to exist in billing service. 
            IBillingServiceApi billService = ZuoraBillingService.GetInstance();
            // Queried once and used by both checks below, which require opposite results depending
            // on AddingToExistingAccount.
            bool emailExistInZuora = billService.EmailExists(_signUpSelections.Email);

            Log.Debug("Validating email.");
            // A new signup must use an unregistered email, while adding to an existing account
            // (next check) requires the email to be registered; each failure clears IsBusy so the
            // page can be closed.
            if (!_signUpSelections.AddingToExistingAccount && emailExistInZuora)
            {
                Log.Error("Failed to validate email.  Email already registered.");
                RegistrationApplicationContext.Instance.IsBusy = false;
                MessageUtil.ShowError(
                    this,
                    IxnoLia.UI.Resources.Resources.Error,
                    IxnoLia.UI.Resources.Resources.Error_RegistrationPage_EmailAlreadyExists);

                _registrationPassed = false;
                return;
            }

            if (_signUpSelections.AddingToExistingAccount && !emailExistInZuora)
            {
                Log.Error("Failed to validate email.  Email not registered.");
                RegistrationApplicationContext.Instance.IsBusy = false;
                MessageUtil.ShowError(
                    this,
                    IxnoLia.UI.Resources.Resources.Error,
                    IxnoLia.UI.Resources.Resources.Error_RegistrationPage_EmailDoesNotExist);

                _registrationPassed = false;
                return;
            }

            // STEP 2: Assign Account to Cluster 
            Log.Debug("Assigning account to cluster.");
            _worker.ReportProgress(1, "Selecting a backup server.");
            
            // The returned configuration is not null-checked until after CreateAccount has been
            // called with it.
            AgentConfiguration agentConfig = billService.AssignToCluster(null);

            Log.Debug("Cluster assignment complete.");

            // STEP 3 call to Zuora (through billing Service) to create Account
            _worker.ReportProgress(1, IxnoLia.UI.Resources.Resources.RegistrationProgress_Step_SettingBillingInfo);
            bool passed = _signUpSelections.CreateAccount(agentConfig);
            // Either a false result or a null cluster configuration fails registration here,
            // before the free-trial step.
            if (!passed || agentConfig == null)
            {
                Log.Error("Failed to create a new account in Billing Service.");
                RegistrationApplicationContext.Instance.IsBusy = false;
                MessageUtil.ShowError(
                    this,
                    IxnoLia.UI.Resources.Resources.Error,
                    IxnoLia.UI.Resources.Resources.Error_RegistrationProgressPage_StartRegistration_FailedToSetBillingInfo);

                _registrationPassed = false;
                return;
            }

            // STEP 4 Create Trial subscription to account created in Zuora.
            _worker.ReportProgress(1, IxnoLia.UI.Resources.Resources.RegistrationProgress_Step_SubscribingToFreeTrial);
            // A false result skips activation entirely and goes to the else branch below.
            passed = _signUpSelections.RegisterForFreeTrial();

            // STEP 5 Activate the account.
            _worker.ReportProgress(1, IxnoLia.UI.Resources.Resources.Error_RegistrationProgress_Step_RegisteringNewAccount);
            if (passed)
            {
                bool activatePassed = ActivateAccount(agentConfig);
                // Activation is the last step, so its result alone decides success; IsBusy is left
                // true on success and cleared in CompletedRegistration.
                _registrationPassed = activatePassed;
                if (!activatePassed)
                {
                    Log.Error("Account registration failed.");
                    RegistrationApplicationContext.Instance.IsBusy = false;

                    MessageUtil.ShowError(
                        this,
                        IxnoLia.UI.Resources.Resources.Error,
                        IxnoLia.UI.Resources.Resources.Error_RegistrationProgressPage_StartRegistration_RegistrationFailed);
                }
            }
            else
            {
                Log.Error("Register for free trial failed.");
                RegistrationApplicationContext.Instance.IsBusy = false;
                MessageUtil.ShowError(
                    this,
                    IxnoLia.UI.Resources.Resources.Error,
                    IxnoLia.UI.Resources.Resources.Error_RegistrationProgressPage_StartRegistration_AccountActivationFailed);

                _registrationPassed = false;
            }
        }

        private bool ActivateAccount(AgentConfiguration agentConfig)
        {
            // Only the name and email are copied into a temporary profile; the password is passed
            // separately to the activator.
            var tempProfile = new AltUserProfile
            {
                Email = _signUpSelections.Email,
                FirstName = _signUpSelections.FirstName,
                LastName = _signUpSelections.LastName
            };
            var activator = new AccountActivator(agentConfig);

            // The worker is passed through, presumably so the activator can report progress; the
            // last argument is an empty string.
            return activator.ActivateAccount(tempProfile, _signUpSelections.Password, _worker, "");
        }

        /// <summary>
        /// The background worker is completed, update UI and take user to the next step.
        /// If the registration succedded to that the registration completed page.  If the
        /// agent does not need to launch the Agent UI, it will then exit.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CompletedRegistration(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown in DoWork arrives here through e.Error; it is only logged, and
            // the failure screen follows because _registrationPassed is still false.
            if (e.Error != null)
            {
                Log.Error("Registration failed.", e.Error);
            }
            Log.Debug("Trying to get out of connection with the agent service now.");

            // Cleared on every outcome, which allows CloseImpl to proceed whether or not
            // registration passed.
            RegistrationApplicationContext.Instance.IsBusy = false;            
            SoapAgentServiceApi.DestroyInstance();
            Log.Debug("Disconnected from the agent service.");

            if (_registrationPassed)
            {
                Log.Debug("Registration completed successfully.");
                IndicateRegistrationSucceeded();

                // HpChooseRules means the user already chose backup rules: the page offers Close
                // and Open. Otherwise only Continue is shown so the user goes on to pick files.
                if (_uploadOptionSelections.HpChooseRules)
                {
                    ProgressHeader.Text = IxnoLia.UI.Resources.Resources.RegistrationProgress_Confirmation;
                    StatusText.Text = _uploadOptionSelections.UploadOnNextDateSelected
                                          ? IxnoLia.UI.Resources.Resources.RegistrationProgress_Step_FirstBackupScheduled
                                          : IxnoLia.UI.Resources.Resources.RegistrationProgress_Step_FirstBackupImmediate;
                    CloseButton.IsEnabled = true;
                    OpenButton.IsEnabled = true;
                }
                else
                {
                    ProgressHeader.Text = IxnoLia.UI.Resources.Resources.RegistrationProgress_ConfirmationNowPickFiles;
                    StatusText.Text = IxnoLia.UI.Resources.Resources.RegistrationProgress_Step_ContinueToSelectFiles;
                    CloseButton.IsEnabled = false;
                    CloseButton.Visibility = Visibility.Collapsed;
                    OpenButton.IsEnabled = false;
                    OpenButton.Visibility = Visibility.Collapsed;
                    ContinueButton.IsEnabled = true;
                    ContinueButton.Visibility = Visibility.Visible;
                }

                // Set only on success, after the success UI is prepared.
                AgentGlobalSettings.IsRegistrationComplete = true;   
            }
            else
            {
                Log.Debug("Registration failed.");

                string registrationFailed = IxnoLia.UI.Resources.Resources.Error_RegistrationProgress_Failure;
                StatusText.Text = registrationFailed;
                MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, registrationFailed);
                IndicateRegistrationFailed();
                CloseButton.IsEnabled = true;
                // After a failure Close stays available but Open does not, and CloseImpl skips the
                // agent launch because _registrationPassed is false.
                OpenButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// User clicked the Close button to exit the agent app.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseImpl(isSilent: true);
        }

        private void CloseApplicationClick(object sender, CancelEventArgs e)
        {
            CloseImpl(true);
        }

        private void CloseImpl(bool isSilent)
        {
            // May not Close until agent service has returned values
            if (!RegistrationApplicationContext.Instance.IsBusy)
            {
                // The agent UI is launched only after a successful registration; on failure the
                // application just shuts down.
                if (_registrationPassed)
                {
                    var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
                    // Example: with user options HpChooseRules false and isSilent true, the
                    // arguments become "-welcome -id=<ID> -password -choose -silent", with the
                    // password itself passed to LaunchAgentUI separately.
                    string status = string.Format("-welcome -id={0} -password", credentials.ID);
                    status += CreateStartUpArgsFromUserOptions();

                    if (isSilent)
                    {
                        status += " -silent";
                    }

                    AccountActivator.LaunchAgentUI(this, status, credentials.Password);
                }

                // Setting IsBusy before Shutdown makes any later call to CloseImpl, such as from
                // the window's Closing handler, do nothing, so the agent UI is not launched twice.
                RegistrationApplicationContext.Instance.IsBusy = true;
                Application.Current.Shutdown();
            }
        }
        
        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            // The wait cursor covers the non-silent agent UI launch and the shutdown that follows.
            Mouse.OverrideCursor = Cursors.Wait;
            CloseImpl(false);
        }

        private string CreateStartUpArgsFromUserOptions()
        {
            // Three cases: rules not chosen gives " -choose"; rules chosen with an immediate
            // backup gives " -backupnow"; rules chosen with a scheduled backup gives an empty
            // string.
            string result=string.Empty;
                if(!_uploadOptionSelections.HpChooseRules)
                {
                            result+=" -choose";
                }
                else
                {
                    if(!_uploadOptionSelections.UploadOnNextDateSelected)
                                result+=" -backupnow";
            }

            return result;
        }
    }
}
