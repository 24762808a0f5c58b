/*
 * Asks for confirmation, checks for an update in the background, and ends the application with an
 * exit code that reports the outcome. The upgrade counts as declined until Next is clicked; Next
 * then shows a please-wait popup and starts a BackgroundWorker whose DoWork packs the result into
 * an AgentUpgrade object passed back through e.Result. Because the worker is started from the UI
 * thread, the completion handler runs on that thread; it closes the popup and either shuts down
 * with an error or no-update code, or continues into AutoUpdate. AutoUpdate shows the download
 * dialog, then a completion window, and always shuts down from its finally block, so every path
 * after Next ends in Application.Current.Shutdown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Resources;
using IxnoLia.UI.Source.Service;
using log4net;

namespace Connected.RootAutoUpdate
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow
    {
        #region Private Class Fields

        /// <summary>
        /// Shared singleton context; the installed version and the launch path come from its
        /// startup parameters.
        /// </summary>
        private static readonly RootAutoUpdateApplicationContext Context = RootAutoUpdateApplicationContext.Instance;
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));

        /// <summary>
        /// Both are set only when the check reports an upgrade, and AutoUpdate reads them
        /// afterwards.
        /// </summary>
        private string _urlToSoftware;
        private string _latestSoftwareVersionString;
        /// <summary>
        /// True until Next is clicked; WindowClosing reads it to log a declined upgrade.
        /// </summary>
        private bool _canceledUpgrade;
        private IxnoLia.UI.Controls.Dialogs.PleaseWaitPopupWindow _pleaseWaitPopupWindow;

        #endregion Private Class Fields

        #region Construction and Initialization

        public MainWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _canceledUpgrade = true;
        }
        #endregion Construction and Initialization

        #region Event Handlers

        private void BtnNextClick(object sender, RoutedEventArgs e)
        {
            // Cleared before the check starts, so closing the window later is not logged as a
            // decline.
            _canceledUpgrade = false;
            InstallUpdateIfAvailable();
        }

        private void InstallUpdateIfAvailable()
        {
            // HideClose keeps the user from dismissing the popup while the worker is still
            // running; Owner keeps it centred over and above this window.
            _pleaseWaitPopupWindow = new IxnoLia.UI.Controls.Dialogs.PleaseWaitPopupWindow
                                         {
                                             HideClose = true,
                                             PleaseWaitHeadingText = IxnoLia.UI.Resources.Resources.CheckingForUpdateTextTitle,
                                             PleaseWaitTitle = IxnoLia.UI.Resources.Resources.PleaseWaitText,
                                             PleaseWaitDescription = IxnoLia.UI.Resources.Resources.CheckingForUpdateText,
                                             WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                             ShowInTaskbar = false,
                                             Owner = this
                                         };
            _pleaseWaitPopupWindow.Show();

            // DoWork runs on a thread-pool thread, so it must not touch WPF controls;
            // RunWorkerCompleted returns to the UI thread.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += worker_CheckForUpdate;
            worker.RunWorkerCompleted += worker_CheckForUpdateCompleted;
            worker.RunWorkerAsync();
            
        }

        void worker_CheckForUpdate(object sender, DoWorkEventArgs e)
        {
            // The defaults describe "no upgrade, no error", so only an exception or a positive
            // answer from the service changes them.
            AgentUpgrade result = new AgentUpgrade { upgradeIsAvailable = false, urlToUpdatedSoftware = string.Empty, updatedSoftwareVersion = string.Empty, error = null }; ;
            try
            {
                string urlToSoftware;
                string latestSoftwareVersionString;
                if (UpdateSoftwareService.IsUpdateNeeded(Context.SoftwareVersion, out urlToSoftware, out latestSoftwareVersionString))
                {
                    result.upgradeIsAvailable = true;
                    result.urlToUpdatedSoftware = urlToSoftware;
                    result.updatedSoftwareVersion = latestSoftwareVersionString;

                }
                // Logged whether or not an update is needed.
                Log.InfoFormat("Update version available {0} current version {1}", latestSoftwareVersionString, Context.SoftwareVersion );
            }
            catch (Exception ex)
            {
                // The exception is stored instead of rethrown, so the completion handler always
                // receives a result object and shows the error itself.
                result.error = ex;
            }
            e.Result = result;
        }

        void worker_CheckForUpdateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The popup is closed first so any error dialog below is not left behind it.
            _pleaseWaitPopupWindow.Close();
            if (e.Result != null)
            {
                AgentUpgrade result = (AgentUpgrade) e.Result;
                
                if (result.error != null)
                {
                    IxnoLia.UI.Controls.Dialogs.MessageUtil.ShowError(Application.Current.MainWindow, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_UpdateCheckErrorOccurred);
                    Log.Error("An error occurred while checking for updated software.", result.error);
                    // Any failure of the check, whether a stored exception or a missing result,
                    // ends with this same exit code.
                    Application.Current.Shutdown((int)AgentApplicationExitCode.SoftwareUpgradeCheckCouldntReachServerBeforeInstall);
                    return;
                }
                if (result.upgradeIsAvailable)
                {
                    _urlToSoftware = result.urlToUpdatedSoftware;
                    _latestSoftwareVersionString = result.updatedSoftwareVersion;
                    // AutoUpdate runs on the UI thread and blocks inside its modal dialogs until
                    // the download and install windows close.
                    AutoUpdate();
                    return;
                }
                // No newer version leads to a distinct exit code without opening any further
                // window.
                Application.Current.Shutdown((int)AgentApplicationExitCode.UpgradeNotAvailableBeforeInstall);
            }
            else
            {
                IxnoLia.UI.Controls.Dialogs.MessageUtil.ShowError(Application.Current.MainWindow, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_UpdateCheckErrorOccurred);
                Log.Error("An error occurred while checking for updated software.");
                Application.Current.Shutdown((int)AgentApplicationExitCode.SoftwareUpgradeCheckCouldntReachServerBeforeInstall);

            }
        }

        /// <summary>
        /// Carries the check's outcome from the worker thread to the UI thread through e.Result.
        /// </summary>
        private class AgentUpgrade
        {
            public bool upgradeIsAvailable { get; set; }
            public string urlToUpdatedSoftware { get; set; }
            public string updatedSoftwareVersion { get; set; }
            public Exception error { get; set; }
        }

        public void DragWindow(object sender, MouseButtonEventArgs args)
        {
            // DragMove throws InvalidOperationException unless the left mouse button is down,
            // hence the check.
            if (args.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Only logs; the close is not cancelled.
            if (_canceledUpgrade)
            {
                Log.Info("User chose not to perform upgrade, terminating application");
            }
        }
        #endregion Event Handlers

        #region Private Methods

        private void AutoUpdate()
        {
            AgentApplicationExitCode exitCode = AgentApplicationExitCode.Success;
            try
            {
                Log.Info("Begin: Auto update workflow");
                Log.Info("User approved upgrade");
                // A version string the Version constructor cannot parse throws here and ends in
                // the SystemException exit code.
                Version latestSoftwareVersion = new Version(_latestSoftwareVersionString);

                var installer = new DownloadInstaller(_urlToSoftware, Context.OriginalLaunchApplicationFullPath, latestSoftwareVersion); 
                var downloadPopup = new SoftwareDownloadInProgressPopupWindow(installer)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // ShowDialog blocks until the download dialog closes, after which downloadPopup.Success
                // holds its outcome.
                downloadPopup.ShowDialog();

                if (downloadPopup.Success)
                {
                    InstallCompletedWindow installCompletedPopup = new InstallCompletedWindow
                                                                 {
                                                                     Owner = this,
                                                                     WindowStartupLocation = WindowStartupLocation.CenterOwner
                                                                 };
                    installCompletedPopup.ShowDialog();
                }
                // Reached whenever no exception was thrown, whether downloadPopup.Success was true or
                // false.
                exitCode = AgentApplicationExitCode.InstallerLaunchRequested;
                Log.Info("End: User choose to perform an upgrade");
            }
            catch (Exception ex)
            {
                IxnoLia.UI.Controls.Dialogs.MessageUtil.ShowError(Application.Current.MainWindow, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_UpdateErrorOccurred);
                Log.Error("End: User chooses to perform an upgrade: An error occured during upgrade detection and execution", ex);
                exitCode = AgentApplicationExitCode.SystemException;
            }
            finally
            {
                Log.InfoFormat("Exit: Auto update workflow [{0}]", (int)exitCode);
                // Runs on both the success and exception paths, so the application always shuts
                // down with the chosen exit code.
                Application.Current.Shutdown((int)exitCode);
            }
        }

        #endregion Private Methods
    }
}
