/*
 * Shows a migration progress window. The constructor starts a background status poller at a
 * configured interval and puts the window into its spinning, uncloseable state, while
 * StartMigration asks the agent context to enter migration mode. The poller's success or error
 * callback records the outcome in HasMigrationSucceeded and then runs ProcessMigrationCompleted on
 * the window's dispatcher thread, going through Dispatcher.Invoke when the callback arrives from
 * another thread. ProcessMigrationCompleted switches the visuals to the success or failure state,
 * reports the outcome to the application context and marks the status as displayed. On failure the
 * close button ends the process instead of closing the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using IxnoLia.Properties;

namespace IxnoLia.Pages.Migration
{
    /// <summary>
    /// Interaction logic for MigrationConfirmation.xaml
    /// </summary>
    public partial class MigrationConfirmation
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(MigrationConfirmation));
        /// <summary>
        /// Built only outside design mode, so it stays null in the designer. It raises OnSuccess or
        /// OnError, which drive the window's end state.
        /// </summary>
        private readonly UI.Controls.Progress.ViewModel.MigrationProgressViewModel _progressViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationConfirmation"/> class.
        /// </summary>
        public MigrationConfirmation()
        {
            InitializeComponent();

            // Returning here keeps the designer from starting the background poller or touching
            // application settings and the agent context.
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            _progressViewModel = new UI.Controls.Progress.ViewModel.MigrationProgressViewModel(Properties.Settings.Default.MigrationStatusPollingIntervalMilliseconds);
            _progressViewModel.OnSuccess += MigrationSuccess;
            _progressViewModel.OnError += MigrationFailed;
            // Polling starts as soon as the window is built, before StartMigration is called, so
            // the wait text and spinner show from the start.
            _progressViewModel.StartProgressAsBackgroundWorker();

            StatusText.Text = UI.Resources.Resources.MigrationConfirmation_Migration_Wait;
            MigrationRunning();
        }

        /// <summary>
        /// Starts the migration.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <param name="accountNumber">The account number.</param>
        public void StartMigration(UI.Source.Model.Credentials credentials, string accountNumber)
        {
            StatusText.Text = UI.Resources.Resources.MigrationConfirmation_Starting_Migration;
            // The outcome does not come back from this call; it arrives later through the view
            // model's OnSuccess or OnError handlers.
            UI.Source.AgentApplicationContext.Instance.PutAgentInMigrationMode(credentials, accountNumber);
        }

        /// <summary>
        /// Gets a value indicating whether this instance has migration succeeded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has migration succeeded; otherwise, <c>false</c>.
        /// </value>
        public bool HasMigrationSucceeded { private set; get; }

        /// <summary>
        /// If the migration succees this method handles the status.
        /// </summary>
        private void MigrationSuccess()
        {
            // The flag is set before dispatching because ProcessMigrationCompleted reads it to
            // choose between the success and failure branch.
            HasMigrationSucceeded = true;
            var main = ((MainWindow)Application.Current.MainWindow);
            main.RefreshOffers();
            // The callback may run on the poller's thread, and WPF controls may only be changed on
            // the thread that owns them.
            if (!Dispatcher.CheckAccess())
            {
                _log.Debug("Calling with dispatcher : ProcessMigrationCompleted");
                Dispatcher.Invoke(new Action(() => ProcessMigrationCompleted()));
            }
            else
            {
                ProcessMigrationCompleted();
            }
        }

        /// <summary>
        /// Migrations the failed.
        /// </summary>
        /// <param name="ex">The exception.</param>
        private void MigrationFailed(Exception ex)
        {
            // Cleared explicitly so a failure report after an earlier success still selects the
            // failure branch and the exit behaviour of the close button.
            HasMigrationSucceeded = false;
            if (!Dispatcher.CheckAccess())
            {
                _log.Debug("Calling with dispatcher : ProcessMigrationCompleted(false) exception:", ex);
                LogMigrationInfo(ex);
                Dispatcher.Invoke(new Action(() => ProcessMigrationCompleted()));
            }
            else
            {
                _log.Debug("Calling Directly: ProcessMigrationCompleted(false)", ex);
                LogMigrationInfo(ex);
                ProcessMigrationCompleted();
            }
        }

        /// <summary>
        /// Logs the migration info.
        /// </summary>
        /// <param name="ex">The ex.</param>
        private void LogMigrationInfo(Exception ex)
        {
            // Only a UI.MigrationException carries AccountActionStatus; any other exception type
            // adds nothing beyond the debug line already written.
            var exception = ex as UI.MigrationException;
            if (exception == null) return;
            _log.DebugFormat("MigrationExceptionInfo: AccountActionStatus.status=[{0}]", exception.AccountActionStatus.status);
            _log.DebugFormat("MigrationExceptionInfo: AccountActionStatus.errorCode=[{0}]", exception.AccountActionStatus.errorCode);
            _log.DebugFormat("MigrationExceptionInfo: AccountActionStatus.eAccountActionType=[{0}]", exception.AccountActionStatus.eAccountActionType);
        }

        /// <summary>
        /// Processes the migration completed.
        /// </summary>
        private void ProcessMigrationCompleted()
        {
            var appContext = UI.Source.AgentApplicationContext.Instance;
            // The larger header size applies to both outcomes, replacing the size used while
            // migration is running.
            MigrationHeader.FontSize = 26;
            if (HasMigrationSucceeded)
            {
                MigrationSucceeded();
                MigrationHeader.Text = UI.Resources.Resources.Progress_MigrationSuccess_Title;
                StatusText.Text = UI.Resources.Resources.MigrationConfirmation_Migration_Successful;
                appContext.MigrationSucceeded();
            }
            else
            {
                MigrationFailed();
                MigrationHeader.Text = UI.Resources.Resources.Progress_MigrationFailed_Title;
                StatusText.Text = UI.Resources.Resources.MigrationConfirmation_Migration_Failed;
                appContext.MigrationFailed();
            }
            
            // Set on both success and failure, once the result has been shown.
            UI.Source.Utils.AgentGlobalSettings.MigrationStatusDisplayed = true;
            // On first UI load the window closes itself right away; otherwise it stays open until
            // the user presses the close button.
            if (UI.Source.Utils.AgentGlobalSettings.FirstTimeLoadingUI)
            {
                Close();
            }
        }

        /// <summary>
        /// Shows the running state.
        /// </summary>
        private void MigrationRunning()
        {
            ctrlSpinner.Visibility = Visibility.Visible;
            SuccessImage.Visibility = Visibility.Hidden;
            AlertImage.Visibility = Visibility.Hidden;
            ctrlSpinner.StartAnimation();
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            StatusText.FontSize = 14;
            // Cleared while running and set to true again by both end states, so the window can
            // only be closed once an outcome is known.
            AllowClose = false;
        }

        /// <summary>
        /// Migrations the succeeded.
        /// </summary>
        private void MigrationSucceeded()
        {
            ctrlSpinner.Visibility = Visibility.Hidden;
            SuccessImage.Visibility = Visibility.Visible;
            AlertImage.Visibility = Visibility.Hidden;
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            StatusText.FontSize = 14;
            btnClose.Visibility = Visibility.Visible;
            AllowClose = true;
        }

        /// <summary>
        /// Migrations the failed.
        /// </summary>
        private void MigrationFailed()
        {
            ctrlSpinner.Visibility = Visibility.Hidden;
            SuccessImage.Visibility = Visibility.Hidden;
            AlertImage.Visibility = Visibility.Visible;
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            StatusText.FontSize = 14;
            btnClose.Visibility = Visibility.Visible;
            // The button is relabelled because on failure its click handler ends the whole process
            // rather than closing this window.
            btnClose.Content = UI.Resources.Resources.ButtonExit_Content;
            AllowClose = true;
        }

        /// <summary>
        /// Handles the OnClick event of the BtnClose control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            // Reads the outcome recorded by the OnSuccess or OnError handler.
            if (!HasMigrationSucceeded)
            {
                // Terminates the process with exit code -3 instead of returning to the main
                // window.
                Environment.Exit(-3);
            }
            else
            {
                Close();
            }
        }
    }
}
