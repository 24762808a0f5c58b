using System;
using System.ComponentModel;
using System.Runtime.Caching;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Shell;
using System.Windows.Threading;
using IxnoLia.Pages;
using IxnoLia.Pages.About;
using IxnoLia.Pages.Backup;
using IxnoLia.Pages.Help;
using IxnoLia.Pages.History;
using IxnoLia.Pages.Migration;
using IxnoLia.Pages.Payment;
using IxnoLia.Pages.Restore;
using IxnoLia.Pages.Settings;
using IxnoLia.Properties;
using IxnoLia.UI;
using IxnoLia.UI.Controls;
using IxnoLia.UI.Controls.CredentialControls.View;
using IxnoLia.UI.Controls.CredentialControls.ViewModel;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Controls.HeaderBar;
using IxnoLia.UI.Controls.NotifyIcon.Interop;
using IxnoLia.UI.Controls.Payment.ViewModel;
using IxnoLia.UI.Controls.Progress;
using IxnoLia.UI.Controls.QuickTips;
using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.AsyncHelpers;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Profile;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using log4net;
using System.Windows;
using Resources = IxnoLia.UI.Resources;

namespace IxnoLia
{
	public partial class MainWindow : AutonomyWindowCachedCredentials
	{
		private const string RestoreHelpContext = "1000";
		private const string BackupHelpContext = "1001";
		private WindowState _lastWindowState;
		private bool _exitApplication;

		private BackupService _backupService;
		private RetrieveService _retrieveService;
		private readonly HistoryViewModel _historyViewModel;
		private bool LoginPromptPending { get { return _credentialsLoginWindow != null; } }
		private bool LoginRequestPending { get { return LoginRequestQueued > 0; } }
		private int LoginRequestQueued { get; set; }

		private static readonly AgentApplicationContext AgentAppContext = AgentApplicationContext.Instance;

		private static readonly ILog Log = LogManager.GetLogger(typeof(MainWindow));
		private static readonly IBillingServiceApi BillingService = ZuoraBillingService.GetInstance();

		private bool InTray { get; set; }
		private PaymentRequestStatus CurrentPaymentRequestStatus { get; set; }
		private CredentialsLoginWindow _credentialsLoginWindow;
		private PleaseWaitPopupWindow _pleaseWaitPopupWindow;
		private bool _isProgressWindowActive;
		private bool isOfferOpenCacheForLayoutUpdated;
		private enum PaymentRequestStatus
		{
			/// <summary>
			/// The payment window still has not been requested
			/// </summary>
			NotRequested,

			/// <summary>
			/// The payment window is currently displayed
			/// </summary>
			InProgress, 

			/// <summary>
			/// The payment window has been displayed and closed
			/// </summary>
			Completed
		}

		public MainWindow()
		{
			InitializeComponent();

			//This adds the logic for handling events from the WCF service and allowing some some UI components to be later rendered
			if (DesignerProperties.GetIsInDesignMode(this))
			{
				return;
			}
			InitializeCachingEventHandlers();

			var progressController = ProgressController.GetInstance();

			DisplayTaskBarItem();

			//Always start in the restore view
			restoreExplorer.Visibility = Visibility.Visible;

			AgentAppContext.OnBackupSuccess += OnBackupCompletedUseDispatcher;
			AgentAppContext.OnBackupFailed += OnBackupCompletedUseDispatcher;
			AgentAppContext.OnBackupCanceled += OnBackupCompletedUseDispatcher;

			AgentAppContext.OnAccountCanceledOrExpired += OnAccountCanceledOrExpired;

			AgentAppContext.OnStartWaiting += OnStartWaiting;
			AgentAppContext.OnStopWaiting += OnStopWaiting;
			AgentAppContext.OnShutdown += OnShutdown;

			buttonSettings.Click += ButtonSettingsClick;
			buttonHelp.Click += buttonHelp_Click;

			backupExplorer.OnProgressWindowActive += OnProgressWindowActive;
			restoreExplorer.OnProgressWindowActive += OnProgressWindowActive;

			CurrentPaymentRequestStatus = PaymentRequestStatus.NotRequested;

			_historyViewModel = new HistoryViewModel();
			backupExpander.DataContext = _historyViewModel;
			Loaded += MainWindowLoaded;
			ContentRendered += MainWindowContentRendered;
			MouseDown += delegate
			{
				try
				{
					this.DragMove();
				}
				catch (Exception e)
				{
					Log.Warn("Exception during mouse down event in main window", e);
				}
			};
		}

		void MainWindowSizeChanged(object sender, SizeChangedEventArgs e)
		{
            PersistWindowSize();
		}

		private void OnAccountCanceledOrExpired()
		{
			ShowSubscriptionWizard();
		}

		private void MainWindowContentRendered(object sender, EventArgs e)
		{
			if (AgentAppContext.StartBackupNow)
			{
				Log.Debug("Starting immediate backup using dispatcher.");
				BackupUsingDispatcher();
			}

			// If we were unable to login when we got started, try to login again now
			if(AppContext.InitialLoginAttemptCurrentStatus == InitialLoginState.Unknown)
			{   // First attempt to login! 
				InitialLogin();
			}

			//Set the focus on the main window
			var windowHandle = WinApi.FindWindow(null, UI.Resources.Resources.Application_Title);
			WinApi.SetForegroundWindow(windowHandle);

			if (IsUserAccountExpired())
			{
				AgentAppContext.CurrentState = ApplicationState.AccountExpired;
				ShowSubscriptionWizard();
			}
			else if (!AgentAppContext.IsSilentRequest)
			{   // Don't show the notfication if this is a silent request..this is relevant when invoked via command line
				Notifier.CheckAndShowUpgradeNotification();
			}

			RefreshBackupDates();

			var apiService = SoapAgentServiceApi.GetInstance();

			if (!apiService.WasMigrationAlreadyRequested)
			{
				if (AgentAppContext.StartRecoverNow)
				{
					Log.Debug("Starting migration.");
					MigrateAndShowProgress(AgentAppContext.RecoverAccountNumber);
					Log.Info("Calling Force PrepareForRetrieve after migration has been completed.");
					_retrieveService.ForcePrepareRetrieve();
				}
			}
			else if (AgentGlobalSettings.FirstTimeLoadingUI || 
				!AgentGlobalSettings.MigrationStatusDisplayed || 
				apiService.HasMigrationFailed)
			{
				// Show final migration state only the first time it is loaded.
				ShowMigrationProgress();
			}
			
			if (AgentGlobalSettings.FirstTimeLoadingUI)
			{
				OpenBackupUsingDispatcher();
			}
			else
			{
				OpenRestoreUsingDispatcher();
			}

			LaunchKeepAliveThread();
		}

		private void LaunchKeepAliveThread()
		{
			try
			{
				IAgentServiceApi agentService = SoapAgentServiceApi.GetInstance();
				agentService.KeepAlive();
			}
			catch (Exception ex)
			{
				Log.Error("Could not start Keep Alive. Error: " + ex.Message);
			}
		}

		public void RefreshOffers()
		{
			statusControl.RefreshOffers();
		}


		public void ShowSubscriptionWizard()
		{
			// There are 2 different ways to refresh the remote Zuora cache:
			// 1. The first is when buying ANY plan from the 'Purchase more' plan in Agent UI. 
			// 2. The second the most popular when people have expired trials.
			// If we want to refresh the cache for the second case, we need to do it either in the beginning of this code (below) 
			// or at the very end after the Subscribe Windows is already closed.
			PaymentPlanVM.ClearCache();

			var worker = new BackgroundWorker();
			worker.DoWork += WorkerShowSubscriptionWizardIfUiOpen;
			worker.RunWorkerAsync();
		}

		private void WorkerShowSubscriptionWizardIfUiOpen(object sender, DoWorkEventArgs e)
		{
			AppContext.WaitForInitialLogin();
			var credentials = AppContext.GetCredentials(
				requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);
			this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<Credentials>(ShowSubscriptionWizardIfUiOpen), credentials);
		}

		public void ShowSubscriptionWizardIfUiOpen(Credentials cred)
		{
			if (cred != null && !InTray && CurrentPaymentRequestStatus != PaymentRequestStatus.InProgress)
			{
				try
				{
					CurrentPaymentRequestStatus = PaymentRequestStatus.InProgress;
					PaymentWindow.OpenPaymentWindow(this, cred.ID, cred.Password, false, true);
					RefreshOffers();
				}
				finally 
				{
					CurrentPaymentRequestStatus = PaymentRequestStatus.Completed;
				}
			}
		}

		private bool IsUserAccountExpired()
		{
			var apiService = SoapAgentServiceApi.GetInstance();
			return apiService.IsAccountExpired();
		}

		private void InitialLogin()
		{
			Credentials credentials;
			bool operationCanceled;

			if (!AgentAppContext.CommandLineCredentialsProvided)
			{
				AppContext.IndicateInitialLoginPending();

				PromptUserForCredentials(windowHeading: null, positiveActionButtonContent: null, credentials: out credentials, operationCanceled: out operationCanceled);
			}
			else
			{
				credentials = AgentAppContext.GetCredentialsFromCommandLine();
				operationCanceled = false;
			}

            if (credentials != null && !operationCanceled)
            {
                AppContext.CacheCredentials(credentials, CommonSettings.Default.KeepLoggedIn);
            }

			AppContext.IndicateInitialLoginCompleted();
		}

		private void buttonHelp_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			if (button != null)
			{
				button.ContextMenu.IsEnabled = true;
				button.ContextMenu.PlacementTarget = button;
				button.ContextMenu.Placement = PlacementMode.Bottom;
				button.ContextMenu.IsOpen = true;
			}
		}

		private void MainWindowLoaded(object sender, RoutedEventArgs e)
		{
			RestoreNowButton.Click += RestoreNowButtonClick;
			UploadNowButton.Click += UploadNowButtonClick;
			RefreshButton.Click += RefreshButtonClick;
			linkUploaded.Click += ShowLastUploadHistory;
			linkNextUpload.Click += ShowUploadSchedule;
			restoreExpander.Selected += RestoreExpanderSelected;
			backupExpander.Selected += BackupExpanderSelected;

			backupExpander.MouseDoubleClick += BackupExpanderOnMouseDoubleClick;

			restoreExpander.PreviewMouseLeftButtonUp += RestoreExpanderOnMouseLeftButtonUp;
			backupExpander.PreviewMouseLeftButtonUp += BackupExpanderOnMouseLeftButtonUp;
			HyperlinkLearnMore.RequestNavigate += HyperlinkLearnMoreOnRequestNavigate;
			Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEventsOnDisplaySettingsChanged;
			StateChanged += OnStateChanged;

			isOfferOpenCacheForLayoutUpdated = statusControl.IsOfferOpen;
			statusControl.LayoutUpdated += StatusControlOnLayoutUpdated;

			_backupService = BackupService.Instance;
			_backupService.OnStart += BackupCacheScanStart;
			_backupService.OnProgress += BackupCacheScanStart;
			_backupService.OnScanComplete += BackupCacheScanComplete;

			_retrieveService = restoreExplorer.RetrieveService;
			_retrieveService.OnPrepareRetrieveStart += PrepareRetrieveStart;
			_retrieveService.OnPrepareRetrieveComplete += PrepareRetrieveComplete;

			ShowProgressIfAnyTransferInProgress();
			SizeWindowFromPersistedData();
			SizeWindowToScreen();
			// Only now: the first layout, before Loaded, would keep the default size over the one kept.
			SizeChanged += MainWindowSizeChanged;
		}

		private bool IsMouseOverElement(FrameworkElement element)
		{
			var mousePosition = Mouse.GetPosition(element);
			if (mousePosition.X > 0 
				&& mousePosition.X < element.ActualWidth
				&& mousePosition.Y > 0
				&& mousePosition.Y < element.ActualHeight)
			{
				return true;
			}
			return false;
		}
		
		private void BackupExpanderOnMouseLeftButtonUp(object sender, MouseButtonEventArgs mouseButtonEventArgs)
		{
			// To workaround a bug in the accordion where the HeaderBackground collapses to a size 
			// when the mouse is clicked outside the header's border
			// http://connect.microsoft.com/VisualStudio/feedback/details/387537/wpf-accordion-header-contains-clickable-region-outside-the-header-background

			if (IsMouseOverElement(backupExpander.Header as FrameworkElement)) { return; }
			if (IsMouseOverElement(UploadNowButton) || IsMouseOverElement(RefreshButton)) { return; }

			if (!(mouseButtonEventArgs.OriginalSource is AccordionButton)) { return; }

			// Don't allow relapses
			if (backupExpander.IsSelected)
			{
				mouseButtonEventArgs.Handled = true;
				accordionMain.SelectionMode = AccordionSelectionMode.ZeroOrMore;
				backupExpander.IsSelected = false;
				accordionMain.SelectionMode = AccordionSelectionMode.One;
				restoreExpander.IsSelected = true;
				Mouse.Capture(null);
			}
		}

		private void RestoreExpanderOnMouseLeftButtonUp(object sender, MouseButtonEventArgs mouseButtonEventArgs)
		{
			// To workaround a bug in the accordion where the HeaderBackground collapses to a size 
			// when the mouse is clicked outside the header's border
			// http://connect.microsoft.com/VisualStudio/feedback/details/387537/wpf-accordion-header-contains-clickable-region-outside-the-header-background

			if (IsMouseOverElement(restoreExpander.Header as FrameworkElement)) { return; }
			if (IsMouseOverElement(RestoreNowButton)) { return; }

			if (!(mouseButtonEventArgs.OriginalSource is AccordionButton)) { return; }

			// don't allow relapses
			if (restoreExpander.IsSelected)
			{
				mouseButtonEventArgs.Handled = true;
				accordionMain.SelectionMode = AccordionSelectionMode.ZeroOrMore;
				restoreExpander.IsSelected = false;
				accordionMain.SelectionMode = AccordionSelectionMode.One;
				backupExpander.IsSelected = true;
				Mouse.Capture(null);
			}
		}

		private void OnStateChanged(object sender, EventArgs eventArgs)
		{
			if (WindowState != WindowState.Minimized)
			{
				CheckPortraitOrientation();
			}
		}

		private void SystemEventsOnDisplaySettingsChanged(object sender, EventArgs eventArgs)
		{
			CheckPortraitOrientation();
		}

		private void CheckPortraitOrientation()
		{
			if (SystemParameters.PrimaryScreenHeight > SystemParameters.PrimaryScreenWidth)
			{
				MessageUtil.ShowError(
					null,
					UI.Resources.Resources.App_OnStartup_PortraitOrientation_Title,
					UI.Resources.Resources.App_OnStartup_PortraitOrientation_Instruction);

				WindowState = WindowState.Minimized;
			}
		}

		private void BackupExpanderOnMouseDoubleClick(object sender, MouseButtonEventArgs mouseButtonEventArgs)
		{
			mouseButtonEventArgs.Handled = true; // ignore double-clicks on backup expander.
		}

		private void HyperlinkLearnMoreOnRequestNavigate(object sender, RequestNavigateEventArgs requestNavigateEventArgs)
		{
			var window = new LearnMorePopupWindow {Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner};
			window.ShowDialog();
		}

		private void StatusControlOnLayoutUpdated(object sender, EventArgs eventArgs)
		{
			// Just react to isOpen changed for now. Don't need to react to height change.
			if (statusControl.IsOfferOpen == isOfferOpenCacheForLayoutUpdated) { return; }

			// Record the latest value
			isOfferOpenCacheForLayoutUpdated = statusControl.IsOfferOpen;

			// Repaint the main window and its child controls by triggering an actual size change of the window.
			MinHeight -= 1;
			Height -= 1;
			Height += 1;
			MinHeight += 1;
		}

		private void SizeWindowToScreen()
		{
			Rect rect = SystemParameters.WorkArea;
			if (rect.Height < this.Height)
			{
				MinHeight = SystemParameters.WorkArea.Height - 10;
				this.Height = MinHeight;
			}
		}

		private void SizeWindowFromPersistedData()
		{
			this.Top = Settings.Default.MainWindowTop;
			this.Left = Settings.Default.MainWindowLeft;
			this.Width = Settings.Default.MainWindowWidth;
			this.Height = Settings.Default.MainWindowHeight;

			if (Settings.Default.MainWindowMaximized)
			{
				this.WindowState = WindowState.Maximized;
			}
		}
		
		private void ShowProgressIfAnyTransferInProgress()
		{
			if (AgentAppContext.CurrentState == ApplicationState.Restore)
			{
				ShowRetrieveProgress();
				return;
			}

			if (AgentAppContext.CurrentState == ApplicationState.Backup)
			{
				ShowUploadProgress();
				return;
			}

			var apiService = SoapAgentServiceApi.GetInstance();
			if (apiService.isAnyProtocolActivityInProgress())
			{
				CNSTransferStatus transferStatus = apiService.GetTransferStatus();
				SOAPLOGINTYPE transferType = transferStatus.eTransferType;
				Log.Info("Current transfer type in progress: " + transferType);

				switch (transferStatus.eTransferType)
				{
					case SOAPLOGINTYPE.UPLOAD:
						ShowUploadProgress();
						break;
					case SOAPLOGINTYPE.RECOVER_FILE:
						ShowRetrieveProgress();
						break;
					case SOAPLOGINTYPE.MIGRATION:
						ShowMigrationProgress();
						break;
				}
			}
		}

		/// <summary>
		/// Updates the _isProgressWindowActive flag based upon notification from either backup or restore view
		/// </summary>
		private void OnProgressWindowActive(bool active)
		{
			_isProgressWindowActive = active;
		}

		private void ShowRetrieveProgress()
		{
			if (!_isProgressWindowActive)
			{
				_isProgressWindowActive = true;

				var retrieveConfirmation = new IxnoLia.Pages.Restore.Confirmation(null, true)
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					ShowInTaskbar = false
				};
				retrieveConfirmation.ShowDialog();

				_isProgressWindowActive = false;
			}
			else
			{
				Log.Info("There is Retrieve progress window already open.");
			}
		}

		public void ShowUploadProgress()
		{
			if (!_isProgressWindowActive)
			{
				_isProgressWindowActive = true;

				var uploadConfirmation = new UploadConfirmation(backupExplorer, true)
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					ShowInTaskbar = false
				};
				uploadConfirmation.ShowDialog();

				_isProgressWindowActive = false;
			}
			else
			{
				Log.Info("There is Upload progress window already open.");
			}
		}

		public void MigrateAndShowProgress(string connectedAccountNumber)
		{
			var credentials = AppContext.GetCredentials(
				requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);

			if (credentials != null)
			{
				_isProgressWindowActive = true;

				var migrationConfirmation = new MigrationConfirmation
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					ShowInTaskbar = false
				};
				migrationConfirmation.StartMigration(credentials, connectedAccountNumber);
				migrationConfirmation.ShowDialog();

				_isProgressWindowActive = false;
			}
		}

		public void ShowMigrationProgress()
		{
			if (!_isProgressWindowActive)
			{
				Log.Info("Showing migration in progress..");
				_isProgressWindowActive = true;

				var migrationConfirmation = new MigrationConfirmation
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					ShowInTaskbar = false
				};
				migrationConfirmation.ShowDialog();

				_isProgressWindowActive = false;

				RefreshOffers();
				Log.Info("Calling Force PrepareForRetrieve after migration has been completed.");
				_retrieveService.ForcePrepareRetrieve();
			}
			else
			{
				Log.Info("There is Migration progress window already open.");
			}
		}

		private void ButtonSettingsClick(object sender, RoutedEventArgs e)
		{
			Credentials credentials = ApplicationContext.Instance.GetCredentials(
				requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);
			if (credentials == null) { return; }

			var windowEditProfile = new SettingsWindow
			{
				ShowInTaskbar = false,
				Owner = Application.Current.MainWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner		
			};
			windowEditProfile.ShowDialog();

			// If some setting was changed, refresh the offer control. 
			if (windowEditProfile.OffersChanged)
			{
				RefreshOffers();
			}
		}

		private void BackupCacheScanStart()
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
				{
					Log.Debug("Showing backup scanner spinner.");
					EnableUploadAndRefreshButton(enable: false, checkVisible: false);
					ShowScanningSpinnerAndMessage();
				}));
		}

		public void ShowScanningSpinnerAndMessage()
		{
			ctrlScanningSpinner.Visibility = Visibility.Visible;
			ctrlScanningSpinner.StartAnimation();
			tbScanningMessage.Visibility = Visibility.Visible;
		}

		private void BackupCacheScanComplete(bool refreshToBase)
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				Log.Debug("Removing backup scanner spinner.");
				HideScanningSpinnerAndMessage();
				EnableUploadAndRefreshButton(enable: true, checkVisible: true);

				if (InTray)
				{
					// this is only when the app is killed(currently used in winform app world only)
					Log.Info("Begin - Cleaning up connection to agent after scan completion");
					AgentAppContext.Goodbye();
					Log.Info("End - Cleaning up connection to agent after scan completion");
				}
				
			}));
		}

		public void HideScanningSpinnerAndMessage()
		{
			ctrlScanningSpinner.Visibility = Visibility.Hidden;
			tbScanningMessage.Visibility = Visibility.Hidden;
		}

		private void PrepareRetrieveStart()
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{
					Log.Debug("Showing retrieve scanner spinner.");
					ShowScanningSpinnerAndMessage();
					restoreExplorer.RefreshToBaseView();
				}));
		}

		private void PrepareRetrieveComplete()
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{
					Log.Debug("Removing retrieve scanner spinner.");
					HideScanningSpinnerAndMessage();
				}));	
		}

		// Called when we want to pop the restore panel up after backup/upload operation is completed.
		private void OnBackupCompletedUseDispatcher()
		{
			if (!InTray)
			{
				if (!Dispatcher.CheckAccess())
				{
					Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(OnBackupCompleted));
				}
				else
				{
					OnBackupCompleted();
				}
			}
		}

		private void OnBackupCompleted()
		{
			if (!InTray)
			{
				RefreshBackupDates();
				restoreExplorer.ForcePrepareRetrieve();
				if (!restoreExpander.IsSelected)
				{
					restoreExpander.IsSelected = true;
					restoreExplorer.CloseSearch();
				}
			}
		}

		protected override void OnMinimizeCommand(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			Log.Debug("Minimizing the UI.");

			ConfigureStateForHiddenApp(killUICache: false);

			//Actually, minimize the app
			base.OnMinimizeCommand(sender, e);
		}

		/// <summary>
		/// Keep track of the last seen window state before it is minimize
		/// </summary>
		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			_lastWindowState = WindowState;
		}

		protected override void OnStateChanged(EventArgs e)
		{
			if (this.WindowState != WindowState.Minimized)
			{
				_lastWindowState = WindowState;
			}
			base.OnStateChanged(e);
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			//Mimic the 'Tray Icon' model where the user can only exit the app via right click via the icon in the UI
			SleepMainWindow();
			e.Cancel = true;
			base.OnClosing(e);
		}

		public void ShowBalloon()
		{
			if (Notifier != null)
			{
				Notifier.ShowBalloon("Sync started", "Files are protected");
			}
		}

		public void OpenApplicationFromSysTray()
		{
			WakeUpMainWindow();

			TrayPromptForCredentials();

			if (AgentAppContext.CurrentState == ApplicationState.AccountExpired)
			{
				ShowSubscriptionWizard();
			}
		}

		private void TrayPromptForCredentials()
		{
			if (AppContext.InitialLoginAttemptCurrentStatus == InitialLoginState.InProgress 
				|| AppContext.InitialLoginAttemptCurrentStatus == InitialLoginState.Pending)
			{
					// Currently there is a login request queued, so release it so that the new one gets the visible login prompt ..
					if(LoginPromptPending == false)
					{
						if (LoginRequestPending == false)
						{
							AppContext.AllowOneLoginRequestToProceed();
							AgentAppContext.GetCredentials(
								requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);
						}
						else
						{
							AppContext.AllowOneLoginRequestToProceed();	
						}
						
					}
					else
					{   // Login window present in the UI..let it be created
						_credentialsLoginWindow.UnHideWindowFromTray();
					}
			}
			else
			{   // Let initial login take place..
				AppContext.AllowOneLoginRequestToProceed();
				InitialLogin();
			}
		}

		/// <summary>
		/// Called when this window is to be made visible now (typically from tray)
		/// </summary>
		private void WakeUpMainWindow()
		{
			InTray = false;
			WindowState = _lastWindowState;
			Show();
			RefreshExpanders();
			RefreshBackupDates();

			//Invalidate the state by sending the dispatcher event to open the restore window
			Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(OpenRestore));

			ShowProgressIfAnyTransferInProgress();
			if (LoginPromptPending)
			{
				// Restore login pane..
				_credentialsLoginWindow.WindowState = _lastWindowState;
			}
		}

		/// <summary>
		/// Called after the window has been restored via WakeUpMainWindow
		/// </summary>
		private void RefreshExpanders()
		{
			// Wait until the window is rendered so that the expanders
			// are rendered. Sometimes the backup panel might not be visible.

			var dispatcherTimer = new DispatcherTimer();
			dispatcherTimer.Tick += (_, __) =>
				{
					if (MinHeight == 0) { return; }

					// Refresh by minor height changes...
					var newMinHeight = MinHeight - 1;
					var height = Height;
					MinHeight = newMinHeight;
					Height = height - 1;

					newMinHeight += 1;
					MinHeight = newMinHeight;
					Height = height;
					dispatcherTimer.Stop();
				};
			dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			dispatcherTimer.Start();
		}

		private void RefreshBackupDates()
		{
			_historyViewModel.ReCalculateBackupDateString();
		}

		public void SleepMainWindow()
		{
			Log.Debug("Sleeping the main window.");

			ConfigureStateForHiddenApp(killUICache: true);

			InTray = true;
			Hide();
		}

		private void ConfigureStateForHiddenApp(bool killUICache)
		{
			//Release file locks for the next minimize/maximize operation
			try
			{
				if (killUICache)
				{
					//Goodbye Cleans up the connections left in the UI cache when the window goes away...
					if ((_backupService == null) || ((_backupService != null) && !_backupService.IsScanning))
					{   // // Backup service is null or isn't scanning, so say goodbye now. Otherwise, wait to say goodbye until the scan is done. 

						// this is called when we want to put UI in tray
						Log.Info("Begin - Cleaning up connection to agent, no scan was running");
						AgentAppContext.Goodbye();
						Log.Info("End - Cleaning up connection to agent, no scan was running");
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Failed to say good bye to the agent.", ex);
			}
		}

		//Call whenever the restore panel should be open...
		private void OpenRestore()
		{
			EnableUploadAndRefreshButton(enable: false, checkVisible: false);

			if (AgentAppContext.CurrentState != ApplicationState.Backup)
			{
				restoreExplorer.PrepareRetrieve();
			}

			restoreExpander.IsSelected = true;
		}

		/// <summary>
		/// Call whenever the backup panel should be open...
		/// </summary>
		public void OpenBackup()
		{
			backupExpander.IsSelected = true;
			EnableUploadAndRefreshButton(enable: true, checkVisible: false);
            backupExplorer.BuildBackupCacheAndRefresh();
		}

		/// <summary>
		/// Call whenever the backup panel should be open...
		/// </summary>
		public void OpenBackupUsingDispatcher()
		{
			try
			{
				Log.Debug("Starting default view to backup panel.");
				if (!Dispatcher.CheckAccess())
				{
					Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OpenBackup));
				}
				else
				{
					OpenBackup();
				}
			}
			catch (Exception e)
			{
				Log.Error("Error starting backup panel. Error: " + e.Message);
			}
		}
		
		public void OpenRestoreUsingDispatcher()
		{
			try
			{
				Log.Debug("Starting default view to restore panel.");
				if (!Dispatcher.CheckAccess())
				{
					Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OpenRestore));
				}
				else
				{
					OpenRestore();
				}
			}
			catch (Exception e)
			{
				Log.Error("Error starting restore panel. Error: " + e.Message);
			}
		}

		public void BackupUsingDispatcher()
		{
			try
			{
				if (!Dispatcher.CheckAccess())
				{
					Dispatcher.Invoke(new Action(
						() =>
						{
							backupExplorer.Upload();
							EnableUploadAndRefreshButton(enable: true, checkVisible: true);
						}));
				}
				else //Speed it up, and use this thread which for this case is the Dispatcher thread
				{
					backupExplorer.Upload();
					EnableUploadAndRefreshButton(enable: true, checkVisible: true);
				}
			}
			catch (Exception e)
			{
				Log.Error("Error starting backup. Error: " + e.Message);
			}
		}

		private void DisplayTaskBarItem()
		{
			TaskbarItemInfo = new TaskbarItemInfo {Description = UI.Resources.Resources.MainWindow_TaskBar_Title};
		}

		private void OnStartWaiting()
		{
			Mouse.OverrideCursor = Cursors.Wait;
			_pleaseWaitPopupWindow = new PleaseWaitPopupWindow
					                     {
						                     HideClose = true,
						                     PleaseWaitHeadingText = UI.Resources.Resources.PleaseWaitText,
										     PleaseWaitTitle = UI.Resources.Resources.PleaseWait_ServiceDownTitle,
										     PleaseWaitDescription = UI.Resources.Resources.PleaseWait_ServiceDownMessage,
						                     ShowInTaskbar = false,
						                     WindowStartupLocation = WindowStartupLocation.CenterOwner,
						                     Owner = this
					                     };
			_pleaseWaitPopupWindow.Show();
		}

		private void OnStopWaiting()
		{
			Mouse.OverrideCursor = null;
			if (_pleaseWaitPopupWindow != null) 
				_pleaseWaitPopupWindow.Close();
		}

		private void OnShutdown()
		{
			_exitApplication = true;
		}

		protected void OnClosing(object sender, CancelEventArgs e)
		{
			if (!_exitApplication)
			{
				//Only minimize the main window...
				e.Cancel = true;
				SleepMainWindow();

				HideWindowsForCredentialPrompting();
			}
		}

		private void ShowWindowsAvailableCredentialsProvided()
		{
			foreach (Window window in Application.Current.Windows)
			{
				if (window is CredentialsLoginWindow && !InTray)
				{
					((CredentialsLoginWindow)window).UnHideWindowFromTray();
				}

				if (!(window is CredentialsLoginWindow || window is MainWindow))
				{
					var autonomy = window as AutonomyWindow;
					if (autonomy != null)
						autonomy.MakeVisible();
					else
						window.Show();
				}
			}

			if (QuickTipsControl != null && QuickTipsControl.IsFirstQuickTipOn()) // not opened before quick tips
			{
				OpenHelpMenuForQuickTips(); //to open help menu
			}
		}

		private void HideWindowsForCredentialPrompting()
		{
			foreach (Window window in Application.Current.Windows)
			{
				if (window is CredentialsLoginWindow && InTray)
				{
					((CredentialsLoginWindow)window).HideWindowInTray();
				}

				if (!(window is CredentialsLoginWindow || window is MainWindow))
				{
					var autonomy = window as AutonomyWindow;
					if (autonomy != null)
						autonomy.MakeHidden();
					else
						window.Hide();
				}
			}
		}

		private void PersistWindowSize()
		{
			if (WindowState == WindowState.Maximized)
			{
				// Use the RestoreBounds as the current values will be 0, 0 and the size of the screen
				Settings.Default.MainWindowTop = RestoreBounds.Top;
				Settings.Default.MainWindowLeft = RestoreBounds.Left;
				Settings.Default.MainWindowHeight = RestoreBounds.Height;
				Settings.Default.MainWindowWidth = RestoreBounds.Width;
				Settings.Default.MainWindowMaximized = true;
			}
			else
			{
				Settings.Default.MainWindowTop = Top;
				Settings.Default.MainWindowLeft = Left;
				Settings.Default.MainWindowHeight = Height;
				Settings.Default.MainWindowWidth = Width;
				Settings.Default.MainWindowMaximized = false;
			}
			Settings.Default.Save();
		}

		private void RestoreExpanderSelected(object sender, RoutedEventArgs e)
		{
			restoreExpanderHeaderGrid.ToolTip = null;
			backupExpanderHeaderGrid.ToolTip = UI.Resources.Resources.Expander_Upload_Tooltip;

			OpenRestore();
		}

		private void BackupExpanderSelected(object sender, RoutedEventArgs e)
		{
			restoreExpanderHeaderGrid.ToolTip = UI.Resources.Resources.Expander_Restore_Tooltip;
			backupExpanderHeaderGrid.ToolTip = null;

			OpenBackup();
		}

		private void ShowUploadSchedule(object sender, RoutedEventArgs e)
		{
			Credentials credentials = ApplicationContext.Instance.GetCredentials(
				requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);
			if (credentials == null) { return; }

			var windowEditProfile = new SettingsWindow
			{
				ShowInTaskbar = false, 
				Owner = this, 
				WindowStartupLocation = WindowStartupLocation.CenterOwner, 
				tabChangeSchedule = {IsSelected = true}
			};
			windowEditProfile.ShowDialog();
		}

		private void RefreshButtonClick(object sender, RoutedEventArgs e)
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
				() => backupExplorer.StartRescanCurrentDirectory()));
		}

		private void ShowLastUploadHistory(object sender, RoutedEventArgs e)
		{
			var window = new HistoryWindow(HistoryWindow.HistoryMode.LastBackup)
			{
				ShowInTaskbar = false,
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			window.ShowDialog();
		}

		private void EnableUploadAndRefreshButton(bool enable, bool checkVisible)
		{
			if(!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(new Action(() => ChangeEnableForUploadAndRefreshButton(enable, checkVisible)));
			}
			else
			{
				ChangeEnableForUploadAndRefreshButton(enable, checkVisible);
			}
		}

		private void ChangeEnableForUploadAndRefreshButton(bool enable, bool checkVisible)
		{
			// If Backup scan is not going on..then enable the upload and refresh button..
			if(enable)
			{
				if(!_backupService.IsScanning)
				{
					Notifier.EnableAllMenuItems();
					if(checkVisible == true)
					{
						var visible = backupExplorer.IsVisible;
						UploadNowButton.IsEnabled = visible;
						RefreshButton.IsEnabled = visible;
					}
					else
					{
						UploadNowButton.IsEnabled = true;
						RefreshButton.IsEnabled = true;
					}
					
				}
			}
			else
			{
				Notifier.DisableMenuItemsForUIScan();
				UploadNowButton.IsEnabled = false;
				RefreshButton.IsEnabled = false;
			}
		}

		private void RestoreNowButtonClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			restoreExplorer.Restore();
		}

		private void UploadNowButtonClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			backupExplorer.Upload();
		}

		public override string HelpContextID
		{
			get
			{
				if (restoreExpander.IsSelected) { return RestoreHelpContext; }
				if (backupExpander.IsSelected) { return BackupHelpContext; }
				return String.Empty;
			}
		}

		private void OpenHelpWindow(object sender, RoutedEventArgs e)
		{
			var help = new HelpWindow(HelpContextID)
			{
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			help.Show();
		}

		private void OpenAboutWindow(object sender, RoutedEventArgs e)
		{
			var about = new AboutWindow()
						{
							WindowStartupLocation = WindowStartupLocation.CenterOwner,
							ShowInTaskbar = false,
							Owner = this
						};
			about.ShowDialog();
		}

		#region Quick Tips
		public void OpenQuickTips(object sender, RoutedEventArgs e)
		{
			PrepareUIForQuickTips();
			HelpCover.Opacity = .35; HelpCover.IsHitTestVisible = true;
			QuickTipsControl.FirstQuickTipOpened += QuickTipsControl_FirstQuickTipOpened;
			QuickTipsControl.Visibility = Visibility.Visible;

			QuickTipsControl.QuickTipsClosed += QuickTipsControl_QuickTipsClosed;
		}

		private void QuickTipsControl_QuickTipsClosed()
		{
			QuickTipsControl.FirstQuickTipOpened -= QuickTipsControl_FirstQuickTipOpened;
			QuickTipsControl.QuickTipsClosed -= QuickTipsControl_QuickTipsClosed;
			RestoreUIAfterQuickTips();
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (BackupService.Instance.IsScanning)
				{
					ShowScanningSpinnerAndMessage();
				}
			}));

			// To open backup or restore panels
			if (AgentGlobalSettings.FirstTimeLoadingUI)
			{
				OpenBackupUsingDispatcher();
			}
			else
			{
				OpenRestoreUsingDispatcher();
			}
			
			if (AgentGlobalSettings.FirstTimeLoadingUI)
			{
				AgentGlobalSettings.FirstTimeLoadingUI = false;
			}
		}

		private void QuickTipsControl_FirstQuickTipOpened()
		{
			OpenHelpMenuForQuickTips();
		}

		private void OpenHelpMenuForQuickTips()
		{
			if (buttonHelp.IsEnabled)
			{
				var peer = new ButtonAutomationPeer(buttonHelp);
				IInvokeProvider invokeProv = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
				invokeProv.Invoke();
				
				MouseEventArgs args = new MouseEventArgs(Mouse.PrimaryDevice, 0)
				{RoutedEvent = MouseEnterEvent};
				
				MenuItemQuickTips.RaiseEvent(args); //to make the highlighting
			}
		}

		private double HeightBeforeQuickTips;
		private double WidthBeforeQuickTips;
		private bool OfferOpenBeforeQuickTips;
		private ResizeMode ResizeModeBeforeQuickTips;
		private void PrepareUIForQuickTips()
		{
			OfferOpenBeforeQuickTips = statusControl.IsOfferOpen;
			if (statusControl.IsOfferOpen == false)
			{
				statusControl.IsOfferOpen = true;
			}
			HeightBeforeQuickTips = Height;
			WidthBeforeQuickTips = Width;
			ResizeModeBeforeQuickTips = ResizeMode;
			Height = MinHeight;
			Width = MinWidth;
			ResizeMode = ResizeMode.NoResize;
		}

		private void RestoreUIAfterQuickTips()
		{
			statusControl.IsOfferOpen = OfferOpenBeforeQuickTips;
			Height = HeightBeforeQuickTips;
			Width = WidthBeforeQuickTips;
			ResizeMode = ResizeModeBeforeQuickTips;
			HelpCover.Opacity = 0; HelpCover.IsHitTestVisible = false;
		}
		#endregion

		#region Login UI elements
		private void IndicateWorking()
		{
			loginSpinner.Visibility = Visibility.Visible;
			loginSpinner.StartAnimation();
			loginButton.IsEnabled = false;
			userPasswordPasswordBox.IsEnabled = false;
		}

		private void IndicateReady()
		{
			loginSpinner.Visibility = Visibility.Hidden;
			loginButton.IsEnabled = true;
			userPasswordPasswordBox.IsEnabled = true;
		}

		void LoginButtonClicked(object sender, RoutedEventArgs routedEventArgs)
		{
			IndicateWorking();
			LoginInErrorMessageLabel.Text = String.Empty;

			try
			{
				BillingService.IsDeviceRegisteredAsync(userIDTextBox.Text, userPasswordPasswordBox.Password, HardwareIdentifier.ReadLocal().Id, Dispatcher,
					IsDeviceRegisteredEventHandler);

				CommonSettings.Default.KeepLoggedIn = keepLoggedInCheckBox.IsChecked.GetValueOrDefault();
				CommonSettings.Default.Save();
			}
			catch (Exception exception)
			{
				Log.Error("Could not start asynchronious validation of credentials", exception);
				LoginInErrorMessageLabel.Text = UI.Resources.Resources.InvalidCredentialsMessage;
				IndicateReady();
			}
		}

		private void UserPasswordPasswordBoxKeyDown(object sender, KeyEventArgs e)
		{
			KeyDownHelper.SubmitOnEnter(sender, e, loginButton);
		}

		private void IsDeviceRegisteredEventHandler(object sender, AsyncEventArgsGeneric<Connected.ClusterAssignmentService.Datacontracts.DeviceStatus> e)
		{
			try
			{
				if (e.Error == null && !e.Canceled && e.ResultData == Connected.ClusterAssignmentService.Datacontracts.DeviceStatus.StatusOk)
				{
					SetLoggedInUser(e);
				}
				else
				{
					userPasswordPasswordBox.Password = String.Empty;
					HandleCredentialIssues(e);
				}
			}
			finally
			{
				IndicateReady();
			}
		}

		private void HandleCredentialIssues(AsyncEventArgsGeneric<Connected.ClusterAssignmentService.Datacontracts.DeviceStatus> e)
		{
			if (e.Error != null)
			{
				Log.Warn("Failed to validate credentials in response", e.Error);
				LoginInErrorMessageLabel.Text = UI.Resources.Resources.InvalidCredentialsMessage;
				return;
			}

			if (e.Canceled)
			{
				Log.Info("User cancled request to validate credentials");
				LoginInErrorMessageLabel.Text = String.Empty;
				return;
			}

			switch (e.ResultData)
			{
				case Connected.ClusterAssignmentService.Datacontracts.DeviceStatus.StatusOk:
					break;
				case Connected.ClusterAssignmentService.Datacontracts.DeviceStatus.InvalidCredentials:
					LoginInErrorMessageLabel.Text = UI.Resources.Resources.InvalidCredentialsMessage;
					break;
				case Connected.ClusterAssignmentService.Datacontracts.DeviceStatus.Unknown:
					LoginInErrorMessageLabel.Text = UI.Resources.Resources.InvalidCredentialsForThisDeviceMessage;
					break;
				case Connected.ClusterAssignmentService.Datacontracts.DeviceStatus.NotRegistered:
					MessageUtil.ShowError(this, UI.Resources.Resources.Error, UI.Resources.Resources.Error_NotRegistered);
					break;
				case Connected.ClusterAssignmentService.Datacontracts.DeviceStatus.AccountLocked:
					MessageUtil.ShowError(this, UI.Resources.Resources.Error, UI.Resources.Resources.Error_AccountLocked);
					break;
				case Connected.ClusterAssignmentService.Datacontracts.DeviceStatus.InvalidServersGroup:
					MessageUtil.ShowError(this, UI.Resources.Resources.Error, UI.Resources.Resources.CouldNotConnectToServers);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		private void SetLoggedInUser(AsyncEventArgsGeneric<Connected.ClusterAssignmentService.Datacontracts.DeviceStatus> e)
		{
			LoginInErrorMessageLabel.Text = String.Empty;

			Credentials credentialFormLogin = new Credentials
			{
				Password = userPasswordPasswordBox.Password,
				ID = userIDTextBox.Text,
				DeviceId = HardwareIdentifier.ReadLocal().Id,
				UserDeviceAssociationStatus = e.ResultData
			};

			AppContext.CacheCredentials(credentialFormLogin, CommonSettings.Default.KeepLoggedIn);
			loginComboBox.IsDropDownOpen = false;
		}

		private void ForgotPasswordClick(object sender, RoutedEventArgs e)
		{
			loginComboBox.IsDropDownOpen = false;
			var forgotPasswordWindow = new ForgotPasswordWindow(this.Owner);
			var showDialog = forgotPasswordWindow.ShowDialog();
			if (showDialog.HasValue && showDialog.Value)
			{
				ShowNewPasswordWindow();
			}
		}

		private void ShowNewPasswordWindow()
		{
			var enterNewPasswordWindow = new EnterNewPasswordWindow();
			enterNewPasswordWindow.ShowDialog();
		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			SwitchToLoginUIPullDownMode();
		}

		private void LogoutComboBoxItemSelected(object sender, RoutedEventArgs e)
		{
			AppContext.RemoveCredentials();
			AppContext.GetCredentials(
				requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);
		}

		void loginComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			loginComboBox.SelectedIndex = 0;
		}

		/// <summary>
		/// This will capture the event if in the ComboBox if the refusal event has been called.
		/// Explanation: If OnlyMouseDown is chosen as the open behavor for the Credentials dropdown,
		/// the TextBox inside the ComboBox - will block the OnlyMouseDown.
		/// </summary>
		void loginComboBox_PreviewMouseUp(object sender, RoutedEventArgs e) 
		{
			// if OnlyMouseDown is chosen, the TextBox inside the ComboBox - will block the OnlyMouseDown.
			if(e.Source == loginComboBox)
			{
				e.Handled = true;

				// if the ComboBox is closed, make sure that you release the mouse to the combobox for more clicks.
				if (!loginComboBox.IsDropDownOpen) 
				{
					Mouse.Capture(null);
				}
			}
		}

		void loggedInUserNameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (loggedInUserNameComboBox.SelectedIndex == 1)
			{
				AppContext.RemoveCredentials();
				AppContext.GetCredentials(
					requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);
			}
			loggedInUserNameComboBox.SelectedIndex = 0;
		}

		void loggedInUserNameComboBox_PreviewMouseUp(object sender, RoutedEventArgs e)
		{
			// if OnlyMouseDown is chosen, the TextBox inside the ComboBox - will block the OnlyMouseDown.
			if (e.Source == loggedInUserNameComboBox)
			{
				e.Handled = true;

				// if the ComboBox is closed, make sure that you release the mouse to the combobox for more clicks.
				if (!loggedInUserNameComboBox.IsDropDownOpen)
				{
					Mouse.Capture(null);
				}
			}
		}

		private void SwitchToLoginUIPullDownMode()
		{
			loginComboBox.Visibility = Visibility.Visible;
			loggedInUserNameComboBox.Visibility = Visibility.Collapsed;

			UserProfile user = UserProfile.LoadFromSoap();
			userIDTextBox.Text = user.Email;
			keepLoggedInCheckBox.IsChecked = CommonSettings.Default.KeepLoggedIn;
		}

		private void ClearCredentialsFromUIElements()
		{
			loggedInUserNameComboBoxItem.Content = string.Empty;
			userPasswordPasswordBox.Password = string.Empty;
		}
		#endregion

		#region Credential Context EventHandlers overrididings
		/// <summary>
		/// Handles the event sent to the UI where one of the service method needs credentails to call SOAP service.
		/// This event could be sent by any other thread other than the UI thread (like the SOAP service threads or
		/// any other other threads that need to call a SOAP service or any other Credential dependent action).
		/// </summary>
		/// <param name="e"></param>
		protected override void RetrieveCredentialsHandler(CredentialEventArgs e)
		{
			Credentials credentials;
			bool operationCanceled;

			PromptUserForCredentials(out credentials, out operationCanceled,
				e.WindowHeading,
				e.PositiveActionButtonContent,
				e.ShowKeepLoggedIn);

			e.Credentials = credentials;
			e.Canceled = operationCanceled;

			e.KeepLoggedIn = CommonSettings.Default.KeepLoggedIn;
		}

		private void PromptUserForCredentials(out Credentials credentials, out bool operationCanceled, string windowHeading = null, string positiveActionButtonContent = null, bool? showKeepLoggedIn = true)
		{
			credentials = null;
			operationCanceled = true;

			while (credentials == null)
			{
				// Mark that a login request was made ..
				LoginRequestQueued += 1;

				//Wait for an explicit request to cause the UI to render the login panel
				AppContext.WaitForLoginWindowVisible();

				// See if it is still needed (which is really only true on 'first time through' or 'after logging out')
				credentials = AppContext.GetCredentials(
					requestVisibilityOfLoginWindow: false, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);

				if (credentials == null)
				{
					//Make sure other windows that were open are not wrapping around the parent login window
					HideWindowsForCredentialPrompting();

					var heading = String.IsNullOrWhiteSpace(windowHeading) ?
						UI.Resources.Resources.GeneralLoginRequestTitle
						: windowHeading;

					var positiveActionButtonLabel = String.IsNullOrWhiteSpace(positiveActionButtonContent) ?
						UI.Resources.Resources.MainWindow_LoginButton
						: positiveActionButtonContent;

					var mainWindowRect = new Rect(
						x: Left,
						y: Top,
						width: Width,
						height: Height);

					//First time through, make sure we present the feature to present keep logged in
					_credentialsLoginWindow = new CredentialsLoginWindow(
						AuthenticationMode.HttpBasic,
						ownerWindow: this,
						windowHeading: heading,
						positiveActionButtonContent: positiveActionButtonLabel,
						showCancelCommand: true,
						showKeepLoggedIn:  showKeepLoggedIn.GetValueOrDefault(), keepLoggedIn: CommonSettings.Default.KeepLoggedIn,
						//The Width+Height of the LoginWindow itself - and that an adjustment also needs to be made for the extra, expanded UI...
						windowSizeAndLocation: mainWindowRect);
					// Load the ID from the user profile
					UserProfile profile = UserProfile.LoadFromSoap();
					if (profile != null)
					{
						_credentialsLoginWindow.ViewModel.ID = profile.Email;
					}
					_credentialsLoginWindow.ShowDialog();

					// Save the setting for the 'Keep me logged in' checkbox
					CommonSettings.Default.KeepLoggedIn = _credentialsLoginWindow.ViewModel.KeepLoggedIn;
					CommonSettings.Default.Save();

					if (_credentialsLoginWindow.ViewModel.IsUserAuthentic)
					{
						credentials = _credentialsLoginWindow.ViewModel.ToCredentials();
						credentials.DeviceId = HardwareIdentifier.ReadLocal().Id;
						operationCanceled = false;
					}
					else
					{
						credentials = null;
						operationCanceled = true;
					}
				}

				// Just clear the login window reference
				_credentialsLoginWindow = null;

				//Switch back to original app settings...
				if (!InTray)
				{
					AppContext.AllowOneLoginRequestToProceed();
				}

				LoginRequestQueued -= 1;
			}

			if (!InTray)
			{
				//Switch back to original app settings...
				AppContext.AllowOneLoginRequestToProceed();
				Show();
				ShowWindowsAvailableCredentialsProvided();
				RefreshExpanders();
			}
		}

		/// <summary>
		/// This event occurs whenever a user Alt Tabs and returns to the main window..
		/// </summary>
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);

			// Logout item on pulldown was not selected, currently logged in and login window not open..
			if (!InTray && AppContext.InitialLoginAttemptCurrentStatus == InitialLoginState.InProgress)
			{
				// Currently there is a login request NOT queued AND login windown is not open, ..login
				if (LoginPromptPending == false)
				{
					if (LoginRequestPending == false)
					{
						AppContext.AllowOneLoginRequestToProceed();
						AppContext.GetCredentials(
							requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);
					}
					else
					{
						AppContext.AllowOneLoginRequestToProceed();
					}
				}
				else
				{   // Login window present in the UI..Set focus in it
					_credentialsLoginWindow.Focus();   
				}
			}
		}

		/// <summary>
		/// This event occurs whenever user successfully authenticates with the server.
		/// </summary>
		protected override void UserLoggedInEventHandler(Credentials credentials)
		{
			if (credentials != null)
			{
				//Display the downward pointing combo box
				loginComboBox.Visibility = Visibility.Collapsed;
				loggedInUserNameComboBox.Visibility = Visibility.Visible;

				loggedInUserNameComboBoxItem.Content = credentials.ID;

				//Refresh the 'last backup' and 'next backup' text based upon previously stored, metabase entries
				RefreshBackupDates();
			}
		}

		/// <summary>
		/// This event occurs whenever the cached credentials are removed 
		/// either due to explicit removal or due to expiration.
		/// </summary>
		/// <param name="e">Contains information about the removal</param>
		protected override void RemoveCredentialsHandler(CredentialsRemovedEventArgs e)
		{
			Log.Debug(String.Format("RemoveCredentialsHandler: Removing credentails reason: {0}", e.RemovedReason));
			ClearCredentialsFromUIElements();

			// If the credentials have been Expired from the Cache (which happens in 2 ways: 
			// 1. After 15 minutes pass. (Cache eviction)
			// 2. The user will talk to the server several times in the 15 minutes of his login but some communication 
			//    will fail in a way we are unable to recover. E.g. expired token error. 
			//    In this case the cache is cleared and next time the user has to login again)
			// the login window is brought up with option to select another user by force. In addition, if the credentials are removed 
			// explicitly it implies that user has 'Logged out' and that UI prompting will already be handled with 'logout' user selection 
			// logic..here we do not want the window to pop up but just intialize the UI state for subsequent login..
			if (e.RemovedReason == CacheEntryRemovedReason.Expired)
			{
				SwitchToLoginUIPullDownMode();
				// Usually on Cache eviction (expired) we switch to the 'login window' mode by default, 
				// but here we force it because we want to display more details about the user and hide the 
				// expanding part of the credential control.
				AppContext.GetCredentials(
					requestVisibilityOfLoginWindow: true, windowHeading: null, positiveActionButtonContent: null, showKeepLoggedIn: true);

				loggedInUserNameComboBox.SelectedIndex = 0;
			}
		}
		#endregion

		protected override ApplicationContext AppContext
		{
			get { return AgentApplicationContext.Instance; }
		}

		#region User key events
		private void UserKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// F5 refreshes the backup view only
			if (restoreExplorer.IsVisible)
			{
				return;
			}

			if (e.Key == Key.F5)
			{
				RefreshButtonClick(sender, null);
			}
		}
#endregion
	}
}
