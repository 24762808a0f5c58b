/*
 * Shows the trial or subscription offer and the price of the first available plan. The constructor
 * binds the XAML to this control, then chains two background fetches: plans first, then user
 * prices, which are merged into those plans and rendered. On Loaded, and whenever RefreshOffers
 * runs, a BackgroundWorker fetches the user's subscription plan; its completion handler updates
 * the trial dates in AgentGlobalSettings and decides whether the header stays shown. An hourly
 * timer and that handler both recompute DaysRemaining from the stored dates and push it to the
 * texts through UpdateUi.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Navigation;
using System.Runtime.CompilerServices;
using IxnoLia.Pages.Payment;
using IxnoLia.UI.Controls.OfferControls.ViewModel;
using IxnoLia.UI.Controls.Payment.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.AsyncHelpers;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using ClusterAssignmentService = Connected.ClusterAssignmentService;

namespace IxnoLia.Pages.Settings
{
    /// <summary>
    /// Interaction logic for OfferHeaderControl.xaml
    /// </summary>
    public partial class OfferHeaderControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts true, but the constructor overwrites it right away with the persisted
        /// AgentGlobalSettings.ShowOfferHeader value.
        /// </summary>
        private bool _isOfferOpen = true;

        /// <summary>
        /// Serves two purposes: it is the placeholder day count shown until real dates are known,
        /// and it is the renewal warning window for plans that are not monthly.
        /// </summary>
        private const int DefaultTrialPeriod = 30;
        private DateTime _trialEndDate;
        private int _daysRemaining;

        /// <summary>
        /// Stays null until FetchAvailablePlansAsyncCompletedHandler runs, and the user-price
        /// handler dereferences it, so the two fetches must stay chained in that order.
        /// </summary>
        private PaymentPlanVM _paymentPlanVM;

        /// <summary>
        /// Drives the XAML: true hides panelCollapsedOffer through its DataTrigger and shows
        /// GridOffer through BoolToVisibility. The change notification is what makes both of them
        /// react.
        /// </summary>
        public bool IsOfferOpen
        {
            get { return _isOfferOpen; }
            set
            {
                _isOfferOpen = value;
                OnPropertyChanged("IsOfferOpen");
            }
        }

        /// <summary>
        /// Writes through to AgentGlobalSettings.TrialEndDate, which the day calculations read, so
        /// a fetched end date takes effect there.
        /// </summary>
        public DateTime TrialEndDate
        {
            get { return _trialEndDate; }
            set
            {
                _trialEndDate = value;
                AgentGlobalSettings.TrialEndDate = value;
                OnPropertyChanged("TrialEndDate");
            }
        }

        /// <summary>
        /// Has no backing field and raises no change notification. It reads and writes
        /// AgentGlobalSettings directly.
        /// </summary>
        public DateTime TrialStartDate
        {
            get { return AgentGlobalSettings.TrialStartDate; }
            set
            {
                AgentGlobalSettings.TrialStartDate = value;
            }
        }

        public int DaysRemaining
        {
            get { return _daysRemaining; }
            set
            {
                _daysRemaining = value;
                OnPropertyChanged("DaysRemaining");
            }
        }

        public FreeTrialOfferViewModel TrialOfferViewModel { get; set; }

        private readonly DispatcherTimer _offerRefreshTimer;

        /// <summary>
        /// Setting DataContext to this lets the IsOfferOpen bindings in the XAML resolve, while the
        /// embedded trial control binds to its own view model instead.
        /// </summary>
        public OfferHeaderControl()
        {
            InitializeComponent();

            this.DataContext = this;

            TrialOfferViewModel = new FreeTrialOfferViewModel();
            freeTrialOfferControl.DataContext = TrialOfferViewModel;

            // A MinValue start date means no trial start was ever stored, so the first run records
            // the current UTC time as the start.
            if (TrialStartDate == DateTime.MinValue)
            {
                TrialStartDate = DateTime.UtcNow;
            }

            IsOfferOpen = AgentGlobalSettings.ShowOfferHeader;

            // Once a renewing or distant subscription has been detected, the collapsed "Show
            // offer" strip also stays hidden on later startups.
            if (AgentGlobalSettings.RemoveOfferHeaderBecauseSubscriptionActive)
            {
                panelCollapsedOffer.Visibility = Visibility.Collapsed;
            }

            hyperlinkHideOffer.RequestNavigate += hyperlinkHideOffer_RequestNavigate;
            hyperlinkShowOffer.RequestNavigate += hyperlinkShowOffer_RequestNavigate;

            // Until the subscription check or the timer computes the real value, both
            // DaysRemaining and the collapsed text show the 30-day default.
            DaysRemaining = DefaultTrialPeriod;

            var collapsedOfferText = string.Format(IxnoLia.UI.Resources.Resources.MainWindow_OfferHeader_CollapsedOfferText, DaysRemaining);
            TextBlockOfferCollapsedText.Text = collapsedOfferText;

            // Fetch Prices for all available subscription plans
            Action<Dispatcher, EventHandler<AsyncEventArgsGeneric<List<ClusterAssignmentService.Datacontracts.SubscriptionPlan>>>> worker = PaymentPlanVM.FetchAvailablePlansAsync;
            // Invokes the plan fetch on a thread-pool thread and passes it this control's
            // Dispatcher and the completion handler. The price fetch is started only from that
            // handler.
            worker.BeginInvoke(Dispatcher, FetchAvailablePlansAsyncCompletedHandler, null, null);

            Loaded += OfferHeaderControl_Loaded;

            _offerRefreshTimer = new DispatcherTimer();
            _offerRefreshTimer.Tick += _offerRefreshTimer_Tick;
            _offerRefreshTimer.Interval = TimeSpan.FromHours(1);
            _offerRefreshTimer.Start();
        }

        #region Async calls handling

        /// <summary>
        /// Builds the plan view model from the fetched list, then starts the user price fetch,
        /// whose handler fills in discounts on these same plans.
        /// </summary>
        private void FetchAvailablePlansAsyncCompletedHandler(object sender, AsyncEventArgsGeneric<List<ClusterAssignmentService.Datacontracts.SubscriptionPlan>> availablePlansArgs)
        {
            _paymentPlanVM = new PaymentPlanVM(availablePlansArgs.ResultData, true, false);

            Action<Dispatcher, EventHandler<AsyncEventArgsGeneric<List<ClusterAssignmentService.Datacontracts.UserPrice>>>> worker = PaymentPlanVM.FetchUserPricesAsync;
            worker.BeginInvoke(Dispatcher, FetchUserPricesAsyncCompletedHandler, null, null);
        }

        /// <summary>
        /// Merges per-user prices into the available plans by ProductRatePlanId. A price is applied
        /// only when it carries a Discount, and NetPrice is set only alongside one. Only the first
        /// plan is rendered, and nothing is rendered when the plan list is empty.
        /// </summary>
        private void FetchUserPricesAsyncCompletedHandler(object sender, AsyncEventArgsGeneric<List<ClusterAssignmentService.Datacontracts.UserPrice>> userPriceArgs)
        {
            // Set Prices for the available plans
            var userPrices = userPriceArgs.ResultData;
            if (userPrices != null)
            {
                foreach (var userPrice in userPrices)
                {
                    foreach (var availablePlan in _paymentPlanVM.AvailablePlans)
                    {
                        if (availablePlan.ProductRatePlanId == userPrice.ProductRatePlanId)
                        {
                            if (userPrice.Discount.HasValue)
                            {
                                availablePlan.Discount = userPrice.Discount.Value;
                                if (userPrice.NetAmount.HasValue)
                                {
                                    availablePlan.NetPrice = userPrice.NetAmount.Value;
                                }
                            }
                        }
                    }
                }
            }

            // With a discount, for example a list price of 10 and a net price of 8 billed monthly,
            // this shows a struck-through "$10" and a bold "$8/Month". Without a discount, the
            // list price and its strike line are collapsed and the bold text becomes "$10/Month".
            if (_paymentPlanVM.AvailablePlans.Count > 0)
            {
                var listPrice = _paymentPlanVM.AvailablePlans[0].ListPrice;
                var formattedListPrice = FormatPrice(listPrice);

                TextBlockListPrice.Text = formattedListPrice;

                var netPriceText = string.Empty;
                if (_paymentPlanVM.AvailablePlans[0].Discount > 0)
                {
                    var netPrice = _paymentPlanVM.AvailablePlans[0].NetPrice;
                    var formattedNetPrice = FormatPrice(netPrice);

                    var duration = _paymentPlanVM.AvailablePlans[0].BillingPeriod;
                    var formattedBillingDuration = FormatDuration(duration);

                    netPriceText = formattedNetPrice + "/" + formattedBillingDuration;
                    TextBlockEmphasizedPrice.Text = netPriceText;
                }
                else
                {
                    Plan1TextStrikeThrough.Visibility = Visibility.Collapsed;
                    TextBlockListPrice.Visibility = Visibility.Collapsed;

                    var duration = _paymentPlanVM.AvailablePlans[0].BillingPeriod;
                    var formattedBillingDuration = FormatDuration(duration);
                    TextBlockEmphasizedPrice.Text = formattedListPrice + "/" + formattedBillingDuration;
                }
            }
        }

        #endregion

        #region Group Offer rendering

        /// <summary>
        /// Formats the price to skip cents if the number is exact.
        /// </summary>
        /// <param name="price">The price.</param>
        /// <returns></returns>
        private string FormatPrice(decimal price)
        {
            // Truncates rather than rounds. For example, 9.99 gives 9 dollars and 99 cents, which
            // formats as "$9.99". 10.50 gives "$10.50", and 10.00 gives "$10" with no cents part.
            var dollars = (int)Math.Truncate(price);
            var cents = (int)((price - dollars) * 100);

            var formattedPrice = "$" + dollars;
            if (cents > 0)
            {
                formattedPrice += "." + cents.ToString("00");
            }

            return formattedPrice;
        }

        /// <summary>
        /// A billing period of 12 maps to the Year resource string; every other value, including 1,
        /// maps to Month.
        /// </summary>
        private string FormatDuration(long duration)
        {
            if (duration == 12)
            {
                return IxnoLia.UI.Resources.Resources.Year;
            }
            else
            {
                return IxnoLia.UI.Resources.Resources.Month;
            }
        }

        /// <summary>
        /// Runs hourly on the UI thread so that the remaining days tick down while the window stays
        /// open, without refetching anything.
        /// </summary>
        void _offerRefreshTimer_Tick(object sender, EventArgs e)
        {
            DaysRemaining = FreeTrialOfferViewModel.CalculateDaysRemaining(AgentGlobalSettings.TrialStartDate, AgentGlobalSettings.TrialEndDate);
            UpdateUi(DaysRemaining);
        }

        #endregion

        #region Download of user's subscriptions plan

        void OfferHeaderControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            // The subscription is refetched only when it has never been checked, or when the last
            // check is more than two days old. For example, a check on Monday at 10:00 is repeated
            // only after Wednesday at 10:00. Otherwise the stored dates are used as they are.
            if (DateTime.Now > (AgentGlobalSettings.LastTrialCheck + TimeSpan.FromDays(2)) || AgentGlobalSettings.LastTrialCheck == DateTime.MinValue)
            {
                var workerBackground = new BackgroundWorker();
                workerBackground.DoWork += worker_FetchSubscriptionPlan;
                workerBackground.RunWorkerCompleted += worker_FetchSubscriptionPlanCompleted;
                workerBackground.RunWorkerAsync();
            }
            else
            {
                DaysRemaining = FreeTrialOfferViewModel.CalculateDaysRemaining(AgentGlobalSettings.TrialStartDate, AgentGlobalSettings.TrialEndDate);
                UpdateUi(DaysRemaining);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the worker finishes. A null result means there is no plan or
        /// no end date, and it hides the trial texts instead.
        /// </summary>
        private void worker_FetchSubscriptionPlanCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null)
            {
                var plan = e.Result as ClusterAssignmentService.Datacontracts.SubscriptionPlan;

                // Dates are copied even for plans without a price, so the day count below always
                // reflects the server's latest dates.
                if (plan.SubscriptionEndDate != null)
                {
                    TrialEndDate = plan.SubscriptionEndDate.Value;
                    if (plan.SubscriptionStartDate != null)
                    {
                        TrialStartDate = plan.SubscriptionStartDate.Value;
                    }
                }

                // A plan with no price, or a price of zero, leaves the header's visibility
                // unchanged. An auto-renewing paid plan always hides it.
                if (plan.ListPrice != null && plan.ListPrice.Value != 0)
                {
                    var subscriptionPlan = new PaymentPlan(plan);

                    if (subscriptionPlan.AutoRenew)
                    {
                        HideOfferHeader();
                    }
                    else
                    {
                        // Monthly plans warn within 7 days of their end, other plans within 30.
                        // For example, a monthly plan ending in 5 days shows the subscribed-offer
                        // text, while a yearly plan ending in 45 days hides the header. The worker
                        // only returns plans whose end date has a value, so .Value below does not
                        // throw.
                        var checkValue = subscriptionPlan.IsMonthly ? 7 : DefaultTrialPeriod;

                        if (plan.SubscriptionEndDate.Value - DateTime.Now < TimeSpan.FromDays(checkValue))
                        {
                            TrialOfferViewModel.MakeSubscribedOfferText();
                            ShowOfferHeader();
                        }
                        else
                        {
                            HideOfferHeader();
                        }
                    }
                }

                // Recording the check time here is what lets the two-day rule in
                // OfferHeaderControl_Loaded skip the next fetch.
                AgentGlobalSettings.LastTrialCheck = DateTime.Now;
                if (IsOfferOpen)
                {
                    DaysRemaining = FreeTrialOfferViewModel.CalculateDaysRemaining(AgentGlobalSettings.TrialStartDate, AgentGlobalSettings.TrialEndDate);
                    UpdateUi(DaysRemaining);
                }
            }
            else
            {
                // Hidden, rather than Collapsed, keeps the space these elements occupy in the
                // layout.
                freeTrialOfferControl.Visibility = Visibility.Hidden;
                OfferLine1.Visibility = Visibility.Hidden;
                TextBlockOfferCollapsedText.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Persists both flags, so that the constructor keeps the header closed and the collapsed
        /// strip removed on the next start.
        /// </summary>
        private void HideOfferHeader()
        {
            IsOfferOpen = false;
            AgentGlobalSettings.ShowOfferHeader = false;
            AgentGlobalSettings.RemoveOfferHeaderBecauseSubscriptionActive = true;
            panelCollapsedOffer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the removal flag, so the collapsed strip is no longer suppressed at startup.
        /// </summary>
        private void ShowOfferHeader()
        {
            IsOfferOpen = true;
            AgentGlobalSettings.ShowOfferHeader = true;
            AgentGlobalSettings.RemoveOfferHeaderBecauseSubscriptionActive = false;
        }

        private void UpdateUi(int daysRemaining)
        {
            var collapsedOfferText = string.Format(IxnoLia.UI.Resources.Resources.MainWindow_OfferHeader_CollapsedOfferText, daysRemaining);
            TextBlockOfferCollapsedText.Text = collapsedOfferText;
            TrialOfferViewModel.DaysRemaining = daysRemaining;
        }

        /// <summary>
        /// Worker function which retrieves the user subscription plan.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        private void worker_FetchSubscriptionPlan(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread and blocks until the initial login completes, because the
            // profile and credential calls that follow rely on it.
            ApplicationContext.Instance.WaitForInitialLogin();

            IAgentServiceApi apiClient = SoapAgentServiceApi.GetInstance();
            IBillingServiceApi billingService = ZuoraBillingService.GetInstance();
            var userProfile = apiClient.GetUserProfile();

            var credentials = new Credentials();
            try
            {
                credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
            }
            catch
            {
                credentials.ID = string.Empty;
                credentials.Password = string.Empty;
            }

            var password = string.Empty;

            if (credentials != null && !string.IsNullOrWhiteSpace(credentials.Password))
            {
                password = credentials.Password;
            }
            else
            {
                password = "abc";
            }

            // The billing service is queried with the profile email and the local hardware
            // identifier.
            var userSubscriptionPlan = billingService.GetUserSubscriptionPlan(userProfile.email, password, HardwareIdentifier.ReadLocal().Id);
            // A plan without an end date is reported as null, the same as no plan at all.
            if (userSubscriptionPlan != null)
            {
                if (userSubscriptionPlan.SubscriptionEndDate.HasValue)
                {
                    e.Result = userSubscriptionPlan;
                    return;
                }
            }

            e.Result = null;
        }

        #endregion

        #region Expand / Collapse Offer sub-panel

        /// <summary>
        /// Saves the user's choice so that the next startup opens the header in the same state.
        /// </summary>
        void hyperlinkShowOffer_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            IsOfferOpen = true;
            AgentGlobalSettings.ShowOfferHeader = IsOfferOpen;
        }

        void hyperlinkHideOffer_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            IsOfferOpen = false;
            AgentGlobalSettings.ShowOfferHeader = IsOfferOpen;
        }

        #endregion

        /// <summary>
        /// Unlike OfferHeaderControl_Loaded, this always fetches, whatever the time of the last
        /// check.
        /// </summary>
        public void RefreshOffers()
        {
            var workerBackground = new BackgroundWorker();
            workerBackground.DoWork += worker_FetchSubscriptionPlan;
            workerBackground.RunWorkerCompleted += worker_FetchSubscriptionPlanCompleted;
            workerBackground.RunWorkerAsync();
        }

        private void OfferButton_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this);
            // RefreshOffers runs once this call returns, so any subscription change from the
            // payment window is picked up.
            PaymentWindow.OpenPaymentWindow(mainWindow, true, false);
            RefreshOffers();
        }

        #region INPC Support

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying the handler to a local means a subscriber that detaches between the null
            // check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
