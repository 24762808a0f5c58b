using System.Collections.Generic;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Controls.Payment.ViewModel
{
    /// <summary>
    /// The payment details of the user on this device: the card and its billing address, the plan,
    /// and the billing service calls that change them (card, auto-renew, renewal, cancellation).
    /// </summary>
    public class PaymentInfoVM : ViewModelBase
    {
        private PaymentPlanVM _planVM;

        /// <summary>
        /// Without a plan, the plan is the user's subscription; an online purchase starts from an
        /// empty card, else the card on file is read.
        /// </summary>
        public PaymentInfoVM(string email, string password, PaymentPlanVM plan = null, bool isOnlinePurchase = false)
        {
            Email = email;
            Password = password;
            IBillingServiceApi billing = ZuoraBillingService.GetInstance();
            PaymentInfo = isOnlinePurchase ? null : billing.GetPaymentInfo(email, password, DeviceId);
            CreditCardInfo = new CreditCardVM(PaymentInfo);
            BillingInfo = new BillingInfoVM(PaymentInfo);
            if (plan == null)
            {
                SubscriptionPlan subscription = billing.GetUserSubscriptionPlan(email, password, DeviceId);
                plan = new PaymentPlanVM(subscription == null ? null : new List<SubscriptionPlan> { subscription }, false, false);
            }
            PlanVM = plan;
        }

        private static string DeviceId
        {
            get { return HardwareIdentifier.ReadLocal().Id; }
        }

        public string Email { get; private set; }

        public string Password { get; private set; }

        /// <summary>The card on file as read, or null.</summary>
        public PaymentInfo PaymentInfo { get; private set; }

        public CreditCardVM CreditCardInfo { get; private set; }

        public BillingInfoVM BillingInfo { get; private set; }

        public PaymentPlanVM PlanVM
        {
            get { return _planVM; }
            set { _planVM = value; OnPropertyChanged("PlanVM"); }
        }

        /// <summary>The user entered a card for the purchase.</summary>
        public bool PaymentInfoChanged { get; set; }

        /// <summary>Puts the card and billing address entered on file.</summary>
        public bool SetPaymentInfo()
        {
            var paymentInfo = new PaymentInfo
            {
                CreditCardType = CreditCardInfo.CardType == null ? null : CreditCardInfo.CardType.CardType,
                CreditCardHolderName = CreditCardInfo.NameOnCreditCard,
                CreditCardNumber = CreditCardInfo.CreditCardNumber,
                CreditCardExpirationMonth = CreditCardInfo.ExpirationDateMonthInt,
                CreditCardExpirationYear = CreditCardInfo.ExpirationDateYearInt,
                CreditCardSecurityCode = CreditCardInfo.SecurityCode,
                CreditCardAddress1 = BillingInfo.BillingAddress1,
                CreditCardAddress2 = BillingInfo.BillingAddress2,
                CreditCardCity = BillingInfo.City,
                CreditCardState = BillingInfo.State,
                CreditCardPostalCode = BillingInfo.Zip,
                CreditCardCountry = BillingInfo.Country
            };
            return ZuoraBillingService.GetInstance().SetPaymentInfo(Email, Password, DeviceId, paymentInfo);
        }

        /// <summary>Saves whether the subscription renews by itself, as the plan now says.</summary>
        public bool SaveAutoRenewal()
        {
            PaymentPlan plan = PlanVM.SelectedPlan;
            return plan != null && ZuoraBillingService.GetInstance().SetAutoRenew(Email, Password, DeviceId, plan.SubscriptionPlanId, plan.AutoRenew);
        }

        /// <summary>Pays the subscription for one more period with the card on file.</summary>
        public bool RenewUserSubscription()
        {
            return ZuoraBillingService.GetInstance().RenewSubscription(Email, Password, DeviceId);
        }

        public bool CancelSubscription()
        {
            return ZuoraBillingService.GetInstance().CancelSubscription(Email, Password, DeviceId);
        }
    }
}
