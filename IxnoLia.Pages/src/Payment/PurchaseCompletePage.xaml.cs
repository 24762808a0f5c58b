/*
 * Step three of the payment flow. It fetches a tax invoice in the background as soon as it is
 * built, then runs the purchase in the background on request and moves to a confirmation page. The
 * constructor starts a worker on GetTaxes, and CompletedGetTaxes either shows an error and
 * navigates back, or stores the tax on the selected plan and enables Purchase. Purchase shows a
 * progress dialog and puts a new worker on StartPurchase, which may first re-register the device
 * through an external program, then pays, clears the expired state and queues the restore window.
 * StartPurchase hands its outcome to CompletedPurchase through the three result fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using Connected.ClusterAssignmentService.Datacontracts;
using log4net;
using ResourceStrings = IxnoLia.UI.Resources.Resources;
using System.Windows.Threading;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// Interaction logic for PurchaseCompletePage.xaml
    /// </summary>
    public partial class PurchaseCompletePage : Page
    {
        /// <summary>
        /// Log entries go under the App type's logger name rather than this page's.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));
        /// <summary>
        /// Created anew for each purchase attempt; UpdateProgress and CompletedPurchase both assume
        /// it exists.
        /// </summary>
        private PurchaseProgressDialog _progress;
        private bool _purchaseCompleteSuccess = false;
        private string _purchaseResultText;
        private string _confirmationNumber;
        /// <summary>
        /// This holds the current worker, which StartPurchase reads to report progress, so the
        /// field must point at the running purchase worker.
        /// </summary>
        private BackgroundWorker worker;

        public PaymentInformationViewModel ViewModel { get; set; }

        public PurchaseCompletePage(PaymentInformationViewModel viewModel)
        {
            InitializeComponent();
            HeaderControl.StepNumber = 3;
            DataContext = ViewModel = viewModel;
            // Both buttons lead back to the previous step of the flow.
            paymentSummaryUserControl.subscriptionGroupBoxControl.buttonRenew.Click += buttonChange_Click;
            paymentSummaryUserControl.creditCardGroupBoxControl.buttonChange.Click += buttonChange_Click;
            paymentSummaryUserControl.subscriptionGroupBoxControl.buttonRenew.Visibility = Visibility.Hidden;
            paymentSummaryUserControl.subscriptionGroupBoxControl.buttonSubscribe.Visibility = Visibility.Hidden;

            // A null view model hides the close button.
            if (viewModel != null && viewModel.PaymentInfoViewModel.PlanVM.ShowCancelButton)
            {
                CloseButton.Visibility = Visibility.Visible;
            }
            else
            {
                CloseButton.Visibility = Visibility.Hidden;
            }

            summarySpinner.Visibility = Visibility.Visible;
            summarySpinner.StartAnimation();
            // The summary stays hidden and Purchase disabled until an invoice arrives, so no
            // purchase can start without its tax.
            PurchaseButton.IsEnabled = false;
            paymentSummaryUserControl.Visibility = Visibility.Hidden;
            Cursor = Cursors.Wait;
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += GetTaxes;
            worker.RunWorkerCompleted += CompletedGetTaxes;
            worker.ProgressChanged += UpdateProgress;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a pool thread. With no view model, Result stays null and CompletedGetTaxes
        /// treats that as a failed invoice.
        /// </summary>
        private void GetTaxes(object sender, DoWorkEventArgs e)
        {
            if (ViewModel != null)
            {
               var invoice = ViewModel.GenerateInvoice();
                e.Result = invoice;
            }

        }

        private void CompletedGetTaxes(object sender, RunWorkerCompletedEventArgs e)
        {
            summarySpinner.StopAnimation();
            summarySpinner.Visibility = Visibility.Hidden;
            // A worker error, a missing result or one of another type becomes null here and takes
            // the failure branch.
            var invoiceInfo = e.Error == null ? e.Result as InvoiceInfo : null;
            if (invoiceInfo == null || !invoiceInfo.Success)
            {
                Log.Error("Generating payment invoice failed.");
                var parentWindow = Window.GetWindow(this);
                MessageUtil.ShowError(parentWindow, ResourceStrings.Error, ResourceStrings.Error_InvoiceFailure);
                // NavigationService is null when the page is not hosted in a navigating container,
                // in which case the page just stays put after the message.
                if (NavigationService != null && NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }
            else
            {
                // A null tax becomes zero, so an invoice without a tax figure sets Tax to 0m
                // rather than failing.
                ViewModel.PaymentInfoViewModel.PlanVM.SelectedPlan.Tax = invoiceInfo.Tax.GetValueOrDefault(0m);
                paymentSummaryUserControl.Visibility = Visibility.Visible;
                PurchaseButton.IsEnabled = true;
            }
            
            Cursor = Cursors.Arrow;
        }

        private void PurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            // Disabled to stop a second purchase; CompletedPurchase re-enables it only on failure.
            PurchaseButton.IsEnabled = false;

            var owner = Window.GetWindow(this);

            // Have to create the dialog here or it will close automatically when doing purchase
            _progress = new PurchaseProgressDialog
            {
                Owner = owner,
                ShowInTaskbar = false
            };
            // Show is not modal, so this method goes on to start the worker while the dialog stays
            // open.
            _progress.Show();

            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += StartPurchase;
            worker.RunWorkerCompleted += CompletedPurchase;
            worker.ProgressChanged += UpdateProgress;
            worker.RunWorkerAsync();

            // The cursor is reset straight away, since the purchase continues on the worker
            // thread.
            Cursor = Cursors.Arrow;

        }

        private void PrevButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.Close();
            }
        }

        private void buttonChange_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void UpdateProgress(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread; UserState must be non-null, which holds because every
            // ReportProgress call here passes a resource string.
            _progress.SetProgress(e.ProgressPercentage, e.UserState.ToString());
        }

        private void StartPurchase(object sender, DoWorkEventArgs e)
        {
            // Reset first, so every early return below ends as a failure in CompletedPurchase.
            _purchaseCompleteSuccess = false;
            // Progress is reported at 0 before any work and at 80 after payment succeeds.
            worker.ReportProgress(0, ResourceStrings.PurchaseComplete_Progress1);

            bool changeDeviceRegistration = ViewModel.DeviceRequiresRegistration();
            
            if (changeDeviceRegistration)
            {//cross agent activation: this happens when restarting agent after expiring, cancelling and purchasig plan
                bool registrationStatus = RegisterDevice();
                if (!registrationStatus)
                {
                    // When reactivation fails, the plan is never paid for.
                    _purchaseResultText = ResourceStrings.Error_ReactivationFailed;
                    return;
                }
                
            }           

            PurchaseStatus result = null;
            try
            {
                result = ViewModel.PayForPlan();
            }
            catch (Exception ex)
            {
                // A payment call that throws fails the purchase like a refused one.
                Log.Error("Payment call failed.", ex);
            }
            if (result == null || !result.Success)
            {
                // When payment fails after a fresh registration, the registration is cancelled so
                // the device is not left registered without a plan.
                if (changeDeviceRegistration)
                {
                    Log.Debug("Cancel Device Registration started");
                    var registrationCancelStatus = ViewModel.CancelDeviceRegistration();
                    Log.DebugFormat("Cancel Device Registration completed. Result={0}", registrationCancelStatus);
                }
                _purchaseResultText = ResourceStrings.Error_SubscriptionPlan_PurchaseFailure;
                Log.Error("Purchase operation failed.");
                // The transaction status is appended straight after the message with no separator.
                if (result != null && result.TransactionStatus != null)
                {
                   _purchaseResultText += result.TransactionStatus;
                   
                }
                return;
            }

            worker.ReportProgress(80, ResourceStrings.PurchaseComplete_Progress4);

            if( ViewModel.PaymentInfoViewModel.PlanVM.HasExpiredSubscriptionInfo )
            {
                IAgentServiceApi api = SoapAgentServiceApi.GetInstance();
                // The expired flag is cleared through the service API here, and the local account
                // state is updated below.
                api.SetAccountExpired(false);

                //background threads can not access Settings singleton
                if (!Dispatcher.CheckAccess())
                {
                    // BeginInvoke only queues the call, so activation runs later on the UI thread
                    // and not before this method continues.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SetAccountExpiredFalse));
                }
                else
                {
                    SetAccountExpiredFalse();
                }
            }

            //doing this on main thread to avoid dead lock with background thread (SetRestoreAllowed on agent gui thread, DeviceRegistered called to clusterProxy)
            if (changeDeviceRegistration)
            {
                // The restore window is opened through the dispatcher after the work is queued;
                // this method does not wait for it.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var window = Application.Current.MainWindow as MainWindow;
                    window.OpenRestoreUsingDispatcher(); //using dispatcher so we can async call

                }));
            }

            // result is non-null here, since the failure branch above has already returned.
            _confirmationNumber = result.PaymentNumber;
            _purchaseCompleteSuccess = true;
                    
        }

        /// <summary>
        /// Looks for ConnectedRegistration.exe beside the running assembly, starts it with
        /// reactivate arguments built from the stored credentials, hands it the password on its
        /// standard input (never on its command line), and waits for it to finish. Exit code 0
        /// means success. A missing executable or any exception is logged and returns false.
        /// </summary>
        private bool RegisterDevice()
        {
            try
            {
                var currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var exePath = Path.Combine(currentPath, "ConnectedRegistration.exe");
                if (!File.Exists(exePath))
                {
                    Log.ErrorFormat("ConnectedRegistration could not be found in path: {0}", exePath);
                    return false;
                }
                Credentials credentials = ApplicationContext.Instance.GetCredentials(false, null, null, true);
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = exePath;
                startInfo.Arguments = string.Format("-reactivate -email=\"{0}\" -pwd", EscapeArgumentValue(credentials.ID));
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardInput = true;
                //any calls to soap outside the registration cli might recreate the soap instance and will have old device id
                SoapAgentServiceApi.DestroyInstance();
                // WaitForExit blocks this worker thread, never the UI thread, until the
                // registration program ends.
                using (var process = Process.Start(startInfo))
                {
                    process.StandardInput.WriteLine(credentials.Password);
                    process.StandardInput.Close();
                    process.WaitForExit();
                    int result = process.ExitCode;
                    // The service instance is rebuilt only after the program exits, so it picks up
                    // the new device registration.
                    SoapAgentServiceApi.GetInstance();//now cache device after the new registration
                    return result == 0;
                }
            }
            catch (Exception e)
            {
                Log.Error("Failure executing ConnectedRegistration to reactivate Device.", e);
            }

            return false;
        }

        /// <summary>
        /// Escapes a value placed inside double quotes under the standard Windows command-line
        /// parsing rules. Backslashes are literal unless a quote follows them: a run of n
        /// backslashes before a quote becomes 2n+1 backslashes plus the quote, and a trailing run
        /// is doubled so it cannot escape the closing quote. Example: a\"b becomes a\\\"b, and
        /// pass\ becomes pass\\.
        /// </summary>
        private static string EscapeArgumentValue(string value)
        {
            // Null or empty values come back unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder();
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    // Backslashes are only counted here; how many get written depends on the next
                    // character.
                    continue;
                }
                if (ch == '"')
                {
                    // With one backslash then a quote, 1*2+1 = 3 backslashes are written, so the
                    // program receives one backslash and a literal quote.
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }
                backslashes = 0;
                builder.Append(ch);
            }
            // The run at the end of the value is doubled because the closing quote in the format
            // string follows it.
            builder.Append('\\', backslashes * 2);
            return builder.ToString();
        }

        /// <summary>
        /// Called only on the UI thread, where the application context can be reached.
        /// </summary>
        private void SetAccountExpiredFalse()
        {
            ((AgentApplicationContext)ApplicationContext.Instance).ActivateAccount();
        }

        private void CompletedPurchase(object sender, RunWorkerCompletedEventArgs e)
        {
            // The progress dialog is closed before navigating or showing an error.
            _progress.Close();
            // Navigation happens only on success when the page is hosted; otherwise it falls
            // through to the error message.
            if (_purchaseCompleteSuccess && NavigationService != null)
            {
                // Navigate to confirmation if the user is successful
                NavigationService.Navigate(new ConfirmationPage(ViewModel,_confirmationNumber));
                return;
            }
            var parentWindow = Window.GetWindow(this);
            MessageUtil.ShowError(parentWindow, ResourceStrings.Error, _purchaseResultText);
            // Re-enabled so the user can try again after an error.
            PurchaseButton.IsEnabled = true;
          
        }

        /// <summary>
        /// Opens the plan selection page with the view model's email and password, the value true
        /// and the expired-subscription flag, but only when there is a page to go back to and a
        /// payment view model.
        /// </summary>
        private void buttonSubscribe_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack &&
                ViewModel != null && ViewModel.PaymentInfoViewModel != null)
            {
                NavigationService.Navigate(new SubscriptionPlanPage(ViewModel.PaymentInfoViewModel.Email,
                                                                    ViewModel.PaymentInfoViewModel.Password, true,
                                                                    ViewModel.PaymentInfoViewModel.PlanVM.HasExpiredSubscriptionInfo));
            }
        }
    }
}
