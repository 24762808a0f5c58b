/*
 * Shows a window that either starts a backup or attaches to one already running, displays its
 * progress, then reports the outcome. The constructor subscribes to the progress controller's
 * success and failure events, then calls ShowProgress or Upload. Both paths end in
 * ProcessUploadCompleted, which runs on the UI thread, swaps the progress control for the result
 * panel and unsubscribes, so each window shows one result. _state records whether an upload was
 * started; that decides whether the result comes from the agent's logs or from _lastErrorMessage,
 * how Cancel behaves and whether closing also closes the main window.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IxnoLia.Pages.History;
using IxnoLia.Pages.Restore;
using IxnoLia.UI.Controls.Progress;
using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Resources;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Message;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.UserLogs;
using log4net;
using Application = System.Windows.Application;

namespace IxnoLia.Pages.Backup
{
	public partial class UploadConfirmation : AutonomyWindow
	{
		/// <summary>
		/// Started is set only once a progress control is shown, so None after construction means
		/// no backup was started.
		/// </summary>
		private enum UploadState
		{
			None,
			Started,
			Canceled,
			CanceledAfterStart,
			Finished
		}

		private readonly ProgressController _progressController;
		private readonly ILog _log = LogManager.GetLogger(typeof(UploadConfirmation));
		private readonly AgentApplicationContext _context;
		private ProgressControl _progressControl;
		private UploadState _state = UploadState.None;
		/// <summary>
		/// Set by Upload when a backup cannot start, and shown as the result while _state is still
		/// None.
		/// </summary>
		private string _lastErrorMessage = string.Empty;
		/// <summary>
		/// Set only by UploadFailed; LockDownIfAccountExpired checks the account only after such a
		/// failure.
		/// </summary>
		private bool _backupFailed;

		private readonly BitmapImage _passImage = new BitmapImage(new Uri("pack://application:,,,/IxnoLia.UI.Presentation;component/Resources/Images/styleAlert_OK.png"));
		private readonly BitmapImage _failImage = new BitmapImage(new Uri("pack://application:,,,/IxnoLia.UI.Presentation;component/Resources/Images/styleAlert_Warning.png"));
		private readonly BitmapImage _warningImage = new BitmapImage(new Uri("pack://application:,,,/IxnoLia.UI.Presentation;component/Resources/Images/styleAlert_Warning.png"));

		public UploadConfirmation(BackupTreeControl backupControl, bool progressOnly)
		{
			InitializeComponent();

			if (DesignerProperties.GetIsInDesignMode(this))
				return;

			// Handlers are attached before any upload starts so that a completion event is not
			// missed; UnhookEventHandlers removes them.
			_progressController = ProgressController.GetInstance();
			_progressController.OnProgressSuccess += UploadSuccess;
			_progressController.OnProgressFailure += UploadFailed;
			_context = AgentApplicationContext.Instance;

			if (progressOnly)
				ShowProgress();
			else
				Upload();

			// An upload that did not start is reported here, as no progress will report it.
			if (_state == UploadState.None)
				UploadFailed(ProgressMode.Backup, 0);

			StateChanged += OnStateChanged;
		}

		/// <summary>
		/// Runs on any change to a non-minimized state, such as restoring after MinimizeWindow
		/// minimized both windows: the owner is shown again and a visible spinner restarts its
		/// animation.
		/// </summary>
		private void OnStateChanged(object sender, EventArgs eventArgs)
		{
			if (WindowState != WindowState.Minimized)
			{
				if (Owner != null)
					Owner.Show();

				if (_progressControl != null && _progressControl.ctrlSpinner.IsVisible)
					_progressControl.ctrlSpinner.StartAnimation();
			}
		}

		/// <summary>
		/// Attaches to a backup already running: unlike Upload it does not call Backup, it only
		/// starts progress tracking and shows the progress control.
		/// </summary>
		private void ShowProgress()
		{
			_progressController.StartProgress(ProgressMode.Backup);

			_progressControl = new ProgressControl(ProgressControl.ProgressMode.Upload, _progressController.BViewModel);
			ContentPanel.Children.Add(_progressControl);
			SuccessPanel.Visibility = Visibility.Collapsed;
			_state = UploadState.Started;
		}

		private void UploadSuccess(ProgressMode mode)
		{
			// Progress events can arrive off the UI thread; Invoke runs the completion on the UI
			// thread and waits for it to finish.
			if (!Dispatcher.CheckAccess())
			{
				_log.Debug("Calling with dispatcher : ProcessUploadCompleted");
				Dispatcher.Invoke(new Action(() => ProcessUploadCompleted(mode, true, String.Empty)));
			}
			else
			{
				ProcessUploadCompleted(mode, true, String.Empty);
			}
		}

		private void UploadFailed(ProgressMode mode, uint errorCode)
		{
			var errorMessage = string.Empty;
			_backupFailed = true;

			// Code 0, as the constructor passes, means no specific message, so the fallback shows
			// the generic Backup_Failed text.
			if (errorCode > 0)
			{
				errorMessage = ErrorMessage.GetErrorMessageFromCode(errorCode);
			}

			if (!Dispatcher.CheckAccess())
			{
				_log.Debug("Calling with dispatcher : ProcessUploadCompleted");
				Dispatcher.Invoke(new Action(() => ProcessUploadCompleted(mode, false, errorMessage)));
			}
			else
			{
				ProcessUploadCompleted(mode, false, errorMessage);
			}
		}

		private void ProcessUploadCompleted(ProgressMode mode, bool success, string errorMessage)
		{
			// Events for other progress modes are ignored and leave the handlers attached.
			if (mode.Equals(ProgressMode.Backup))
			{
				try
				{
					if (ContentPanel.Children.Contains(_progressControl))
						ContentPanel.Children.Remove(_progressControl);

					SuccessPanel.Visibility = Visibility.Visible;
					btnClose.Visibility = Visibility.Visible;
					btnCancel.Visibility = Visibility.Collapsed;

					try
					{
						// No backup was started, so there is no log entry to read and the message
						// set by Upload is shown.
						if (_state == UploadState.None)
						{
							SetImageSourceUsingDispatcher(imgResult, LogEvent.OutcomeImageType.Fail);
							lblSuccessMessage.Text = _lastErrorMessage;
							_state = UploadState.Finished;
						}
						else
						{
							_state = UploadState.Finished;
							// Any failure fetching or reading the logs, including no Backup event
							// being found, falls to the catch, which uses the success flag and
							// errorMessage instead.
							var agentService = SoapAgentServiceApi.GetInstance();
							var result = agentService.GetLogs();
							var logEvents = UserLogsFactory.DeserializeUserLogs(result);
							var backupEvent = logEvents.FindLast(le => le.EventName == "Backup");
							SetImageSourceUsingDispatcher(imgResult, backupEvent.ImageType);
							lblSuccessMessage.Text = backupEvent.Outcome;
						}
					}
					catch (Exception exc)
					{
						_log.Error("Could not parse the log event.", exc);

						if (success)
						{
							SetImageSourceUsingDispatcher(imgResult, LogEvent.OutcomeImageType.Pass);
							lblSuccessMessage.Text = UI.Resources.Resources.Backup_Success;
							_state = UploadState.Finished;
						}
						else
						{
							SetImageSourceUsingDispatcher(imgResult, LogEvent.OutcomeImageType.Fail);
							lblSuccessMessage.Text = String.IsNullOrEmpty(errorMessage) ? UI.Resources.Resources.Backup_Failed : errorMessage;
							_state = UploadState.Finished;
						}
					}
				}
				finally
				{
					// Handlers are removed whatever the outcome, so later progress events cannot
					// overwrite the shown result.
					UnhookEventHandlers();
				}
			}
		}

		private void SetImageSourceUsingDispatcher(Image image, LogEvent.OutcomeImageType imageType)
		{
			try
			{
				_log.Debug("Getting image of type: " + imageType);
				// Runs on the image's own dispatcher; a failure is only logged and leaves the
				// previous image in place.
				image.Dispatcher.Invoke(new Action(() => image.Source = GetImage(imageType)));
			}
			catch (Exception exc)
			{
				_log.Warn("Could not set the image even with using dispatcher. Error: " + exc.Message);
			}
		}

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
				// Values other than the three listed also get the warning image.
				default:
					return _warningImage;
			}
		}

		public void Upload()
		{
			// When a backup cannot start, the message is chosen by the operation already running;
			// _state stays None and the constructor reports the failure.
			if (_context.CanBackup())
			{
				try
				{
					// Backup returning false or throwing also leaves _state at None, so the
					// constructor shows _lastErrorMessage as the result.
					if (_context.Backup())
					{
						_progressController.StartProgress(ProgressMode.Backup);

						_progressControl = new ProgressControl(ProgressControl.ProgressMode.Upload, _progressController.BViewModel);
						SuccessPanel.Visibility = Visibility.Collapsed;
						ContentPanel.Children.Add(_progressControl);
						_state = UploadState.Started;
					}
					else
					{
						_log.Error("Soap backup call failed");
						_lastErrorMessage = UI.Resources.Resources.UploadConfirmation_Upload_Failed;
						_context.BackupFailed();
					}
				}
				catch (Exception ex)
				{
					_log.Warn("Exception while trying to run backup. " + ex.Message);
					_lastErrorMessage = UI.Resources.Resources.UploadConfirmation_Upload_Failed;
					_context.BackupFailed();
				}
			}
			else
			{
				_log.Warn("Can not start backup.  There may be another backup or restore running.");

				if (_context.CurrentState == ApplicationState.Backup)
				{
					_lastErrorMessage = UI.Resources.Resources.UploadConfirmation_Error_Another_Upload_In_progress;
					_context.BackupFailed();
				}
				else if (_context.CurrentState == ApplicationState.Restore)
				{
					_lastErrorMessage = UI.Resources.Resources.UploadConfirmation_Upload_Restore_In_Progress;
					_context.BackupFailed();
				}
			}
		}

		private void BtnCancelClick(object sender, RoutedEventArgs e)
		{
			// Unhooked first so that a completion event arriving during the cancel does not
			// replace the canceling status.
			UnhookEventHandlers();

			if (_state == UploadState.Started)
			{
				_state = UploadState.CanceledAfterStart;
				var backupService = BackupService.Instance;
				// Cancel in a different thread so that the UI doesn't freeze up.
				Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(backupService.CancelBackup));
				// The worker waits off the UI thread for transfers to stop, and CancelFinished
				// then runs back on the UI thread.
				var worker = new BackgroundWorker();
				worker.DoWork += WaitForCancelToFinish;
				worker.RunWorkerCompleted += CancelFinished;
				worker.RunWorkerAsync();
				_progressControl.lblStatus.Text = UI.Resources.Resources.UploadProgress_Canceling_backup;
				btnCancel.IsEnabled = false;
			}
			else
			{
				// Nothing was started, so the window just closes; with _state no longer Started,
				// OnClosing leaves the main window open.
				_state = UploadState.Canceled;
				Close();
			}
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			UnhookEventHandlers();
			LockDownIfAccountExpired();

			// Still Started means the window was closed while the backup ran without using Cancel,
			// so the main window closes as well.
			if (_state == UploadState.Started)
				Application.Current.MainWindow.Close();
		}

		private void LockDownIfAccountExpired()
		{
			var context = (AgentApplicationContext)UI.Source.ApplicationContext.Instance;

			if (_backupFailed && context.CurrentState != ApplicationState.Recover)
			{
				IAgentServiceApi backupService = SoapAgentServiceApi.GetInstance();
				if (backupService.IsAccountExpired())
				{
					context.CancelAccount();
				}
			}
		}

		private void BtnClose_OnClick(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public void UnhookEventHandlers()
		{
			_progressController.OnProgressSuccess -= UploadSuccess;
			_progressController.OnProgressFailure -= UploadFailed;
		}

		private void MinimizeWindow(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;

			if (Owner != null)
			{
				Owner.WindowState = WindowState.Minimized;
				Owner.ShowInTaskbar = true;
			}
		}

		private void LnkViewDetailsClick(object sender, RoutedEventArgs e)
		{
			var historyWindow = new HistoryWindow(HistoryWindow.HistoryMode.LastBackup)
			{
				Owner = Application.Current.MainWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				ShowInTaskbar = false
			};

			// This window closes first; the history dialog then blocks until it is dismissed.
			Close();
			historyWindow.ShowDialog();
		}

		private void WaitForCancelToFinish(object sender, DoWorkEventArgs e)
		{
			IAgentServiceApi service = SoapAgentServiceApi.GetInstance();
			// Status is fetched once before polling; its result is not used here.
			service.GetTransferStatus();
			// Polls every 500 ms until the agent reports no protocol activity, with no time limit.
			while (service.isAnyProtocolActivityInProgress())
			{
				Thread.Sleep(500);
			}
		}

		protected void CancelFinished(object sender, RunWorkerCompletedEventArgs e)
		{
			// An exception during the wait, or a cancelled worker, shows the failure result;
			// otherwise the context records the cancel and the window closes.
			if (e.Error != null || e.Cancelled)
			{
				_log.Warn("Failed to cancel the backup.");
				ProcessUploadCompleted(ProgressMode.Backup, false, String.Empty);
			}
			else
			{
				_context.CancelBackup();
				Close();
			}
		}
	}

}
