/*
 * Confirms a file restore, runs it and shows its outcome in one window. In normal mode a
 * background worker fetches the selection summary and checks the restore path, and the completion
 * handler picks which panel to show and whether OK is enabled. OK sends the path choice to the
 * agent service, starts the restore through the application context and swaps in a progress
 * control. Success and failure events from the progress controller are marshalled to the UI thread
 * and end in ProcessRestoreCompleted, which reads the latest "Retrieve" log event for the result.
 * _state records how far the restore got, and that decides what cancelling and closing do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxnoLia.Pages.History;
using IxnoLia.Pages.Restore.Model;
using IxnoLia.UI.Controls.Progress;
using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.UserLogs;
using System.Windows.Media.Imaging;
using log4net;
using Utils = IxnoLia.UI.Source.Utils;

namespace IxnoLia.Pages.Restore
{
    /// <summary>
    /// Interaction logic for Confirmation.xaml
    /// </summary>
    public partial class Confirmation : LorronoWindow
    {
        #region States
        /// <summary>
        /// None until ShowProgress sets Started; the cancel button sets Canceled or
        /// CanceledAfterStart, and ProcessRestoreCompleted sets Finished.
        /// </summary>
        private enum RestoreState
        {
            None = 0,
            Started,
            Canceled,
            CanceledAfterStart,
            Finished,
        };

        #endregion

        #region Private Variables
        private readonly IAgentServiceApi _serviceApi;
        private readonly RetrieveService _retrievalService;
        private readonly ProgressController _progressController;
        private readonly AgentApplicationContext _context;
        /// <summary>
        /// Only assigned when the window is not in progress-only mode, so every use of it is
        /// guarded by _progressOnlyDisplayed or happens on a path that mode never reaches.
        /// </summary>
        private readonly IRestore _restoreControl;
        private ProgressControl _progressControl;
        private readonly bool _progressOnlyDisplayed;
        /// <summary>
        /// These three flags are written on the worker thread and read on the UI thread after the
        /// worker completes; they stay false if the service returns no summary.
        /// </summary>
        private bool _doesOriginalDriveExist;
        private bool _pathTooLongForRestore;
        private bool _filesOrFolderSelected;//To indicate whether files or folder is selected
        private RestoreState _state = RestoreState.None;
        private readonly BackgroundWorker _backgroundWorker = new BackgroundWorker(); //For parsing the selections in background
        /// <summary>
        /// The fail and warning outcomes load the same image resource.
        /// </summary>
        private readonly BitmapImage _passImage = new BitmapImage(new Uri("pack://application:,,,/IxnoLia.UI.Presentation;component/Resources/Images/styleAlert_OK.png"));
        private readonly BitmapImage _failImage = new BitmapImage(new Uri("pack://application:,,,/IxnoLia.UI.Presentation;component/Resources/Images/styleAlert_Warning.png"));
        private readonly BitmapImage _warningImage = new BitmapImage(new Uri("pack://application:,,,/IxnoLia.UI.Presentation;component/Resources/Images/styleAlert_Warning.png"));
        #endregion

        #region Constructors
        /// <summary>
        /// InitializeComponent runs before the design-mode check so the designer still gets the
        /// visual tree, but no service singletons or event hooks are set up there.
        /// </summary>
        public Confirmation(IRestore restore, bool progressOnly)
        {
            _progressOnlyDisplayed = progressOnly;
            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }
            _serviceApi = SoapAgentServiceApi.GetInstance();
            _retrievalService = RetrieveService.Instance;
            _progressController = ProgressController.GetInstance();
            // Subscribed before ShowProgress can start progress, so a completion event cannot be
            // missed; UnhookEventHandlers removes them again.
            _progressController.OnProgressSuccess += RestoreSuccess;
            _progressController.OnProgressFailure += RestoreFailed;
            _context = AgentApplicationContext.Instance;
            if (progressOnly)
            {
                ShowProgress();
            }
            else
            {
                _restoreControl = restore;
                _backgroundWorker.DoWork += AnalyzeRetrieveFilesAsync;
                _backgroundWorker.RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
                // The worker is started on the UI thread, so BackgroundWorkerRunWorkerCompleted
                // runs back on that thread and may touch controls.
                _backgroundWorker.RunWorkerAsync();
            }
            StateChanged += OnStateChanged;

        }

        /// <summary>
        /// Undoes MinimizeWindow: when the window comes back from minimized, the owner is shown
        /// again and the spinner animation is restarted if the spinner is visible.
        /// </summary>
        private void OnStateChanged(object sender, System.EventArgs eventArgs)
        {
            if (WindowState != WindowState.Minimized)
            {
                if (Owner != null)
                {
                    Owner.Show();
                }
                if (_progressControl != null && _progressControl.ctrlSpinner.IsVisible)
                {
                    _progressControl.ctrlSpinner.StartAnimation();
                }
            }
        }

        #endregion


        /// <summary>
        /// Runs on the worker thread and touches no controls; an exception thrown here reaches the
        /// completion handler as e.Error.
        /// </summary>
        private void AnalyzeRetrieveFilesAsync(object sender, DoWorkEventArgs e)
        {
            var selectionStatus = _serviceApi.GetRestoreFileSelectionSummary();
            if (selectionStatus != null)
            {
                _filesOrFolderSelected = selectionStatus.nFilesSelected != 0;
                _doesOriginalDriveExist = _restoreControl.DoesRestorePathDriveExist();
                _pathTooLongForRestore = _restoreControl.IsRestorePathTooLong();
            }

            // Null when the service returned no summary, which the completion handler treats as
            // nothing to display.
            e.Result = selectionStatus;
        }

        /// <summary>
        /// Shows the first problem found, in the order no files, missing drive, path too long. For
        /// example, zero files on a missing drive shows only the no-files message. Any problem
        /// disables OK until a valid alternate folder is chosen.
        /// </summary>
        private void BackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WaitingPanel.Visibility = Visibility.Collapsed;
            if (e.Error != null)
            {
                _log.Error("Could not read the restore selections.", e.Error);
                ErrorMessage.Text = UI.Resources.Resources.Confirmation_Retrieve_Failed;
                ErrorMessagePanel.Visibility = Visibility.Visible;
                btnOk.IsEnabled = false;
                return;
            }
            HeaderPanel.Visibility = Visibility.Visible;
            var selectionStatus = e.Result as CNSSelectionStatus;
            if (selectionStatus != null)
            {
                // Formats the count with the application's current culture and the byte total
                // through FileSizeFormatter.
                lblNumberOfFiles.Text = selectionStatus.nFilesSelected.ToString(_context.CurrentCulture);
                lblSizeOfFiles.Text = Utils.FileSizeFormatter.Format(selectionStatus.nSizeSelected);
                if (!_filesOrFolderSelected)
                {
                    ErrorMessage.Text = UI.Resources.Resources.Restore_Confirmation_NoFilesSelected;
                    ErrorMessagePanel.Visibility = Visibility.Visible;
                    SelectionPanel.Visibility = Visibility.Collapsed;
                    btnOk.IsEnabled = false;
                }
                else if (!_doesOriginalDriveExist)
                {
                    ErrorMessage.Text = UI.Resources.Resources.Restore_Confirmation_NonExistentDrive;
                    ErrorMessagePanel.Visibility = Visibility.Visible;
                    // The folder picker is shown for drive and path problems because BtnOkClick
                    // then sends AlternateFolderPath to the service.
                    SelectFolderPanel.Visibility = Visibility.Visible;
                    SelectionPanel.Visibility = Visibility.Collapsed;
                    btnOk.IsEnabled = false;
                }
                else if (_pathTooLongForRestore)
                {
                    ErrorMessage.Text = UI.Resources.Resources.Restore_Confirmation_TooLongPath;
                    ErrorMessagePanel.Visibility = Visibility.Visible;
                    SelectFolderPanel.Visibility = Visibility.Visible;
                    SelectionPanel.Visibility = Visibility.Collapsed;
                    btnOk.IsEnabled = false;
                }
                else
                {
                    SelectionPanel.Visibility = Visibility.Visible;
                    ErrorMessagePanel.Visibility = Visibility.Collapsed;
                    SelectFolderPanel.Visibility = Visibility.Collapsed;
                }
                if (selectionStatus.nFilesSelected == 0)
                {
                    btnOk.IsEnabled = false;
                }
            }
        }

        #region On Back and Download Events

        // Local for ease of logging
        private readonly ILog _log = LogManager.GetLogger(typeof(Confirmation));
        /// <summary>
        /// Holds the message for a restore that never started; ProcessRestoreCompleted shows it
        /// when _state is still None.
        /// </summary>
        private string _lastErrorMessage = string.Empty;

        /// <summary>
        /// Progress events may arrive on a worker thread. Dispatcher.Invoke blocks until the UI
        /// thread has run ProcessRestoreCompleted, so the handler does not return before the window
        /// is updated.
        /// </summary>
        private void RestoreSuccess(ProgressMode mode)
        {
            if (!Dispatcher.CheckAccess())
            {
                _log.Debug("Calling with dispatcher : ProcessRestoreCompleted");
                Dispatcher.Invoke(new Action(() => ProcessRestoreCompleted(mode, true)));
                return;
            }

            ProcessRestoreCompleted(mode, true);
        }
 
        private void RestoreFailed(ProgressMode mode, uint errorCode)
        {
            if (!Dispatcher.CheckAccess())
            {
                _log.Debug("Calling with dispatcher : ProcessRestoreCompleted");
                Dispatcher.Invoke(new Action(() => ProcessRestoreCompleted(mode, false)));
                return;
            }

            ProcessRestoreCompleted(mode, false);
        }

        /// <summary>
        /// Acts only on Retrieve progress. Other modes are ignored, and the handlers stay hooked
        /// for them. The finally block unhooks both handlers, so a later event cannot run this
        /// twice.
        /// </summary>
        private void ProcessRestoreCompleted(ProgressMode mode, bool success)
        {
            if (mode.Equals(ProgressMode.Retrieve))
            {
                try
                {
                    if (!_progressOnlyDisplayed)
                    {
                        _restoreControl.ClearSelections();
                    }
                    // Also called when a started restore is cancelled.
                    _retrievalService.PrepareRetrieve();
                    if (ContentPanel.Children.Contains(_progressControl))
                    {
                        ContentPanel.Children.Remove(_progressControl);
                    }

                    SuccessPanel.Visibility = Visibility.Visible;
                    btnClose.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Collapsed;

                    // Catch any problems with this. If a parsing error or file locking issue occurs the restore 
                    // operation should still report success if that's downloaded the file.
                    try
                    {
                        // Still None means ShowProgress never ran, so this is a failure to start
                        // and the stored message is shown instead of a log entry.
                        if (_state == RestoreState.None)
                        {
                            HideOptionPanels();
                            SuccessPanel.Visibility = Visibility.Visible;
                            btnOk.Visibility = Visibility.Collapsed;
                            lnkViewDetailsText.Visibility = Visibility.Collapsed;
                            SetImageSourceUsingDispatcher(imgResult, LogEvent.OutcomeImageType.Fail);
                            lblSuccessMessage.Text = _lastErrorMessage;
                            _context.RestoreFailed();
                            _state = RestoreState.Finished;
                        }
                        else
                        {
                            var soapAgentServiceApi = SoapAgentServiceApi.GetInstance();
                            string logsXml = soapAgentServiceApi.GetLogs();
                            var userLogs = UserLogsFactory.DeserializeUserLogs(logsXml);

                            // Takes the most recent "Retrieve" entry. If there is none, FindLast
                            // returns null and the next line throws, which lands in the catch
                            // below.
                            var restore = userLogs.FindLast(le => le.EventName == "Retrieve");

                            SetImageSourceUsingDispatcher(imgResult, restore.ImageType);

                            lblSuccessMessage.Text = restore.Outcome;
                            _context.RestoreComplete();
                            _state = RestoreState.Finished;
                        }
                    }
                    catch (Exception e)
                    {
                        // Falls back to the success flag from the progress event, so the window
                        // still ends in Finished with a pass or fail result when the logs cannot
                        // be read.
                        _log.Error("Could not parse the log event.", e);
                        // average case: I just need something to with the ui, there will always be an event
                        if (success)
                        {
                            SetImageSourceUsingDispatcher(imgResult, LogEvent.OutcomeImageType.Pass);
                            lblSuccessMessage.Text = UI.Resources.Resources.Restore_Success;
                            _context.RestoreComplete();
                            _state = RestoreState.Finished;
                        }
                        else
                        {
                            SetImageSourceUsingDispatcher(imgResult, LogEvent.OutcomeImageType.Fail);
                            lblSuccessMessage.Text = UI.Resources.Resources.Restore_Failed;
                            _context.RestoreFailed();
                            _state = RestoreState.Finished;
                        }
                    }
                }
                finally
                {
                    UnhookEventHandlers();
                }
            }
        }

        /// <summary>
        /// Invokes on the image's own dispatcher. Any exception is only logged as a warning, so the
        /// caller still sets the outcome text and state.
        /// </summary>
        private void SetImageSourceUsingDispatcher(Image image, LogEvent.OutcomeImageType imageType)
        {
            try
            {
                _log.Debug("Getting image of type: " + imageType);

                image.Dispatcher.Invoke(new Action(() =>
                {
                    image.Source = GetImage(imageType);
                }));
            }
            catch (Exception ee)
            {
                _log.Warn("Could not set the image even with using dispatcher. Error: " + ee.Message);
            }
        }

        /// <summary>
        /// Values outside the three known outcomes fall back to the warning image.
        /// </summary>
        private BitmapImage GetImage(LogEvent.OutcomeImageType imageType)
        {
            switch (imageType)
            {
                case LogEvent.OutcomeImageType.Fail:
                    return _failImage;
                
                case LogEvent.OutcomeImageType.Pass:
                    return _passImage;
                
                case LogEvent.OutcomeImageType.Warning:
                    return _warningImage;
                
                default:
                    return _warningImage;
            }
        }
    
        #endregion

        /// <summary>
        /// Only acts when the context reports that a restore can start. A restore that cannot
        /// start, or fails to start, is routed to ProcessRestoreCompleted with _lastErrorMessage
        /// set while _state is still None, so it shows as a failed result.
        /// </summary>
        private void BtnOkClick(object sender, RoutedEventArgs e)
        {
            if (_context.CanRetrieve())
            {
                try
                {
                    // The too-long test comes first, so the alternate folder is used even when the
                    // original drive exists. The second argument is false here and true when the
                    // drive is missing.
                    if(_pathTooLongForRestore)
                    {
                        _serviceApi.SetAlternateRestorePath(AlternateFolderPath.Text,false);
                    }
                    else if(_doesOriginalDriveExist)
                    {
                        // An unchecked or null duplicate option gives false, so existing files are
                        // replaced.
                        _serviceApi.SetReplaceExisting(!rdDuplicate.IsChecked.GetValueOrDefault());
                    }
                    else
                    {
                        _serviceApi.SetAlternateRestorePath(AlternateFolderPath.Text, true);
                    }

                    // A false return means the context did not start the restore, and it is
                    // handled like the exception path below.
                    if (_context.Restore())
                    {
                        ShowProgress();
                    }
                    else
                    {
                        _log.Error("Soap exception for restore.");

                        _context.RestoreFailed();
                        _lastErrorMessage = UI.Resources.Resources.Confirmation_Retrieve_Failed;
                        ProcessRestoreCompleted(ProgressMode.Retrieve, false);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Exception while trying to run restore." + ex.Message);

                    _context.RestoreFailed();
                    _lastErrorMessage = UI.Resources.Resources.Confirmation_Retrieve_Failed;
                    ProcessRestoreCompleted(ProgressMode.Retrieve, false);
                }
            }
            else
            {
                // Only a running restore or backup produces a message; in any other state the
                // click does nothing further.
                _log.Warn("Can not start restore.  There may be another backup or restore running.");

                if (_context.CurrentState == ApplicationState.Restore)
                {
                    _log.Error("Restore in progress. Wait.");

                    _context.RestoreFailed();
                    _lastErrorMessage = UI.Resources.Resources.Confirmation_Error_Another_Restore_In_Progress;
                    ProcessRestoreCompleted(ProgressMode.Retrieve, false);
                }
                else if (_context.CurrentState == ApplicationState.Backup)
                {
                    var strText = UI.Resources.Resources.Confirmation_Error_Backup_In_Progress;
                    _log.Error(strText);
                    _context.RestoreFailed();
                    _lastErrorMessage = strText;
                    ProcessRestoreCompleted(ProgressMode.Retrieve, false);
                }
            }
        }

        /// <summary>
        /// StartProgress runs before the control is created because the control is bound to the
        /// controller's RViewModel. Setting Started makes cancelling and closing treat the restore
        /// as running.
        /// </summary>
        private void ShowProgress()
        {
            _progressController.StartProgress(ProgressMode.Retrieve);
            _progressControl = new ProgressControl(ProgressControl.ProgressMode.Restore, _progressController.RViewModel);
            HideOptionPanels();
            ContentPanel.Children.Add(_progressControl);
            _state = RestoreState.Started;
            btnOk.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Unhooks first so no completion event updates the window while it is closing. A started
        /// restore is also cancelled through the context before the window closes.
        /// </summary>
        private void BtnCancelClick(object sender, RoutedEventArgs e)
        {
            UnhookEventHandlers();
            if (_state == RestoreState.Started)
            {
                _state = RestoreState.CanceledAfterStart;
                _context.CancelRestore();
                _retrievalService.PrepareRetrieve();
                Close();
            }
            else
            {
                _state = RestoreState.Canceled;
                Close();
            }
        }

        /// <summary>
        /// Started means the user closed the window during progress, so the main window is closed
        /// too. After cancel-after-start or a finished restore, the restore view is reset, or in
        /// progress-only mode the main window is shown. In any other state only the handlers are
        /// removed.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_state == RestoreState.Started)
            {
                //From progress screen if user clicked on X then application should get closed.
                Application.Current.MainWindow.Close();
            }
            else if (_state == RestoreState.CanceledAfterStart || _state == RestoreState.Finished)
            {
                //Clear the second based selections as those are no longer valid now retrieve is started.
                if (!_progressOnlyDisplayed)
                {
                    _restoreControl.RefreshToBaseView();
                    _restoreControl.ClearSelections();
                }
                else
                {
                    Application.Current.MainWindow.Show();
                }
            }
            else
            {
                UnhookEventHandlers();
            }
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Safe to call more than once, because removing a delegate that is not subscribed leaves a
        /// C# event unchanged.
        /// </summary>
        public void UnhookEventHandlers()
        {
            _progressController.OnProgressSuccess -= RestoreSuccess;
            _progressController.OnProgressFailure -= RestoreFailed;
        }

        private void LnkViewDetailsClick(object sender, RoutedEventArgs e)
        {
            // The history window is owned by the main window rather than this one, so it outlives
            // Close and is then shown modally.
            var lastHistory = new HistoryWindow(HistoryWindow.HistoryMode.LastRestore)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            Close();
            lastHistory.ShowDialog();
        }

        #region WindowEvents

        /// <summary>
        /// The owner is minimized with this window and put in the taskbar so the application stays
        /// reachable; OnStateChanged shows it again.
        /// </summary>
        private void MinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            if (Owner != null)
            {
                Owner.WindowState = WindowState.Minimized;
                Owner.ShowInTaskbar = true;
            }
        }

        #endregion

        /// <summary>
        /// Get alternate folder for restoring files if original drive does not exists or
        /// File path is too long to restore.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectFolderPath(object sender, RoutedEventArgs e)
        {
            // Starts the browser at the user's Personal folder. Only an OK result changes
            // AlternateFolderPath and re-enables or disables OK.
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.ShowNewFolderButton = false;
            folderBrowserDialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                AlternateFolderPath.Text = folderBrowserDialog.SelectedPath;
                if (IsValidAlternatePath(AlternateFolderPath.Text))
                {
                    // Hides only the message text, not ErrorMessagePanel.
                    ErrorMessage.Visibility = Visibility.Hidden;
                    btnOk.IsEnabled = true;
                }
                else
                {
                    ErrorMessage.Visibility = Visibility.Visible;
                    ErrorMessage.Text = UI.Resources.Resources.Restore_Confirmation_NetworkDrive_NotAllowed;
                    btnOk.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Checks for Valid alternate path
        /// </summary>
        /// <param name="alternatePath"></param>
        /// <returns></returns>
        private bool IsValidAlternatePath(string alternatePath)
        {
            //Network address?
            bool isServerName = alternatePath.StartsWith(@"\");
            // A leading backslash, as in a network path such as \\server\share, is rejected. Any
            // other path is passed to FileUtil.DriveExist with the current drive list.
            if (isServerName)
            {
                return false;
            }
            IList<string> driveList = Utils.FileUtil.GetDrives();
            return Utils.FileUtil.DriveExist(alternatePath, driveList);
        }

        /// <summary>
        /// Collapses every panel except ContentPanel's own children, so the progress control or a
        /// single result panel can be shown alone.
        /// </summary>
        private void HideOptionPanels()
        {
            SelectionPanel.Visibility = Visibility.Collapsed;
            SelectFolderPanel.Visibility = Visibility.Collapsed;
            HeaderPanel.Visibility = Visibility.Collapsed;
            WaitingPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Collapsed;
            ErrorMessagePanel.Visibility = Visibility.Collapsed;
        }

    }
}
