/*
 * Turns backup and restore progress, missed-backup checks and trial state into Balloon popups
 * shown through tb, and switches the tray menu items to match. The constructor loads the
 * notification preferences into _viewModel and subscribes handlers to events of _context and the
 * shared ProgressController. A progress start disables menu items and, while the main window is
 * hidden, shows a started toast. Success or failure re-enables the items and shows a result toast,
 * gated by the view model's per-popup flags. Handlers can run off the UI thread, so most paths
 * marshal through the Dispatcher. Menu commands that need a login wait on a BackgroundWorker, then
 * post their UI work back.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using log4net;

using IxnoLia.Pages.About;
using IxnoLia.Pages.Help;
using IxnoLia.Pages.Payment;
using IxnoLia.Pages.Settings;
using IxnoLia.UI.Controls;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Controls.HeaderBar;
using IxnoLia.UI.Controls.NotifyIcon;
using IxnoLia.UI.Controls.OfferControls.ViewModel;
using IxnoLia.UI.Controls.Progress;
using IxnoLia.UI.Controls.Setting.ViewModel;
using IxnoLia.UI.Presentation.Business;
using IxnoLia.UI.Resources;

using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.SOAP.Protocol;
using IxnoLia.UI.Source.Utils;


namespace IxnoLia.Pages
{
    /// <summary>
    /// Interaction logic for NotificationControl.xaml.
    /// </summary>
    public partial class NotificationControl
    {
        private readonly AgentApplicationContext _context = AgentApplicationContext.Instance;
        /// <summary>
        /// Used only by ShowMissedBackupNotifications to read the backup history.
        /// </summary>
        private IAgentServiceApi _serviceApi = SoapAgentServiceApi.GetInstance();
        /// <summary>
        /// Holds the per-popup enable flags (upload started, complete, failed, seven-day warning).
        /// It is reloaded whenever the notification settings change.
        /// </summary>
        private readonly NotificationViewModel _viewModel = new NotificationViewModel();
        /// <summary>
        /// Display time passed to every balloon except the upgrade-now one.
        /// </summary>
        private const int DisplayTime = 3000;
        /// <summary>
        /// Longer display time, used only for the upgrade-now balloon.
        /// </summary>
        private const int TrialUpgradeDisplayTime = 5000;
        private static readonly ILog Log = LogManager.GetLogger(typeof(NotificationControl));
        /// <summary>
        /// Static, so all instances share it, and each construction assigns it again. BackupNow and
        /// StartBackupProgress call it without a null check.
        /// </summary>
        private static ProgressController _progressController;
        /// <summary>
        /// Set true only by CheckAndShowUpgradeNotification, and nothing here sets it back to
        /// false. With DaysLeft it decides whether result toasts offer an upgrade.
        /// </summary>
        private bool _isUserInTrial;
        private int _daysLeft;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationControl" /> class.
        /// </summary>
        public NotificationControl()
        {
            this.InitializeComponent();

            // This must be assigned before HookUpProgressListeners, which subscribes to it only
            // when it is non-null.
            _progressController = ProgressController.GetInstance();
            // Preferences are loaded before any handler is attached, so the first event already
            // sees the user's popup choices.
            _viewModel.Initialize();
            this.HookUpProgressListeners();

            // On a silent request, the trial check and upgrade prompt run during construction.
            if (_context.IsSilentRequest)
            {
                this.CheckAndShowUpgradeNotification();
            }
        }

        public bool IsUserInTrial
        {
            get { return _isUserInTrial; }
            set { _isUserInTrial = value; }
        }

        public int DaysLeft
        {
            get { return _daysLeft; }
            set { _daysLeft = value; }
        }

        /// <summary>
        /// Public entry for an information balloon from any thread. Off the UI thread, the show is
        /// posted at Background priority, so the call returns before the balloon appears.
        /// </summary>
        public void ShowBalloon(string header, string detail)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                Balloon tip = new Balloon(header, detail, IconType.Information);
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => { tb.ShowCustomBalloon(tip, PopupAnimation.Scroll, DisplayTime); }));
            }
            else
            {
                Balloon tip = new Balloon(header, detail, IconType.Information);
                tb.ShowCustomBalloon(tip, PopupAnimation.Scroll, DisplayTime);
            }
        }

        /// <summary>
        /// Also the click handler for Dismiss and "wait" buttons on the balloons built below.
        /// </summary>
        public void HideBalloon()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background, 
                    new Action(() => { tb.CloseBalloon(); }));
            }
            else
            {
                tb.CloseBalloon();
            }
        }

        /// <summary>
        /// Routes context events to the missed-backup check, the preference reload and the
        /// scheduled-backup start. Progress start, success and failure drive the toasts and menu
        /// state.
        /// </summary>
        private void HookUpProgressListeners()
        {
            _context.OnBackupMissed += this.ShowMissedBackupNotifications;
            _context.OnNotificationSettingsChanged += this.OnNotificationSettingsChanged;
            _context.OnScheduledBackupStart += this.OnScheduledBackupStart;
            if (_progressController != null)
            {
                _progressController.OnProgressStart += this.ShowProgressBalloon;
                _progressController.OnProgressSuccess += this.ShowCompletedBalloon;
                _progressController.OnProgressFailure += this.ShowFailedBalloon;
            }
        }

        /// <summary>
        /// errorCode is not used. The failure toast and the menu re-enable are marshaled together,
        /// so they run in that order on the UI thread.
        /// </summary>
        private void ShowFailedBalloon(ProgressMode mode, uint errorCode)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        this.RemoveAndShowFailedToast(mode);
                        this.EnableAllMenuItems();
                    }));
            }
            else
            {
                this.RemoveAndShowFailedToast(mode);
                this.EnableAllMenuItems();
            }
        }

        /// <summary>
        /// Clears the progress hover before any failure toast. A backup failure toast appears only
        /// if EnableUploadFailedPopup is set and the main window is hidden. A restore failure is
        /// always reported, with the upgrade option allowed.
        /// </summary>
        private void RemoveAndShowFailedToast(ProgressMode mode)
        {
            if (tb.TrayToolTip != null)
            {
                tb.TrayToolTip.Visibility = Visibility.Hidden;
            }
            // During progress the hover is a Balloon, not a ToolTip, so clearing Content applies
            // only when some other ToolTip is set.
            ToolTip toolTip = tb.TrayToolTip as ToolTip;
            if (toolTip != null)
            {
                toolTip.Content = null;
            }

            if (!Application.Current.MainWindow.IsVisible)
            {
                if (mode == ProgressMode.Backup)
                {
                    if (_viewModel.EnableUploadFailedPopup)
                    {
                        tb.ShowCustomBalloon(
                            this.CreateBackupFailureToast(),
                            PopupAnimation.Scroll,
                            DisplayTime);
                    }
                }
                else
                {
                    this.NotifyBackupOrRestoreAction(
                        UI.Resources.Resources.Restore + " " + UI.Resources.Resources.Restore_Failed,
                        UI.Resources.Resources.Notification_RestoreFailed,
                        true);
                }
            }

            // Resets the hover text to the plain application title once the operation is over.
            tb.ToolTipText = UI.Resources.Resources.Application_Title;
        }

        /// <summary>
        /// Builds the error toast, with the primary button hiding it and the secondary button
        /// starting BackupNow. If reading the next backup time throws, the error is logged and the
        /// toast keeps only the base failure text.
        /// </summary>
        private Balloon CreateBackupFailureToast()
        {
            string text = UI.Resources.Resources.Notification_BackupFailed;
            try
            {
                HistoryViewModel historyViewModel = new HistoryViewModel();
                
                string nextBackup = string.Format(UI.Resources.Resources.Notification_NextBackup, historyViewModel.NextBackup);
                if (!string.IsNullOrEmpty(nextBackup))
                {
                    text += Environment.NewLine + nextBackup;
                }
            }
            catch (Exception e)
            {
                NotificationControl.Log.Error("Failed to retrieve the next backup date", e);
            }

            Balloon tip = new Balloon(UI.Resources.Resources.Backup_Failed, text, IconType.Error);
            tip.HasSecondaryButton = true;
            tip.HasPrimaryButton = true;
            tip.PrimaryButtonText = UI.Resources.Resources.Notification_WaitForBackup;
            tip.SecondaryButtonText = UI.Resources.Resources.Notification_BackupNow;

            tip.OnPrimaryButtonClicked += this.HideBalloon;
            tip.OnSecondaryButtonClicked += this.BackupNow;
            return tip;
        }

        /// <summary>
        /// Handles a scheduled backup: it starts progress on the UI thread, then shows upload
        /// progress in the main window if that window is visible.
        /// </summary>
        private void OnScheduledBackupStart()
        {
            MainWindow win = null;

            // For when this is called outside of UI thread
            if (!this.Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so win is already assigned when it is checked below. With
                // BeginInvoke, win would still be null at that check.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.StartBackupProgress();
                    win = Application.Current.MainWindow as MainWindow;
                }));
            }
            else
            {
                this.StartBackupProgress();
                win = Application.Current.MainWindow as MainWindow;
            }

            if (win != null)
            {
                // The thread has not changed since the first check, so this takes the same branch
                // as above.
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        this.ShowMainWindowBackupProgress(win);
                    }));
                }
                else
                {
                    this.ShowMainWindowBackupProgress(win);
                }
            }
        }

        private void StartBackupProgress()
        {
            // The progress start (ShowProgressBalloon) shows the started toast, as the user's
            // settings allow.
            _progressController.StartProgress(ProgressMode.Backup);
        }

        /// <summary>
        /// Upload progress is shown only when the window is on screen. A hidden window relies on
        /// the toasts instead.
        /// </summary>
        private void ShowMainWindowBackupProgress(MainWindow win)
        {
            if (win.IsVisible)
            {
                win.ShowUploadProgress();
            }
        }

        /// <summary>
        /// Reloading the flags lets later toasts follow changed preferences without a restart.
        /// </summary>
        private void OnNotificationSettingsChanged()
        {
            _viewModel.Initialize();
        }

        /// <summary>
        /// Runs on whichever thread raised OnProgressStart. Backup locks Backup Now, Retrieve and
        /// View Settings and enables Cancel. Restore locks the same three but leaves Cancel as it
        /// is.
        /// </summary>
        private void ShowProgressBalloon(ProgressMode mode)
        {
            if (mode == ProgressMode.Backup)
            {
                this.DisableMenuItemsForBackup();
            }
            else
            {
                this.DisableMenuItemsForRestore();
            }

            if (!Application.Current.MainWindow.IsVisible)
            {
                if (mode == ProgressMode.Backup)
                {
                    // The backup started notification
                    if (_viewModel.EnableUploadInProgressPopup)
                    {
                        // showUpgrade is false here, so a started toast never carries the trial
                        // upgrade offer.
                        this.NotifyBackupOrRestoreAction(
                            UI.Resources.Resources.Backup + " " + UI.Resources.Resources.Notification_Started,
                            NotifyHelper.GetProgressText(),
                            false);
                    }   
                }
                else
                {
                    // Restore start has no preference flag, so it is shown whenever the main
                    // window is hidden.
                    this.NotifyBackupOrRestoreAction(
                        UI.Resources.Resources.Restore + " " + UI.Resources.Resources.Notification_Started,
                        NotifyHelper.GetProgressText(),
                        false);
                }
            }

            ToolTip toolTip = tb.TrayToolTip as ToolTip;
            if (toolTip != null)
            {
                toolTip.Content = null;
            }
            
            // Replaces the hover with a button-less Balloon. InitBalloon later refreshes its
            // detail text, and the result handlers hide it again.
            tb.TrayToolTip = mode == ProgressMode.Backup
                                 ? this.CreateBackupProgressHover()
                                 : this.CreateRestoreProgressHover();

            // For a restore, for example, InfoText becomes the Restore resource, a space, then the
            // Started resource.
            string message = mode == ProgressMode.Backup
                                 ? UI.Resources.Resources.Backup
                                 : UI.Resources.Resources.Restore;
            
            (tb.TrayToolTip as Balloon).InfoText = message + " " + UI.Resources.Resources.Notification_Started;
        }

        private void ShowCompletedBalloon(ProgressMode mode)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        this.RemoveAndShowCompletedToolTip(mode);
                        this.EnableAllMenuItems();
                    }));
            }
            else
            {
                this.RemoveAndShowCompletedToolTip(mode);
                this.EnableAllMenuItems();
            }
        }

        /// <summary>
        /// Mirrors the failure path. A backup completion toast is gated by
        /// EnableUploadCompletePopup, a restore completion is always shown, and both allow the
        /// upgrade line.
        /// </summary>
        private void RemoveAndShowCompletedToolTip(ProgressMode mode)
        {
            if (tb.TrayToolTip != null)
            {
                tb.TrayToolTip.Visibility = Visibility.Hidden;
            }
            ToolTip toolTip = tb.TrayToolTip as ToolTip;
            if (toolTip != null)
            {
                toolTip.Content = null;
            }

            if (!Application.Current.MainWindow.IsVisible)
            {
                if (mode == ProgressMode.Backup)
                {
                    // Backup is done and notify the completion of preference setting is set
                    if (_viewModel.EnableUploadCompletePopup)
                    {
                        this.NotifyBackupOrRestoreAction(
                            UI.Resources.Resources.Backup + " " + UI.Resources.Resources.Notification_Completed,
                            NotifyHelper.GetCompletedText(mode),
                            true);
                    }
                }
                else
                {
                    this.NotifyBackupOrRestoreAction(
                        UI.Resources.Resources.Restore + " " + UI.Resources.Resources.Notification_Completed,
                        NotifyHelper.GetCompletedText(mode),
                        true);
                }
            }

            tb.ToolTipText = UI.Resources.Resources.Application_Title;
        }

        // Called wen tool tip in about to pop up
        private void InitBalloon(object sender, RoutedEventArgs e)
        {
            // The hover is a Balloon only after a progress start has set one. Its detail then gets
            // the current progress text each time this runs.
            Balloon balloon = tb.TrayToolTip as Balloon;
            if (balloon != null)
            {
                balloon.DetailText = NotifyHelper.GetProgressText();
            }
        }

        /// <summary>
        /// Same settings as CreateBackupProgressHover: a refresh icon and no buttons. The text is
        /// filled in later by ShowProgressBalloon and InitBalloon.
        /// </summary>
        private Balloon CreateRestoreProgressHover()
        {
            Balloon hover = new Balloon
                                {
                                    ImageType = IconType.Refresh, 
                                    HasSecondaryButton = false, 
                                    HasPrimaryButton = false
                                };
            return hover;
        }

        private Balloon CreateBackupProgressHover()
        {
            Balloon hover = new Balloon();
            hover.ImageType = IconType.Refresh;
            hover.HasSecondaryButton = hover.HasPrimaryButton = false;
            return hover;
        }

        /// <summary>
        /// Lets the progress handlers call from any thread. The toast itself is always built and
        /// shown on the UI thread.
        /// </summary>
        private void NotifyBackupOrRestoreAction(string header, string detail, bool showUpgrade)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background, new Action(() => { this.ShowBackupOrRestoreActionToast(header, detail, showUpgrade); }));
            }
            else
            {
                this.ShowBackupOrRestoreActionToast(header, detail, showUpgrade);
            }
        }

        private void ShowBackupOrRestoreActionToast(string header, string detail, bool showUpgrade)
        {
            // Formatted with DaysLeft every time but used only when the upgrade branch below
            // applies.
            string upgradeTextInfo =
                    string.Format(UI.Resources.Resources.MainWindow_OfferHeader_CollapsedOfferText, this.DaysLeft);
            Balloon b = new Balloon(header, detail, IconType.Refresh);
            b.ImageType = IconType.Refresh;
            b.HasSecondaryButton = true;
            b.HasPrimaryButton = false;
            b.SecondaryButtonText = UI.Resources.Resources.Dismiss;
            b.OnSecondaryButtonClicked += this.HideBalloon;

            // Needs both conditions. A started toast passes false, and a user who is not in trial
            // gets only the Dismiss button.
            if (showUpgrade && IsUserInTrial)
            {
                b.DetailText = b.DetailText + Environment.NewLine + upgradeTextInfo;
                b.HasPrimaryButton = true;
                b.PrimaryButtonText = UI.Resources.Resources.Notification_UpgradeToday;
                b.OnPrimaryButtonClicked += this.UpgradeToday;
            }

            tb.ShowCustomBalloon(b, PopupAnimation.Scroll, DisplayTime);
        }

        private void OpenApplication(object sender, RoutedEventArgs e)
        {
            // Hard cast: this assumes the application's main window is a MainWindow. UpgradeToday
            // also calls this with null arguments.
            MainWindow win = (MainWindow) Application.Current.MainWindow;
            win.OpenApplicationFromSysTray();
        }

        private void OnTaskTrayBackupNowClick(object sender, RoutedEventArgs e)
        {
            BackupNow();
        }

        private void OnTaskTrayRetrieveClick(object sender, RoutedEventArgs e)
        {
            MainWindow win = (MainWindow) Application.Current.MainWindow;
            win.OpenApplicationFromSysTray();
        }

        /// <summary>
        /// Ignored unless the context is in Backup state. The cancel call is posted to the
        /// dispatcher, while a worker waits for protocol activity to stop before
        /// CancelBackupFinished runs.
        /// </summary>
        private void OnTaskTrayCancelBackupClick(object sender, RoutedEventArgs e)
        {
            if (_context.CurrentState == ApplicationState.Backup)
            {
                BackupService service = BackupService.Instance;
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(service.CancelBackup));
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += WaitForBackupCancelToFinish;
                worker.RunWorkerCompleted += CancelBackupFinished;
                worker.RunWorkerAsync();
            }
        }

        private void WaitForBackupCancelToFinish(object sender, DoWorkEventArgs e)
        {
            IAgentServiceApi serviceAPI = SoapAgentServiceApi.GetInstance();

            // Polls every 500 ms and keeps looping while the service reports any protocol activity
            // in progress.
            while (serviceAPI.isAnyProtocolActivityInProgress())
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Calls _context.CancelBackup only after the wait finished without an error. If the
        /// polling threw, it only logs a warning.
        /// </summary>
        protected void CancelBackupFinished(
            object sender,
            RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || 
                e.Cancelled)
            {
                Log.Warn("Failed to cancel the backup from sys tray menu.");
                return;
            }

            _context.CancelBackup();
            return;
        }

        /// <summary>
        /// Brings the main window up if it is hidden. The login wait then runs on a worker, so the
        /// UI thread is not blocked while credentials are fetched.
        /// </summary>
        private void OnTaskTrayViewSettingsClick(object sender, RoutedEventArgs e)
        {
            MainWindow win = (MainWindow)Application.Current.MainWindow;
            if (win != null)
            {
                if (!win.IsVisible)
                {
                    win.OpenApplicationFromSysTray();
                }
            }

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += ViewSettingsWorkerDoWork;
            worker.RunWorkerAsync();
        }

        private void ViewSettingsWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            _context.WaitForInitialLogin();
            _context.GetCredentials(true,null,null, true);
            // Posted back to the application dispatcher because the settings window must be
            // created on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(ViewSettingsHandler));
        }

        private void ViewSettingsHandler()
        {
            // The state is read when the handler runs, not at click time, so a restore that
            // started meanwhile suppresses the dialog.
            if (_context.CurrentState != ApplicationState.Restore)
            {
                SettingsWindow settingsWindow = new SettingsWindow
                                                    {
                                                        ShowInTaskbar = false, 
                                                        Owner = Application.Current.MainWindow, 
                                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                                    };
                settingsWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Raised by OnBackupMissed. The history call runs on the calling thread, and only the
        /// balloon is marshaled to the UI thread.
        /// </summary>
        private void ShowMissedBackupNotifications()
        {
            if (_viewModel.EnableWarnOnNoBackupFor7Days)
            {
                CNSBackupDates backupDates = _serviceApi.GetBackupDates();
                bool showSevenDayMissed = false;

                if (backupDates != null && backupDates.dateArray != null)
                {
                    // Takes the last entry in array order whose status is complete, failed or
                    // failed-with-files. Other statuses are ignored, so a failed run also counts
                    // as the last backup.
                    CNSBackupDateStatus lastBackup =
                        backupDates.dateArray.LastOrDefault(
                            date =>
                            date.status == BACKUPSTATUS.CBS_COMPLETE ||
                            date.status == BACKUPSTATUS.CBS_FAILED ||
                            date.status == BACKUPSTATUS.CBS_FAILED_WITH_FILES);

                    if (lastBackup != null)
                    {
                        DateTime backupDate = TdateConverter.FromTdate(lastBackup.date);
                        // For example, a last finished backup ten days ago gives 10 > 7 and the
                        // warning is shown, while exactly seven days does not. No history, or no
                        // finished entry, shows nothing.
                        if (((DateTime.Now - backupDate).TotalDays > 7))
                        {
                            showSevenDayMissed = true;
                        }
                    }
                }

                if (showSevenDayMissed)
                {
                    if (!this.Dispatcher.CheckAccess())
                    {
                        this.Dispatcher.BeginInvoke(
                            DispatcherPriority.Background,
                            new Action(this.CreateAndShowMissedBackupNotification));
                    }
                    else
                    {
                        this.CreateAndShowMissedBackupNotification();
                    }
                }
            }
        }

        /// <summary>
        /// The primary button starts BackupNow and the secondary button dismisses.
        /// </summary>
        private void CreateAndShowMissedBackupNotification()
        {
            Balloon b = new Balloon(UI.Resources.Resources.Notification_MissedBackup, UI.Resources.Resources.Notification_MissedBackupDetail, IconType.Alert);
            b.HasSecondaryButton = b.HasPrimaryButton = true;
            b.SecondaryButtonText = UI.Resources.Resources.Dismiss;
            b.PrimaryButtonText = UI.Resources.Resources.Notification_BackupNow;

            b.OnSecondaryButtonClicked += this.HideBalloon;
            b.OnPrimaryButtonClicked += this.BackupNow;

            tb.ShowCustomBalloon(b, PopupAnimation.Scroll, DisplayTime);
        }

        /// <summary>
        /// Shared by the tray menu and the "Backup now" buttons on the toasts.
        /// </summary>
        private void BackupNow()
        {
            try
            {
                if (_context.CanBackup())
                {
                    if (_context.Backup())
                    {
                        _progressController.StartProgress(ProgressMode.Backup);
                    }
                    else
                    {
                        NotificationControl.Log.Error("Soap backup call failed");
                        // Reported through the context rather than as a toast here.
                        _context.BackupFailed();
                    }
                }
                else
                {
                    NotificationControl.Log.Warn("Can not start backup.  There may be another backup or restore running.");
                    // When CanBackup is false for a reason other than a running backup, such as a
                    // restore, this only logs and shows no dialog.
                    if (_context.CurrentState == ApplicationState.Backup)
                    {
                        MessageUtil.ShowError(
                            null, UI.Resources.Resources.Error, UI.Resources.Resources.Error_BackupInProgress);
                    }
                }
            }
            catch (Exception ex)
            {
                NotificationControl.Log.Warn("Exception while trying to run backup. " + ex.Message);
                _context.BackupFailed();
            }

            // Runs whatever the outcome above, so a visible main window is asked to show upload
            // progress even when no backup started.
            MainWindow win = Application.Current.MainWindow as MainWindow;
            if (win != null && win.IsVisible)
            {

                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.BeginInvoke(
                        DispatcherPriority.Background,
                        new Action(win.ShowUploadProgress));
                }
                else
                {
                    win.ShowUploadProgress();
                }
            }
        }

        /// <summary>
        /// Hides the balloon and opens the main window straight away. The worker then waits for
        /// login and credentials before the payment window is opened.
        /// </summary>
        private void UpgradeToday()
        {
            this.HideBalloon();
            this.OpenApplication(null, null);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += this.UpgradeTodayWorkerDoWork;
            worker.RunWorkerAsync();
        }

        private void UpgradeTodayWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            _context.WaitForInitialLogin();
            _context.GetCredentials(true,null,null, true);
            Application.Current.Dispatcher.BeginInvoke(new Action(this.UpgradeTodayHandler));
        }

        private void UpgradeTodayHandler()
        {
            // The payment window's parent is the Window found above this control. The offers are
            // refreshed after the call returns.
            Window parentWindow = this.TryFindParent<Window>();
            PaymentWindow.OpenPaymentWindow(parentWindow, true, false);
            MainWindow win = (MainWindow)Application.Current.MainWindow;
            win.RefreshOffers();
        }

        /// <summary>
        /// Public, thread-safe entry for the upgrade-now balloon, used by
        /// CheckAndShowUpgradeNotification.
        /// </summary>
        public void ShowUpgradeNow()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                        DispatcherPriority.Background,
                        new Action(this.CreateAndShowUpgradeNowNotification));
            }
            else
            {
                this.CreateAndShowUpgradeNowNotification();
            }
        }

        private void CreateAndShowUpgradeNowNotification()
        {
            // A positive DaysLeft, such as 3, gives the formatted days-left text. Zero or a
            // negative value gives the trial-expired text instead.
            string upgradeTextInfo =
                DaysLeft > 0 ?
                string.Format(UI.Resources.Resources.MainWindow_OfferHeader_CollapsedOfferText, this.DaysLeft)
                : UI.Resources.Resources.SubscriptionPlan_TrialExpired;

            Balloon b = new Balloon { ImageType = IconType.Alert };
            b.HasSecondaryButton = b.HasPrimaryButton = true;
            b.SecondaryButtonText = UI.Resources.Resources.Dismiss;
            b.PrimaryButtonText = UI.Resources.Resources.Notification_UpgradeNow;

            b.OnSecondaryButtonClicked += this.HideBalloon;
            b.OnPrimaryButtonClicked += this.UpgradeToday;
            b.DetailText = upgradeTextInfo;
            b.InfoText = UI.Resources.Resources.Notification_UpgradeToday;

            tb.ShowCustomBalloon(b, PopupAnimation.Scroll, NotificationControl.TrialUpgradeDisplayTime);
        }

        /// <summary>
        /// The prompt appears only when none of these hold: a welcome shown, the first UI load, an
        /// active subscription, or a trial check never recorded (DateTime.MinValue).
        /// </summary>
        public void CheckAndShowUpgradeNotification()
        {
            if (!(
                    _context.DisplayWelcome ||
                    AgentGlobalSettings.FirstTimeLoadingUI == true ||
                    AgentGlobalSettings.RemoveOfferHeaderBecauseSubscriptionActive == true ||
                    AgentGlobalSettings.LastTrialCheck == DateTime.MinValue))
            {
                this.IsUserInTrial = true;
                // Fills DaysLeft before ShowUpgradeNow, because the balloon text is built from it.
                this.DaysLeft =
                    FreeTrialOfferViewModel.CalculateDaysRemaining(
                        AgentGlobalSettings.TrialStartDate, AgentGlobalSettings.TrialEndDate);
                this.ShowUpgradeNow();
            }
        }

        private void OnTaskTrayHelpClick(object sender, RoutedEventArgs e)
        {
            // Each click opens a new modeless window.
            HelpWindow helpWindow = new HelpWindow(string.Empty);
            helpWindow.Show();
        }

        private void OnTaskTrayAboutClick(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow();
            about.Show();
        }

        /// <summary>
        /// Cancel is enabled only here, and EnableAllMenuItems disables it again when the progress
        /// ends.
        /// </summary>
        private void DisableMenuItemsForBackup()
        {
            MenuItemBackupNow.IsEnabled = false;
            MenuItemCancelBackup.IsEnabled = true;
            MenuItemRetrieve.IsEnabled = false;
            MenuItemViewSettings.IsEnabled = false;
        }

        private void DisableMenuItemsForRestore()
        {
            MenuItemBackupNow.IsEnabled = false;
            MenuItemRetrieve.IsEnabled = false;
            MenuItemViewSettings.IsEnabled = false;
        }

        /// <summary>
        /// Only Backup Now is locked, and it comes back through EnableAllMenuItems.
        /// </summary>
        public void DisableMenuItemsForUIScan()
        {
            MenuItemBackupNow.IsEnabled = false;
        }

        /// <summary>
        /// Called after every success or failure. It restores the idle menu, where Cancel is
        /// disabled because nothing is running.
        /// </summary>
        public void EnableAllMenuItems()
        {
            MenuItemBackupNow.IsEnabled = true;
            MenuItemRetrieve.IsEnabled = true;
            MenuItemViewSettings.IsEnabled = true;
            MenuItemCancelBackup.IsEnabled = false;
        }
    }
}
