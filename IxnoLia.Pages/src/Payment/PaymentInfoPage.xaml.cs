/*
 * Second step of a payment flow. The page either builds a payment view model from the email,
 * password and plan or adopts one passed in. Init marks the header as step 2 and shows the close
 * button only when the plan allows cancelling. Next validates; when validation passes, it flags
 * the payment info as changed and navigates to the purchase complete page with the same view
 * model. Otherwise it turns on constant card checking and runs Init again.
 */
using System.Windows;
using System.Windows.Controls;
using IxnoLia.UI.Controls.Payment.ViewModel;

namespace IxnoLia.Pages.Payment
{
    public partial class PaymentInfoPage
    {
        private readonly PaymentPlanVM _planVm;
        /// <summary>
        /// Set while NextButton_Click runs, so a nested call during validation or navigation
        /// returns at once.
        /// </summary>
        private bool _processingNextButton = false;

        public PaymentInformationViewModel ViewModel { get; set; }

        public PaymentInfoPage(string email, string password, PaymentPlanVM plan)
        {
            InitializeComponent();
            InitializeViewModel(email, password, plan);
            Init();
        }

        public PaymentInfoPage(PaymentInfoVM vm)
        {
            InitializeComponent();
            InitializeViewModel(vm);
            Init();
        }

        private void InitializeViewModel(string email, string password, PaymentPlanVM paymentPlanVM)
        {
            ViewModel = new PaymentInformationViewModel();
            // With a null plan, PaymentInfoViewModel stays unset: Init hides the close button and
            // Next does nothing.
            if (paymentPlanVM != null)
                ViewModel.PaymentInfoViewModel = new PaymentInfoVM(email, password, isOnlinePurchase: true, plan: paymentPlanVM);
            this.DataContext = ViewModel;
        }

        private void InitializeViewModel(PaymentInfoVM paymentInfo)
        {
            ViewModel = new PaymentInformationViewModel();
            if (paymentInfo != null)
                ViewModel.PaymentInfoViewModel = paymentInfo;
            this.DataContext = ViewModel;
        }

        private void Init()
        {
            HeaderControl.StepNumber = 2;

            // Every link in the chain is null-checked except PlanVM, which must be non-null once
            // PaymentInfoViewModel is set.
            if (ViewModel != null && ViewModel.PaymentInfoViewModel != null && ViewModel.PaymentInfoViewModel.PlanVM.ShowCancelButton)
            {
                CloseButton.Visibility = Visibility.Visible;
            }
            else
            {
                CloseButton.Visibility = Visibility.Collapsed;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window != null)
                window.Close();
        }

        private void PrevButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && NavigationService.CanGoBack)
                NavigationService.GoBack();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_processingNextButton)
            {
                return;
            }
            _processingNextButton = true;

            if (ViewModel != null && ViewModel.PaymentInfoViewModel != null)
            {
                ViewModel.Validate();
                // Navigation also needs a NavigationService; without one, a valid form takes the
                // error branch.
                if (ViewModel.ValidationErrors.Count == 0 && NavigationService != null)
                {
                    ViewModel.PaymentInfoViewModel.PaymentInfoChanged = true;
                    NavigationService.Navigate(new PurchaseCompletePage(ViewModel));
                }
                else
                {
                    // After a failed check, the card fields keep being checked, and Init
                    // re-applies the close button state.
                    ViewModel.PaymentInfoViewModel.CreditCardInfo.CheckCardAlways = true;
                    Init();
                }
            }
            // Cleared on each normal exit so the next click is handled.
            _processingNextButton = false;
        }
    }
}
