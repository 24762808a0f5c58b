/*
 * Holds the PaymentInfoVM behind the payment screens, together with a snapshot of its original
 * card, billing and auto-renew values that can be restored on cancel. It also makes the billing
 * service calls. Each call fetches the current credentials and the local hardware ID afresh and
 * builds its own request, and the invoice preview and purchase read plan, card and billing data
 * from the current PaymentInfoVM. UpdateWithOldPaymentInfo depends on RetrievePaymentInformation
 * having taken the snapshot first. Validation goes through a PaymentInfoWindowValidator created on
 * first use.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using IxnoLia.UI.Controls.Payment;
using IxnoLia.UI.Controls.Payment.ViewModel;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Controls.Validation.Validators;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Service;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.Model.Service;
using IxnoLia.Pages.Payment.Validators;
using Utils = IxnoLia.UI.Source.Utils;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// This ViewModel is used to display payment information
    /// </summary>
    public class PaymentInformationViewModel : ViewModelBase
    {
        #region Member Variables
        public Window Owner { get; set; }
        /// <summary>
        /// Cleared by UpdateWithOldPaymentInfo.
        /// </summary>
        public bool BillingInformationChanged { get; set; }

        /// <summary>
        /// Validation failure collection this view model
        /// </summary>
        ObservableCollection<ValidationFailure> validationErrors = new ObservableCollection<ValidationFailure>();

        /// <summary>
        /// Snapshots taken by RetrievePaymentInformation; assigning PaymentInfoViewModel directly,
        /// as ExistingPaymentInfoPage does, takes no snapshot.
        /// </summary>
        private CreditCardVM _oldCreditCardInfo;
        private BillingInfoVM _oldBillingInfoVM;
        private bool _oldAutoRenewSetting;
        private PaymentInfoVM _paymentInfoVM;
        private PaymentInfoWindowValidator _paymentInfoWindowValidator;

        public  PaymentInfoVM PaymentInfoViewModel 
        {
            get { return this._paymentInfoVM; }
            set 
            { 
                this._paymentInfoVM = value; 
                OnPropertyChanged("PaymentInfoViewModel"); 
            }
        }
        #endregion Member Variables

        #region Public Methods

        /// <summary>
        /// The copies are built from PaymentInfo as just loaded, before any edit, so
        /// UpdateWithOldPaymentInfo can put them back later.
        /// </summary>
        public void RetrievePaymentInformation(string id, string password)
        {
            PaymentInfoViewModel = new PaymentInfoVM(id, password);
            if (PaymentInfoViewModel != null)
            {
                this._oldBillingInfoVM = new BillingInfoVM(PaymentInfoViewModel.PaymentInfo);
                this._oldCreditCardInfo = new CreditCardVM(PaymentInfoViewModel.PaymentInfo);

                // So far the auto renew item only needs to be restored if the user
                // presses on the cancel button.  Will have to change this once the
                // behavior changes, or we have a larger UI (where we can can allow
                // the user to modify the auto renew behavior in the payment info or
                // billing info UI pages).
                if (PaymentInfoViewModel.PlanVM != null && PaymentInfoViewModel.PlanVM.SelectedPlan != null)
                {
                    // Only the auto-renew value is taken from the plan; it stays false when there
                    // is no plan.
                    this._oldAutoRenewSetting = PaymentInfoViewModel.PlanVM.SelectedPlan.AutoRenew;
                }
            }
        }

        public void OpenPaymentWindow(Window parent)
        {
            if (PaymentInfoViewModel != null)
            {
                PaymentWindow.OpenPaymentWindow(parent, PaymentInfoViewModel.Email, PaymentInfoViewModel.Password, true, false);
            }
        }

        /// <summary>
        /// Copies the snapshots back into the live card and billing objects with Update instead of
        /// replacing them, so bindings to those objects stay attached, then restores auto-renew
        /// when there is a plan.
        /// </summary>
        public void UpdateWithOldPaymentInfo()
        {
            if (PaymentInfoViewModel != null)
            {
                PaymentInfoViewModel.CreditCardInfo.Update(_oldCreditCardInfo);
                PaymentInfoViewModel.BillingInfo.Update(_oldBillingInfoVM);
                if (PaymentInfoViewModel.PlanVM != null && PaymentInfoViewModel.PlanVM.SelectedPlan != null)
                {
                    PaymentInfoViewModel.PlanVM.SelectedPlan.AutoRenew = _oldAutoRenewSetting;
                }
                BillingInformationChanged = false;
            }
        }

        /// <summary>
        /// Returns false without a service call when no PaymentInfoVM is set; otherwise it returns
        /// that object's result.
        /// </summary>
        public bool CancelSubscription()
        {
            bool canceled = false;
            if (PaymentInfoViewModel != null)
            {
                canceled = PaymentInfoViewModel.CancelSubscription();
            }
            return canceled;
        }

        /// <summary>
        /// Same pattern as CancelSubscription: false when no PaymentInfoVM is set.
        /// </summary>
        public bool SavePaymentInfo()
        {
            bool set = false;
            if (PaymentInfoViewModel != null)
            {
                set = PaymentInfoViewModel.SetPaymentInfo();
            }
            return set;
        }

        /// <summary>
        /// Sends whatever card, billing and plan values the PaymentInfoVM holds right now as a
        /// preview request with a hashed password. It needs PaymentInfoViewModel with card info,
        /// billing info and a selected plan. The property change raised afterwards makes bindings
        /// on PaymentInfoViewModel read it again.
        /// </summary>
        public InvoiceInfo GenerateInvoice()
        {
            var cred = ApplicationContext.Instance.GetCredentials(true);

            IBillingServiceApi billingService = ZuoraBillingService.GetInstance();
            SubscriptionPreview sub = new SubscriptionPreview()
            {
                Email = cred.ID,
                PasswordHash = PreRegistrationHelper.GetPasswordHash(cred.Password),
                DeviceId = Utils.HardwareIdentifier.ReadLocal().Id,
 
                // Credit Card Info
                CreditCardType = this._paymentInfoVM.CreditCardInfo.CardType.CardType,
                CreditCardAddress1 = this._paymentInfoVM.BillingInfo.BillingAddress1,
                CreditCardAddress2 = this._paymentInfoVM.BillingInfo.BillingAddress2,
                CreditCardCity = this._paymentInfoVM.BillingInfo.City,
                CreditCardState = this._paymentInfoVM.BillingInfo.State,
                CreditCardPostalCode = this._paymentInfoVM.BillingInfo.Zip,
                CreditCardCountry = this._paymentInfoVM.BillingInfo.Country,
                CreditCardHolderName = this._paymentInfoVM.CreditCardInfo.NameOnCreditCard,
                CreditCardNumber = this._paymentInfoVM.CreditCardInfo.CreditCardNumber,
                CreditCardExpirationYear = this._paymentInfoVM.CreditCardInfo.ExpirationDateYearInt,
                CreditCardExpirationMonth = this._paymentInfoVM.CreditCardInfo.ExpirationDateMonthInt,
                CreditCardSecurityCode = this._paymentInfoVM.CreditCardInfo.SecurityCode,
                AutoRenew = this._paymentInfoVM.PlanVM.SelectedPlan.AutoRenew,
                ProductRatePlanChargeId = this._paymentInfoVM.PlanVM.SelectedPlan.ProductRatePlanChargeId,
                ProductRatePlanId = this._paymentInfoVM.PlanVM.SelectedPlan.ProductRatePlanId
            };
            InvoiceInfo info = billingService.GetInvoiceData(sub, Utils.HardwareIdentifier.ReadLocal().Id);
            OnPropertyChanged("PaymentInfoViewModel");
            return info;
        }

        /// <summary>
        /// The purchase request carries only identity, device, plan IDs and auto-renew; no card
        /// fields go into it. The service's PurchaseStatus is returned unchanged.
        /// </summary>
        public PurchaseStatus PayForPlan()
        {
            IBillingServiceApi billingService = ZuoraBillingService.GetInstance();
            var cred = ApplicationContext.Instance.GetCredentials(true);
            UserSubscription sub = new UserSubscription()
            {
                Email = cred.ID,
                PasswordHash = PreRegistrationHelper.GetPasswordHash(cred.Password),
                DeviceId = Utils.HardwareIdentifier.ReadLocal().Id,
                AutoRenew = this._paymentInfoVM.PlanVM.SelectedPlan.AutoRenew,
                ProductRatePlanId = this._paymentInfoVM.PlanVM.SelectedPlan.ProductRatePlanId,
                ProductRatePlanChargeId = this._paymentInfoVM.PlanVM.SelectedPlan.ProductRatePlanChargeId
            };
            PurchaseStatus status = billingService.UpgradeToPaidPlan(sub);
            return status;
        }

        /// <summary>
        /// Introduced this suporting method for the payment windows
        /// so that it can save just the auto renew setting based on
        /// the check box
        /// </summary>
        public bool SaveAutoRenewal(bool newValue)
        {
            // Looks up the user's current subscription plan first because SetAutoRenew needs its
            // SubscriptionPlanId; when no plan comes back, the method returns false and
            // SetAutoRenew is not called.
            Credentials cred = ApplicationContext.Instance.GetCredentials(true);
            IBillingServiceApi billingService = ZuoraBillingService.GetInstance();
            SubscriptionPlan plan = billingService.GetUserSubscriptionPlan(cred.ID, cred.Password, Utils.HardwareIdentifier.ReadLocal().Id);
            return (plan != null && billingService.SetAutoRenew(cred.ID, cred.Password, Utils.HardwareIdentifier.ReadLocal().Id,
                plan.SubscriptionPlanId, newValue));
        }

        /// <summary>
        /// Indicates whether or not the device id has already been registered to the SDR project.
        /// </summary>
        /// <returns>Boolean indicating whether or not the device id has already been registered to the SDR project</returns>
        public bool DeviceRequiresRegistration()
        {
            // Returns true when the status call fails, when the status is 'D' in either case, or
            // when the account is flagged deletion-eligible; it returns false only for a
            // successful call that meets neither condition.
            ConnectedAccountStatus connectedAccountStatus = null;

            IBillingServiceApi billingService = ZuoraBillingService.GetInstance();
            Credentials cred = ApplicationContext.Instance.GetCredentials(true);
            string deviceId = Utils.HardwareIdentifier.ReadLocal().Id;

            connectedAccountStatus = billingService.GetConnectedAccountStatus(deviceId);

            if (!connectedAccountStatus.Success)
            {
                return true;
            }

            // Set the result based on whether or not the service returned the account as being deleted, or if the
            // service call indicates the user is eligible for deletion.
            if (char.ToUpper(connectedAccountStatus.Status) == 'D' ||
                connectedAccountStatus.IsDeletionEligible)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Revert the deletion requested flag for an account
        /// </summary>
        /// <returns>True if successful</returns>
        public bool CancelDeviceRegistration()
        {
            // Sends null for every account field except the fourth argument and returns the
            // service's result directly.
            IBillingServiceApi billingService = ZuoraBillingService.GetInstance();
            string deviceId = Utils.HardwareIdentifier.ReadLocal().Id;

            return billingService.UpdateAccount(deviceId,
                                                null,
                                                null,
                                                "TRUE",
                                                null,
                                                null);
        }


        #endregion Public Methods

        #region Properties

        /// <summary>
        /// Collection of failures found in Validation
        /// </summary>
        public ObservableCollection<ValidationFailure> ValidationErrors
        {
            get
            {
                return validationErrors;
            }
            // Replacing the collection raises a change notification so bound views follow the new
            // instance.
            set
            {
                validationErrors = value;
                OnPropertyChanged("ValidationErrors");
            }
        }

        #endregion Properties

        /// <summary>
        /// The validator is built once with this view model and reused on later calls.
        /// </summary>
        public void Validate()
        {
            if (_paymentInfoWindowValidator == null)
            {
                _paymentInfoWindowValidator = new PaymentInfoWindowValidator(this);
            }
            _paymentInfoWindowValidator.Validate();
        }
    }
}
