/*
 * Second step of the payment flow, showing the account's existing billing details for the chosen
 * plan. The constructor starts a background load that builds a PaymentInfoVM from the email and
 * password and sets the plan's next expiration date. When that load finishes, the page sets its
 * DataContext and hides the spinner. Next passes the same PaymentInformationViewModel to
 * PurchaseCompletePage, and both Change links open PaymentInfoPage on its PaymentInfoVM for
 * editing.
 */
namespace IxnoLia.Pages.Payment
{
    using System.Windows;
    using System.Windows.Controls;
    using IxnoLia.UI.Controls.Payment.ViewModel;
    using UI.Controls.Dialogs;
    using UI.Controls.Payment;
    using UI.Presentation.Controls;
    using System.ComponentModel;
    using ResourceStrings = IxnoLia.UI.Resources.Resources;
    /// <summary>
    /// Interaction logic for ExistingPaymentInfoPage.xaml
    /// </summary>
    public partial class ExistingPaymentInfoPage : Page
    {
        #region Member Variables

        /// <summary>
        /// Created before the background load starts; the worker fills in its PaymentInfoViewModel.
        /// </summary>
        public PaymentInformationViewModel ViewModel;

        readonly string _email;

        readonly string _password;

        readonly PaymentPlanVM _paymentPlan;
        #endregion Member Variables

        #region Constructor

        public ExistingPaymentInfoPage(string email, string password, PaymentPlanVM plan)
        {
            InitializeComponent();
            HeaderControl.StepNumber = 2;

            _email = email;
            _password = password;
            _paymentPlan = plan;

            // Set visibility based on the flags passed in
            if (plan.ShowCancelButton)
            {
                CloseButton.Visibility = Visibility.Visible;
            }
            else
            {
                CloseButton.Visibility = Visibility.Collapsed;
            }

            //call service to get the payment info
            RetrieveExistingPaymentInfo();
        }
        #endregion Constructor

        #region Event Handlers

        private void RetrieveExistingPaymentInfo()
        {
            // Show the spinner
            spinnerPlans.Visibility = Visibility.Visible;
            // Start playing animation
            spinnerPlans.StartAnimation();
            ViewModel = new PaymentInformationViewModel();

            BackgroundWorker workerForGettingPaymentInfo = new BackgroundWorker();

            // Runs off the UI thread while the spinner plays; it only builds view model objects
            // and touches no controls.
            workerForGettingPaymentInfo.DoWork += delegate
            {
                if (ViewModel != null && _paymentPlan != null)
                {
                    ViewModel.PaymentInfoViewModel = new PaymentInfoVM(this._email, this._password) { PlanVM = this._paymentPlan };
                    ViewModel.PaymentInfoViewModel.PlanVM.SetNextExpirationDate();
                }
            };
            // Runs on the thread that started the worker, here the UI thread, so it can set
            // DataContext and stop the spinner; the bindings show data only from this point on.
            // A failed load is shown and the page is left, so no one goes on without the details.
            workerForGettingPaymentInfo.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                DataContext = ViewModel;
                spinnerPlans.Visibility = Visibility.Collapsed;
                spinnerPlans.StopAnimation();
                if (e.Error != null)
                {
                    MessageUtil.ShowError(Window.GetWindow(this), ResourceStrings.Error, ResourceStrings.Error_Unhandled_Error);
                    if (NavigationService != null && NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                }
            };
            workerForGettingPaymentInfo.RunWorkerAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the page is not hosted in a window, and then nothing is
            // closed.
            Window parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.Close();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && ViewModel.PaymentInfoViewModel != null)
            {
                NavigationService.Navigate(new PurchaseCompletePage(ViewModel));
            }
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Handles both Change links declared in the page markup; the edit page receives the same
        /// PaymentInfoVM instance this page is bound to, so edits there are made on that object.
        /// </summary>
        private void hyperlinkChangeCreditCard_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && ViewModel != null)
            {
                NavigationService.Navigate(new PaymentInfoPage(ViewModel.PaymentInfoViewModel));
            }
        }
        #endregion Event Handlers
    }
}
