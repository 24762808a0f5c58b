using System;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Controls.Explorer.ViewModel;

namespace IxnoLia.UI.Controls.Payment.ViewModel
{
    /// <summary>
    /// A plan as the payment screens show it: a plan that can be bought, or the user's
    /// subscription to one; with the promotional discount and the tax of its invoice once known.
    /// </summary>
    public class PaymentPlan : ViewModelBase
    {
        private bool _autoRenew;
        private decimal _discount;
        private decimal _netPrice;
        private decimal _tax;
        private DateTime? _nextExpirationDate;

        public PaymentPlan(SubscriptionPlan plan)
        {
            SubscriptionPlanId = plan.SubscriptionPlanId;
            ProductRatePlanId = plan.ProductRatePlanId;
            ProductRatePlanChargeId = plan.ProductRatePlanChargeId;
            Name = plan.Name;
            ListPrice = plan.ListPrice.GetValueOrDefault();
            NetPrice = ListPrice;
            BillingPeriod = plan.BillingPeriodMonths;
            AutoRenew = plan.AutoRenew.GetValueOrDefault();
            SubscriptionStartDate = plan.SubscriptionStartDate;
            SubscriptionEndDate = plan.SubscriptionEndDate;
        }

        /// <summary>The ID of the user's subscription; null for a plan that can be bought.</summary>
        public string SubscriptionPlanId { get; private set; }
        public string ProductRatePlanId { get; private set; }
        public string ProductRatePlanChargeId { get; private set; }
        public string Name { get; private set; }
        public decimal ListPrice { get; private set; }
        /// <summary>The months one payment buys.</summary>
        public int BillingPeriod { get; private set; }
        public DateTime? SubscriptionStartDate { get; private set; }
        public DateTime? SubscriptionEndDate { get; private set; }

        public bool IsMonthly
        {
            get { return BillingPeriod == 1; }
        }

        public bool FreeTrial
        {
            get { return ListPrice == 0; }
        }

        /// <summary>The subscription has ended (a plan that can be bought has no end).</summary>
        public bool Expired
        {
            get { return SubscriptionEndDate.HasValue && SubscriptionEndDate.Value <= DateTime.Now; }
        }

        public bool AutoRenew
        {
            get { return _autoRenew; }
            set { _autoRenew = value; OnPropertyChanged("AutoRenew"); }
        }

        /// <summary>The amount a promotional code takes off the list price.</summary>
        public decimal Discount
        {
            get { return _discount; }
            set { _discount = value; OnPropertyChanged("Discount"); }
        }

        /// <summary>The price after the discount.</summary>
        public decimal NetPrice
        {
            get { return _netPrice; }
            set { _netPrice = value; OnPropertyChanged("NetPrice"); OnPropertyChanged("Total"); }
        }

        /// <summary>The tax of the invoice, once the billing address is known.</summary>
        public decimal Tax
        {
            get { return _tax; }
            set { _tax = value; OnPropertyChanged("Tax"); OnPropertyChanged("Total"); }
        }

        /// <summary>What the purchase charges: the price after the discount, and the tax.</summary>
        public decimal Total
        {
            get { return NetPrice + Tax; }
        }

        /// <summary>When the plan bought now would end.</summary>
        public DateTime? NextExpirationDate
        {
            get { return _nextExpirationDate; }
            set { _nextExpirationDate = value; OnPropertyChanged("NextExpirationDate"); }
        }
    }
}
