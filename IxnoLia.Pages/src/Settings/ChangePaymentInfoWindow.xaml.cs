/*
 * A modal dialog that edits stored card details through a PaymentInformationViewModel shared with
 * its caller. OK validates and, when there are no errors, submits the new details on a
 * BackgroundWorker while a spinner runs and the input control is disabled. On completion it
 * reports a failure if the result is not true, wipes the card fields and closes with DialogResult
 * true whatever the outcome. Cancel drops validation errors, restores the previous payment info
 * into the view model and closes with false.
 */
using System.ComponentModel;
using System.Windows;
using IxnoLia.Pages.Payment;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Presentation.Controls;
using ResourceStrings = IxnoLia.UI.Resources.Resources;
using log4net;

namespace IxnoLia.Pages.Settings
{
    public partial class ChangePaymentInfoWindow 
    {
        private Window _owner;

        public PaymentInformationViewModel ViewModel { get; set; }

        public ChangePaymentInfoWindow(Window owner, PaymentInformationViewModel viewModel)
        {
            InitializeComponent();
            InitializeWindow(owner);
            SetDataContext(viewModel);
        }

        private void SetDataContext(PaymentInformationViewModel viewModel)
        {
            // One instance serves as both the binding source and the ViewModel property, so the
            // button handlers act on the object the form edits.
            DataContext = ViewModel = viewModel;
        }

        private void InitializeWindow(Window owner)
        {
            // The owner must be set before showing for CenterOwner to place the dialog over it.
            Owner = _owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.ValidationErrors.Clear();
                // This undoes edits already pushed into the shared view model by bindings, so the
                // caller does not keep half-entered card data.
                ViewModel.UpdateWithOldPaymentInfo();
            }

            DialogResult = false;
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.Validate();

                // With validation errors present nothing further happens and the dialog stays open
                // for correction.
                if (ViewModel.ValidationErrors.Count == 0)
                {
                    spinnerPlans.Visibility = Visibility.Visible;
                    spinnerPlans.StartAnimation();
                    // This disables the inputs so they cannot change while the worker reads the
                    // view model.
                    paymentInfoControl.IsEnabled = false;
                    var worker = new BackgroundWorker();

                    worker.DoWork += (obj, args) =>
                    {
                        // This runs on a pool thread, and its boxed return value travels to the
                        // completion handler through args.Result.
                        args.Result = ViewModel.PaymentInfoViewModel.SetPaymentInfo();
                    };
                    worker.RunWorkerCompleted += (obj, args) =>
                       {
                           spinnerPlans.Visibility = Visibility.Hidden;
                           spinnerPlans.StopAnimation();
                           // Only a boxed true counts as success; null or any other value is
                           // treated as failure.
                           var success = (args.Result is bool && (bool)args.Result);
                           if (!success)
                           {
                               MessageUtil.ShowError(null, ResourceStrings.Error, ResourceStrings.Error_ChangePaymentInfoWindow_Apply_Failed);
                           }
                           paymentInfoControl.IsEnabled = true;
                           ClearCreditCardInformation();
                            // The dialog closes with true even after the failure message, because
                            // the card fields have already been cleared.
                            DialogResult = true;
                       };
                    worker.RunWorkerAsync();

                }
            }
        }

        /// <summary>
        /// Clears the sensitive values held by the view model, then detaches the control's
        /// DataContext before blanking each input, so the blank values are not written back through
        /// bindings.
        /// </summary>
        private void ClearCreditCardInformation()
        {
            ViewModel.PaymentInfoViewModel.CreditCardInfo.ClearSensitiveData();

            paymentInfoControl.DataContext = null;
             paymentInfoControl.CreditCardNumberInput.Value = string.Empty;
             paymentInfoControl.SecurityCodeInput.Text = string.Empty;
             paymentInfoControl.ExpirationDateMonthInput.Text = string.Empty;
             paymentInfoControl.ExpirationDateYearInput.Text = string.Empty;
             paymentInfoControl.NameOnCardInput.Text = string.Empty;
        }

        /// <summary>
        /// Delegates to the view model, passing this window in.
        /// </summary>
        public void OpenPaymentWindow()
        {
            if (ViewModel != null)
            {
                ViewModel.OpenPaymentWindow(this);
            }
        }
    }
}
