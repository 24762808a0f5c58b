using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source.AsyncHelpers;
using IxnoLia.UI.Source.Service;

namespace IxnoLia.UI.Controls.Payment.ViewModel
{
    /// <summary>
    /// The plans the purchase wizard offers and the one chosen, with how the wizard was opened.
    /// The list of plans is asked of the billing service once and kept until ClearCache.
    /// </summary>
    public class PaymentPlanVM : ViewModelBase
    {
        private static readonly object CacheLock = new object();
        private static List<SubscriptionPlan> _availablePlans;

        private PaymentPlan _selectedPlan;

        public PaymentPlanVM(List<SubscriptionPlan> plans, bool showCancelButton, bool hasExpiredSubscription)
        {
            AvailablePlans = new ObservableCollection<PaymentPlan>((plans ?? new List<SubscriptionPlan>()).Select(p => new PaymentPlan(p)));
            SelectedPlan = AvailablePlans.FirstOrDefault();
            ShowCancelButton = showCancelButton;
            HasExpiredSubscriptionInfo = hasExpiredSubscription;
        }

        public ObservableCollection<PaymentPlan> AvailablePlans { get; private set; }

        public PaymentPlan SelectedPlan
        {
            get { return _selectedPlan; }
            set { _selectedPlan = value; OnPropertyChanged("SelectedPlan"); }
        }

        /// <summary>The wizard may be closed before the purchase (not so for an expired account).</summary>
        public bool ShowCancelButton { get; set; }

        /// <summary>The account has expired: the purchase renews it.</summary>
        public bool HasExpiredSubscriptionInfo { get; set; }

        /// <summary>The user has a paid subscription or a card on file.</summary>
        public bool HasExistingSubscriptionInfo { get; set; }

        /// <summary>Forgets the plans asked for, so the next fetch asks the billing service again.</summary>
        public static void ClearCache()
        {
            lock (CacheLock)
            {
                _availablePlans = null;
            }
        }

        private static List<SubscriptionPlan> GetAvailablePlans()
        {
            lock (CacheLock)
            {
                return _availablePlans ?? (_availablePlans = ZuoraBillingService.GetInstance().GetAvailablePlans());
            }
        }

        /// <summary>
        /// The plans that can be bought; the one of the user's current subscription is chosen,
        /// else the first.
        /// </summary>
        public static PaymentPlanVM FetchAvailablePlans(SubscriptionPlan currentPlan, bool showCancelButton, bool hasExpiredSubscription)
        {
            var vm = new PaymentPlanVM(GetAvailablePlans(), showCancelButton, hasExpiredSubscription);
            if (currentPlan != null)
            {
                vm.SelectedPlan = vm.AvailablePlans.FirstOrDefault(p => p.ProductRatePlanId == currentPlan.ProductRatePlanId) ?? vm.SelectedPlan;
            }
            return vm;
        }

        /// <summary>Asks for the plans on this thread and hands them to completed on the dispatcher's thread.</summary>
        public static void FetchAvailablePlansAsync(Dispatcher dispatcher, EventHandler<AsyncEventArgsGeneric<List<SubscriptionPlan>>> completed)
        {
            Complete(dispatcher, completed, GetAvailablePlans);
        }

        /// <summary>
        /// Asks for the promotional prices of this installation's code on this thread and hands
        /// them to completed on the dispatcher's thread.
        /// </summary>
        public static void FetchUserPricesAsync(Dispatcher dispatcher, EventHandler<AsyncEventArgsGeneric<List<UserPrice>>> completed)
        {
            Complete(dispatcher, completed, () => ZuoraBillingService.GetInstance().GetPriceByPromoCode(PromotionalCode.Read()));
        }

        private static void Complete<T>(Dispatcher dispatcher, EventHandler<AsyncEventArgsGeneric<T>> completed, Func<T> call)
        {
            var args = new AsyncEventArgsGeneric<T>();
            try
            {
                args.ResultData = call();
            }
            catch (Exception e)
            {
                args.Error = e;
            }
            dispatcher.BeginInvoke(completed, null, args);
        }

        /// <summary>Sets when the chosen plan, bought today, would end.</summary>
        public void SetNextExpirationDate()
        {
            if (SelectedPlan != null)
            {
                SelectedPlan.NextExpirationDate = DateTime.Today.AddMonths(SelectedPlan.BillingPeriod);
            }
        }
    }
}
