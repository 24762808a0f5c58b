/*
 * Runs the account migration on a BackgroundWorker started from the constructor and shows its
 * progress. The worker moves the account through the billing service, caches this device's ID in
 * the credentials, and subscribes to a free trial when the account belongs to another device. It
 * then activates the agent with the account's cluster servers. The completion handler reads the
 * pass flag and billing status the worker left in fields, and on success puts the agent into
 * recovery mode for the account number. The buttons launch the agent UI with quoted credentials
 * and shut the wizard down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Pages.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Profile;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using Connected.ClusterAssignmentService.Datacontracts;
using log4net;

namespace IxnoLia.UI.Pages {
    public partial class MigrationProgressPage : Page {
        /// <summary>
        /// Created once in the constructor; its DoWork, ProgressChanged and RunWorkerCompleted
        /// handlers carry the whole migration.
        /// </summary>
        private readonly BackgroundWorker _worker;
        private static readonly ILog Log = LogManager.GetLogger(typeof(RegistrationProgressPage));

        /// <summary>
        /// Static, so GetInstance runs once and every page instance shares the same billing
        /// service.
        /// </summary>
        private static readonly IBillingServiceApi BillingServiceApi = ZuoraBillingService.GetInstance();

        private readonly MigrateAccountVM _migrationSelections;
        /// <summary>
        /// Written only by StartMigration on the worker thread and read by the completion handler
        /// and CloseButtonClick. It stays false on every early return.
        /// </summary>
        private bool _registrationPassed;
        /// <summary>
        /// Set by StartMigration. ActivateAccount reads its Status and StartDataMigration its
        /// AccountNumber, both only after the success check has passed.
        /// </summary>
        private ConnectedAccountNumStatus _connectedAccountNumStatus;

        /// <summary>
        /// The worker passes the step text as UserState. ProgressChanged runs on the thread that
        /// created the worker, so the TextBlock can be set directly.
        /// </summary>
        void UpdateProgress(object sender, ProgressChangedEventArgs e) {
            StatusText.Text = e.UserState.ToString();
        }

        void StartMigration(object sender, DoWorkEventArgs e) {
            Log.Debug("Migration started.");
            // This method reports 10, 30, 40 and 50 percent; the activator's own steps carry the
            // bar on from there.
            _worker.ReportProgress(10, UI.Resources.Resources.RegistrationProgress_Step_StartingRegistration);

            _worker.ReportProgress(30, UI.Resources.Resources.RegistrationProgress_Step_SettingBillingInfo);
            _connectedAccountNumStatus = _migrationSelections.MigrateAccount(BillingServiceApi);

			// Stops before any credential or agent work. The completion handler then shows the
			// failed state because _registrationPassed stays false.
			if (_connectedAccountNumStatus == null || _connectedAccountNumStatus.Success == false) {
                Log.Error(String.Format("Failed to set billing info. ConnectedAccountNumStatus.Status = [{0}]", _connectedAccountNumStatus != null ? _connectedAccountNumStatus.Status.ToString() : "ConnectedAccountNumStatus is null"));
				MessageUtil.ShowError(this, UI.Resources.Resources.Error, UI.Resources.Resources.Error_RegistrationPage_FailedToSetBillingInfo);
				_registrationPassed = false;
				return;
			}

            var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
            // The local hardware ID becomes the credentials' device ID and is cached, so later
            // reads of the credentials carry it.
            credentials.DeviceId = HardwareIdentifier.ReadLocal().Id;
            ApplicationContext.Instance.CacheCredentials(credentials, true);

            // A free trial is needed only when this computer is not the account's device;
            // migrating back onto the same device skips it.
            if (HardwareIdentifier.ReadLocal().Id != _migrationSelections.DeviceSerialNumber) {
                _worker.ReportProgress(40, UI.Resources.Resources.RegistrationProgress_Step_SubscribingToFreeTrial);
                if (!_migrationSelections.RegisterForFreeTrial(BillingServiceApi)) {
                    Log.Error("Register for free trial failed.");
                    MessageUtil.ShowError(this, UI.Resources.Resources.Error, UI.Resources.Resources.Error_MigrationProgressPage_StartMigration_AccountActivationFailed);
                    _registrationPassed = false;
                    return;
                }
            }

			_worker.ReportProgress(50, UI.Resources.Resources.Error_RegistrationProgress_Step_RegisteringNewAccount);
			// Both cluster servers use port 16384. Community, configuration and certificate come
			// straight from the migration selections.
			var agentConfig = new AgentConfiguration
			                  	{
			                  		PrimaryIPaddress = _migrationSelections.PrimaryClusterServer,
			                  		PrimaryPorts = new[] {16384},
			                  		SecondaryIPaddress = _migrationSelections.SecondaryClusterServer,
			                  		SecondaryPorts = new[] {16384},
			                  		CommunityID = _migrationSelections.CommunityID,
			                  		ConfigurationID = _migrationSelections.ConfigurationID,
			                  		Certificate = _migrationSelections.Certificate
			                  	};


			_registrationPassed = ActivateAccount(agentConfig);
			if(!_registrationPassed) {
				Log.Error("Account registration failed.");
				MessageUtil.ShowError(this, UI.Resources.Resources.Error, UI.Resources.Resources.RegistrationPage_RegistrationFailed);
			}                        
        }

		private bool ActivateAccount(AgentConfiguration agentConfig) {
			var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
            if (credentials == null) {
                return false;
            }

			var profile = new AltUserProfile { Email = credentials.ID };
		    ContactInfo info;

            // UpdateFromUserAccount leaves FirstName empty, so in that case the name comes from
            // the billing service's contact record for the cached email and password.
            if (_migrationSelections.FirstName.Trim().Length == 0) {
                info = ZuoraBillingService.GetInstance().GetContactInfo(profile.Email, credentials.Password);
                profile.FirstName = info.FirstName;
                profile.LastName = info.LastName;
            } else {
                profile.FirstName = _migrationSelections.FirstName;
                profile.LastName = _migrationSelections.LastName;
            }

            AccountActivator accountActivator;
        	string accountNumber = null;
			// Status 'T', upper or lower case, means a fresh registration: a plain
			// AccountActivator with a null account number. Any other status reuses the existing
			// account number through AccountMigrator.
			if (Char.ToUpper(_connectedAccountNumStatus.Status) == 'T') {
				Log.Warn("The Agent Service is not installed (common cause: network error during Registration). Proceeding as a Registration from this point forward");
        		accountActivator = new AccountActivator(agentConfig);
			} else {
            	accountActivator = new AccountMigrator(agentConfig);
            	accountNumber = _connectedAccountNumStatus.AccountNumber.ToString();
			}


        	return accountActivator.ActivateAccount(profile, credentials.Password, _worker, accountNumber);
		}

        void CompletedRegistration(object sender, RunWorkerCompletedEventArgs e) {
            if (e.Error != null) {
                Log.Error("Migration failed.", e.Error);
            }
            Log.Debug("Trying to get out of connection with the agent service now.");
            // The agent service connection is dropped first; StartDataMigration then obtains one
            // again through GetInstance.
            SoapAgentServiceApi.DestroyInstance();
            Log.Debug("Disconnected from the agent service.");
            if (_registrationPassed)
            {
                Log.Debug("Registration completed successfully.");
                StartDataMigration();
                IndicateRegistrationSucceeded();
                ProgressHeader.Text = UI.Resources.Resources.RegistrationProgress_Confirmation;
                StatusText.Text = UI.Resources.Resources.MigrationProgress_Information;
                CloseButton.IsEnabled = true;
                OpenButton.IsEnabled = true;
				// Set only on success, after the agent has been put into recovery mode.
				AgentGlobalSettings.IsRegistrationComplete = true;
            }
            else
            {
                Log.Debug("Registration failed.");                
                IndicateRegistrationFailed();
                StatusText.Text = UI.Resources.Resources.Error_RegistrationProgress_Failure;
                MessageUtil.ShowError(this, UI.Resources.Resources.Error, UI.Resources.Resources.Error_RegistrationProgress_Failure);                
                CloseButton.IsEnabled = true;
                OpenButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Called only from the completion handler after success, so _connectedAccountNumStatus is
        /// non-null here. It gives the agent the cached password with an empty tech ID, then asks
        /// it to recover the account by number.
        /// </summary>
        public void StartDataMigration() {
            Log.Debug("Start Data Migration.");
            var agentSvcApi = SoapAgentServiceApi.GetInstance();
            Log.Debug("Begin: Setting agent credentials");
            var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
            agentSvcApi.SetTechIdAndPassword("", credentials.Password);
            Log.Debug("Finish: Setting agent credentials");
            Log.Debug("Begin: Putting Agent in Recover(Migration) mode for account : " + _connectedAccountNumStatus.AccountNumber);
            agentSvcApi.RecoverAccount(_connectedAccountNumStatus.AccountNumber.ToString());
            Log.Debug("Finish: Putting Agent in Recover(Migration) mode");
        }

        /// <summary>
        /// The handlers are attached and _migrationSelections is set before RunWorkerAsync, because
        /// StartMigration reads it on the worker thread as soon as the worker starts.
        /// </summary>
        public MigrationProgressPage(MigrateAccountVM migrationSelections) {
            InitializeComponent();            
            Loaded += OnPageLoaded;                         
            IndicateRegistrationRunning();
            _migrationSelections = migrationSelections;
            _worker = new BackgroundWorker { WorkerReportsProgress = true };
            _worker.DoWork += StartMigration;
            _worker.RunWorkerCompleted += CompletedRegistration;
            _worker.ProgressChanged += UpdateProgress;                       
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// The running, success and failure states differ in spinner visibility, text color (green,
        /// green, red) and font size (14, 18, 14).
        /// </summary>
        private void IndicateRegistrationRunning() {
            accountCreationSpinner.Visibility = Visibility.Visible;
            accountCreationSpinner.StartAnimation();
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            StatusText.FontSize = 14;
        }

        private void IndicateRegistrationSucceeded() {
            accountCreationSpinner.Visibility = Visibility.Hidden;
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            StatusText.FontSize = 18;
        }

        private void IndicateRegistrationFailed()
        {
            accountCreationSpinner.Visibility = Visibility.Hidden;
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            StatusText.FontSize = 14;
        }

        void OnPageLoaded(object sender, RoutedEventArgs e) {
            var window = Window.GetWindow(this);
            // Only MainWindow has a step indicator; in any other window the page leaves it alone.
            if (window is MainWindow) {
                ((MainWindow)window).Step = 4;
            }
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e) {
            // Launches the agent UI silently only when registration passed; the wizard shuts down
            // either way.
            if(_registrationPassed) {
                Mouse.OverrideCursor = Cursors.Wait;
                var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
                AccountActivator.LaunchAgentUI(this, String.Format("-silent -welcome -id={0} -password", QuoteArgument(credentials.ID)), credentials.Password);
            }

            Application.Current.Shutdown();
        }

        private void OpenButtonClick(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = Cursors.Wait;
            var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
            // The same launch as Close but without -silent; the Continue button also calls this
            // handler.
            AccountActivator.LaunchAgentUI(this, String.Format("-welcome -id={0} -password", QuoteArgument(credentials.ID)), credentials.Password);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Uses the same Windows command-line quoting as AccountMigrator.QuoteArgument. For
        /// example, a value ending in a backslash, such as pa\, becomes "pa\\" so the closing
        /// quote is not escaped.
        /// </summary>
        private static string QuoteArgument(string value) {
            if (value == null) {
                return "\"\"";
            }
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value) {
                if (c == '\\') {
                    backslashes++;
                    continue;
                }
                if (c == '"') {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                } else {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
