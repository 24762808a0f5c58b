/*
 * Hosts the settings dialog, whose tabs edit schedule, notification and payment options, and
 * coordinates saving them, payment password checks and subscription actions. OK and Apply both go
 * through ApplyChanges, which saves auto-renewal, schedule and notification settings on a
 * BackgroundWorker while the tabs are disabled and a spinner runs, then reports failure or closes
 * on the UI thread. Payment data is fetched only after a local credential prompt succeeds or after
 * a subscription action, and the prompt outcome is kept in the view model's validation flags so
 * later requests skip the prompt until Cancel or a closing OK resets them. Subscribe, renew and
 * cancel actions raised by the payment summary control refresh the payment data and set
 * OffersChanged for the code holding the window.
 */
namespace IxnoLia.Pages.Settings
{
    using System.ComponentModel;
    using IxnoLia.Pages.Help;
    using IxnoLia.Pages.Payment;
    using IxnoLia.Pages.Settings.ViewModel;
    using IxnoLia.UI.Controls.CredentialControls.View;
    using IxnoLia.UI.Controls.CredentialControls.ViewModel;
    using IxnoLia.UI.Controls.Dialogs;
    using IxnoLia.UI.Controls.Setting;
    using IxnoLia.UI.Presentation;
    using IxnoLia.UI.Presentation.Controls;
    using IxnoLia.UI.Resources;
    using IxnoLia.UI.Source;
    using IxnoLia.UI.Source.Model;
    using IxnoLia.UI.Source.Utils;
    using System.Windows;
    using System.Windows.Controls;
    using Application = System.Windows.Application;

    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : AutonomyWindow
    {
        /// <summary>
        /// Help topic identifiers returned by HelpContextID, one per tab Tag value; the selected
        /// one is handed to HelpWindow when Help is clicked.
        /// </summary>
        private const string AccountHelpContext = "1002";
        private const string NotificationHelpContext = "1004";
        private const string ScheduleHelpContext = "1006";
        private const string PaymentHelpContext = "1005";
        private const string ApplicationHelpContext = "1003";

        /// <summary>
        /// Dependency property backing IsPaymentSummaryVisible so bindings can target it; it starts
        /// as false.
        /// </summary>
        public static readonly DependencyProperty IsPaymentSummaryVisibleProperty =
            DependencyProperty.Register("IsPaymentSummaryVisible", typeof(bool), typeof(SettingsWindow),
                new PropertyMetadata(false));

        /// <summary>
        /// Created once in the constructor and used as DataContext; it also holds the payment
        /// validation flags and the account ID shown in the login prompt.
        /// </summary>
        private readonly SettingsWindowViewModel _viewModel;
        /// <summary>
        /// Set to true after a subscription is bought, renewed or cancelled, and never cleared
        /// here, so it reports whether any of these happened while the window was open.
        /// </summary>
        private bool _offersChanged;

        /// <summary>
        /// Kept in a field so the renewal worker's completion handler can close the dialog it
        /// opened.
        /// </summary>
        private PurchaseProgressDialog _progressDialog;

        /// <summary>
        /// Read-only view of _offersChanged for code that holds the window.
        /// </summary>
        public bool OffersChanged
        {
            get
            {
                return _offersChanged;
            }
        }

        public bool IsPaymentSummaryVisible
        {
            get { return (bool)GetValue(IsPaymentSummaryVisibleProperty); }
            set { SetValue(IsPaymentSummaryVisibleProperty, value); }
        }

        /// <summary>
        /// InitializeComponent must run first because every following line uses controls created
        /// from the XAML.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            _viewModel = new SettingsWindowViewModel();
            DataContext = _viewModel;

            buttonOK.Click += ButtonOkClick;
            buttonCancel.Click += ButtonCancelClick;
            buttonApply.Click += ButtonApplyClick;
            buttonHelp.Click += ButtonHelpClick;

            // Setup the Payment Summary Control
            InitializePaymentSummaryControl();

            // Listen for any changes on Schedule and Notification pages then update the OK and Apply button
            Schedule.OnScheduleChanged += EnableApplyButton;
            Notification.OnNotificationChanged += EnableApplyButton;

            //for designer it will not call any code so we should initialize resources manually
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                UiResources.Initialize();
            }
        }

        /// <summary>
        /// Routes the payment summary's subscription, auto-renew, credit-card and payment-info
        /// events to this window and gives the control a fresh PaymentInformationViewModel; no
        /// payment data is fetched here, ShowPaymentInformation does that later.
        /// </summary>
        private void InitializePaymentSummaryControl()
        {
            paymentSummaryControl.subscriptionGroupBoxControl.RenewEvent += RenewButtonSelected;
            paymentSummaryControl.subscriptionGroupBoxControl.SubscribeEvent += SubscribeButtonSelected;
            // Toggling auto-renew only enables Apply; the setting is written by SaveAutoRenewal
            // inside ApplyChanges.
            paymentSummaryControl.subscriptionGroupBoxControl.AutoRenewSettingChangedEvent += EnableApplyButton;
            paymentSummaryControl.subscriptionGroupBoxControl.SubscriptionCancelledEvent +=
                PaymentSummaryControlSubscriptionCancelledEvent;
            paymentSummaryControl.PaymentInfoChangedEvent += PaymentSummaryControlPaymentInfoChangedEvent;
            paymentSummaryControl.creditCardGroupBoxControl.buttonChange.Click += ButtonChangeClick;
            paymentSummaryControl.ShowCancelSubscriptionLink = true;
            var viewModel = new PaymentInformationViewModel();
            paymentSummaryControl.SetDataContexts(viewModel);
        }

        /// <summary>
        /// Maps the selected tab's Tag to its help topic, so a tab tagged "Payment" yields "1005";
        /// a missing or unrecognised Tag gives an empty string.
        /// </summary>
        public override string HelpContextID
        {
            get
            {
                string tabName = ((TabItem)tcSettings.SelectedItem).Tag as string;
                if (tabName == null)
                    return string.Empty;

                switch (tabName)
                {
                    case "Account":
                        return AccountHelpContext;
                    case "Notification":
                        return NotificationHelpContext;
                    case "Schedule":
                        return ScheduleHelpContext;
                    case "Payment":
                        return PaymentHelpContext;
                    case "Application":
                        return ApplicationHelpContext;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Show is non-modal, so the help stays open beside the settings window with the topic of
        /// the tab selected at click time.
        /// </summary>
        private void ButtonHelpClick(object sender, RoutedEventArgs e)
        {
            HelpWindow helpWindow = new HelpWindow(HelpContextID)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            helpWindow.Show();
        }

        /// <summary>
        /// OK is Apply plus closing, and closing happens only in the worker's completion handler
        /// after a save that was not cancelled.
        /// </summary>
        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            var closeSettingWindow = true;
            ApplyChanges(closeSettingWindow);
        }

        private void ButtonApplyClick(object sender, RoutedEventArgs e)
        {
            ApplyChanges();
        }

        // Reusable Apply Method.
        // Set closeSettingWindow = $true if want to close the window after applying changes.
        private void ApplyChanges(bool closeSettingWindow = false)
        {
            // Disable TabControl and disply progress indicator
            tcSettings.IsEnabled = false;
            spinnerPlans.Visibility = Visibility.Visible;
            spinnerPlans.StartAnimation();

            // Do LongRunning process in a separate thread and update UI thread when dont
            var worker = new BackgroundWorker();
            // Runs off the UI thread. args.Result first holds the auto-renewal outcome, left null
            // when no plan is selected, and is then replaced by the combined outcome.
            worker.DoWork += (sender, args) =>
            {
                // With no plan there is no auto-renewal to save.
                if (paymentSummaryControl.ViewModel != null && paymentSummaryControl.ViewModel.PaymentInfoViewModel != null
                    && paymentSummaryControl.ViewModel.PaymentInfoViewModel.PlanVM.SelectedPlan != null)
                args.Result = paymentSummaryControl.ViewModel.PaymentInfoViewModel.SaveAutoRenewal();
                var scheduleSaveResult = Schedule.Save(this);
                if (!scheduleSaveResult)
                {
                    // Marking the work cancelled makes the completion handler skip the error
                    // message, the Apply reset and closing; only the tab control and spinner are
                    // restored, so the window stays open.
                    args.Cancel = true;
                }
                // Notification settings are saved even after a failed schedule save, and their
                // outcome has no effect on the result.
                Notification.Save();
                // The apply succeeds only when the auto-renewal save (when made) and the schedule save do.
                args.Result = scheduleSaveResult && (args.Result == null || (bool)args.Result);
            };
            worker.RunWorkerCompleted += (sender, args) =>
            {
                // If the action got processed
                if (!args.Cancelled)
                {
                    // If there are any errors (a save that threw counts as failed)
                    if (args.Error != null || args.Result != null)
                    {
                        // Example: an auto-renewal save returning false with a schedule save
                        // returning true gives Result false and the error message; with no plan
                        // selected Result was null, so a true schedule save gives true. When
                        // DoWork threw, Error is set and Result is never read, because the &&
                        // stops first.
                        var schedulesPageSavedSuccessfully = args.Error == null && (bool)args.Result;
                        if (!schedulesPageSavedSuccessfully && !args.Cancelled)
                        {
                            MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_SettingWindow_OkApply_Failed);
                        }
                    }
                    // Disable apply button
                    EnableApplyButton(false);
                    // Because this runs after the background save completes, OK never closes the
                    // window while saves are still running.
                    if (closeSettingWindow)
                    {
                        Close();
                        // Since We closed the window we dont have to set password validation authentication status
                        // to false (the calls to account_have_changed() was not authenticated)
                        var resetPasswordValidationStatus = false;
                        // Clearing the flags means the payment password prompt is shown again the
                        // next time it is requested.
                        SetPasswordValidationStatus(resetPasswordValidationStatus);
                    }
                }
                // Enable TabControl and stop spinner
                tcSettings.IsEnabled = true;
                // Reached whether the save succeeded, failed or was cancelled, so the tabs do not
                // stay disabled after a save.
                spinnerPlans.Visibility = Visibility.Hidden;
                spinnerPlans.StopAnimation();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// The bool comes directly from the Schedule, Notification and auto-renew change events;
        /// after a save or Cancel, false is passed.
        /// </summary>
        private void EnableApplyButton(bool enable)
        {
            buttonApply.IsEnabled = enable;
        }

        /// <summary>
        /// Closes without calling any Save method, after disabling Apply and clearing the payment
        /// validation flags.
        /// </summary>
        private void ButtonCancelClick(object sender, RoutedEventArgs e)
        {
            // Disable ApplyButton
            EnableApplyButton(false);

            var resetPasswordValidationStatus = false;
            SetPasswordValidationStatus(resetPasswordValidationStatus);
            Close();
        }

        /// <summary>
        /// The two flags are always set to opposite values: false marks validation as cancelled and
        /// not succeeded, true as succeeded and not cancelled. Nothing happens when the view model
        /// is missing.
        /// </summary>
        private void SetPasswordValidationStatus(bool validated)
        {
            if (_viewModel != null)
            {
                _viewModel.PaymentValidationCancelled = !validated;
                _viewModel.PaymentPasswordValidateSuccess = validated;
            }
        }

        /// <summary>
        /// Prompts for the local account password only while PaymentPasswordValidateSuccess is
        /// false, pre-filling the ID from the window's view model; once a prompt succeeds, later
        /// calls do nothing.
        /// </summary>
        private void ShowPaymentPasswordValidationWindow()
        {
            if (!_viewModel.PaymentPasswordValidateSuccess)
            {
                var credentialsLoginWindow = new GenericLogInWindow(AuthenticationMode.Local, this, IxnoLia.UI.Resources.Resources.PaymentInfoControl_Title, IxnoLia.UI.Resources.Resources.ButtonApply_Content, true);
                credentialsLoginWindow.ViewModel.ID = _viewModel.Id;
                CheckCredentialsLoginWindowDialogResult(credentialsLoginWindow);
            }
        }

        private void CheckCredentialsLoginWindowDialogResult(GenericLogInWindow credentialsLoginWindow)
        {
            // ShowDialog blocks until the login window closes, so the checks below see its final
            // view model state.
            credentialsLoginWindow.ShowDialog();
            // User cancelled when there is no view model
            if (credentialsLoginWindow.ViewModel != null)
            {
                if (credentialsLoginWindow.ViewModel.IsUserAuthentic)
                {
                    var credentials = credentialsLoginWindow.ViewModel.ToCredentials();
                    // The cached credentials carry this machine's hardware ID along with what the
                    // user typed.
                    credentials.DeviceId = HardwareIdentifier.ReadLocal().Id;
                    ApplicationContext.Instance.CacheCredentials(credentials);
                    var resetPasswordValidationStatus = true;
                    SetPasswordValidationStatus(resetPasswordValidationStatus);

                    // Payment data is fetched with the ID and password just entered rather than
                    // with the cached copy.
                    ShowPaymentInformation(credentialsLoginWindow.ViewModel.ID, credentialsLoginWindow.ViewModel.Password);
                }
                else
                {
                    // A locked account drops the cached credentials and closes the settings window
                    // without touching the validation flags.
                    if (credentialsLoginWindow.ViewModel.IsAccountLocked())
                    {
                        ApplicationContext.Instance.RemoveCredentials();
                        Close();
                        return;
                    }

                    // Any other failed login leaves validation unsuccessful, so the next request
                    // prompts again.
                    var resetPaymentRequestResult = false;
                    SetPasswordValidationStatus(resetPaymentRequestResult);
                }
            }
        }

        /// <summary>
        /// Shows spinners on both payment group boxes, fetches payment information on a background
        /// thread, and hides the spinners when the worker completes, which also happens when the
        /// fetch throws.
        /// </summary>
        private void ShowPaymentInformation(string id, string password)
        {
            StartSpinnerAnimation();
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, args) =>
            {
                // you have to call RetrievePaymentInformation only once for all controls, since PaymentInfo C# class is instatiated only once
                if (paymentSummaryControl.ViewModel != null)
                {
                    paymentSummaryControl.ViewModel.RetrievePaymentInformation(id, password);
                }
            };
            worker.RunWorkerCompleted += (sender, args) =>
            {
                StopSpinnerAnimation();
            };
            worker.RunWorkerAsync();
        }

        private void StopSpinnerAnimation()
        {
            // Note: Dont forget to call both StopAnimation and Visible
            paymentSummaryControl.subscriptionGroupBoxControl.spinnerPlans.StopAnimation();
            paymentSummaryControl.subscriptionGroupBoxControl.spinnerPlans.Visibility = Visibility.Hidden;

            paymentSummaryControl.creditCardGroupBoxControl.spinnerPlans.StopAnimation();
            paymentSummaryControl.creditCardGroupBoxControl.spinnerPlans.Visibility = Visibility.Hidden;
        }

        private void StartSpinnerAnimation()
        {
            paymentSummaryControl.subscriptionGroupBoxControl.spinnerPlans.Visibility = Visibility.Visible;
            paymentSummaryControl.subscriptionGroupBoxControl.spinnerPlans.StartAnimation();

            paymentSummaryControl.creditCardGroupBoxControl.spinnerPlans.Visibility = Visibility.Visible;
            paymentSummaryControl.creditCardGroupBoxControl.spinnerPlans.StartAnimation();
        }

        /// <summary>
        /// Marks the account expired through the agent service, cancels it in the application
        /// context, flags OffersChanged and closes the window; the cast requires
        /// ApplicationContext.Instance to be an AgentApplicationContext.
        /// </summary>
        private void PaymentSummaryControlSubscriptionCancelledEvent()
        {
            var soapAgentServiceApi = SoapAgentServiceApi.GetInstance();
            soapAgentServiceApi.SetAccountExpired(true);

            ((AgentApplicationContext)ApplicationContext.Instance).CancelAccount();
            _offersChanged = true;
            Close();
        }

        /// <summary>
        /// A payment info change only enables Apply.
        /// </summary>
        private void PaymentSummaryControlPaymentInfoChangedEvent()
        {
            EnableApplyButton(true);
        }

        /// <summary>
        /// Each call goes through the prompt check, which does nothing once validation has
        /// succeeded.
        /// </summary>
        private void TabChangeAccountSelected(object sender, RoutedEventArgs e)
        {
            ShowPaymentPasswordValidationWindow();
        }

        #region Payment Summary Control

        /// <summary>
        /// After OpenPaymentWindow returns, the payment data is re-fetched with the cached
        /// credentials, and OffersChanged is set whatever happened in that window.
        /// </summary>
        private void SubscribeButtonSelected()
        {
            if (paymentSummaryControl.ViewModel != null)
            {
                paymentSummaryControl.ViewModel.OpenPaymentWindow(this);
                // Refresh UI and retrieve latest value from the service
                var applicationContext = ApplicationContext.Instance;
                var credentials = applicationContext.GetCredentials(true);
                ShowPaymentInformation(credentials.ID, credentials.Password);
                _offersChanged = true;
            }
        }

        /// <summary>
        /// Shows a modeless progress dialog owned by the window that contains this one, renews on a
        /// worker, then either reports failure or reloads payment data and sets OffersChanged.
        /// </summary>
        private void RenewButtonSelected()
        {
            if (paymentSummaryControl.ViewModel != null)
            {
                var window = GetWindow(this);
                _progressDialog = new PurchaseProgressDialog
                {
                    Owner = window,
                    ShowInTaskbar = false
                };
                _progressDialog.SetProgress(0, IxnoLia.UI.Resources.Resources.PurchaseComplete_Progress2);
                _progressDialog.Show();
                var worker = new BackgroundWorker();
                worker.DoWork += (sender, args) =>
                                     {
                                         if (paymentSummaryControl.ViewModel != null && paymentSummaryControl.ViewModel.PaymentInfoViewModel != null)
                                             args.Result = paymentSummaryControl.ViewModel.PaymentInfoViewModel.RenewUserSubscription();
                                     };
                worker.RunWorkerCompleted += (sender, args) =>
                                                 {
                                                     _progressDialog.Close();
                                                     // Failure covers an exception in DoWork, a missing
                                                     // view model (Result stays null) and a false return
                                                     // from RenewUserSubscription.
                                                     var result = (args.Error == null && args.Result != null && (bool)args.Result);
                                                     if (!result)
                                                     {
                                                         MessageUtil.ShowError(null, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_RenewSubscriptionFailedMessage);
                                                     }
                                                     else
                                                     {
                                                         //update current account info
                                                         var applicationContext = ApplicationContext.Instance;
                                                         var credentials = applicationContext.GetCredentials(true);
                                                         ShowPaymentInformation(credentials.ID, credentials.Password);
                                                         _offersChanged = true;
                                                     }
                                                 };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Refreshes payment data only when the dialog result is not true, that is false or null; a
        /// true result leaves the shown data unchanged.
        /// </summary>
        private void ShowChangePaymentInfoWindow()
        {
            if (paymentSummaryControl.ViewModel != null)
            {
                var window = new ChangePaymentInfoWindow(GetWindow(this), paymentSummaryControl.ViewModel);
                var result = window.ShowDialog();
                if (result.GetValueOrDefault(false) == false)
                {
                    var applicationContext = ApplicationContext.Instance;
                    var credentials = applicationContext.GetCredentials(true);
                    ShowPaymentInformation(credentials.ID, credentials.Password);
                }
            }
        }

        #endregion

        #region Control Events

        private void ButtonChangeClick(object sender, RoutedEventArgs e)
        {
            ShowChangePaymentInfoWindow();
        }

        #endregion
    }
}
