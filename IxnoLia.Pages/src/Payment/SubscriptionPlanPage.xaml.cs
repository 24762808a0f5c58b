/*
 * Lets the user choose a subscription plan. The four-argument constructor loads the current
 * subscription, the plan list and promo discounts on a BackgroundWorker, and the completion
 * handler binds the resulting view model and sets up the page through Init. The other constructor
 * takes a view model that is already loaded and skips the fetch. Next then opens payment details,
 * building a new page when stored subscription or payment info exists and reusing a cached page
 * otherwise.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Controls.Payment.ViewModel;
using IxnoLia.UI.Resources;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using Connected.ClusterAssignmentService.Datacontracts;
using log4net;

namespace IxnoLia.Pages.Payment
{
	/// <summary>
	/// Interaction logic for SubscriptionPlanPage.xaml
	/// </summary>
	public partial class SubscriptionPlanPage : Page
	{
		private static readonly ILog log = LogManager.GetLogger(typeof (SubscriptionPlanPage));
		private readonly string email;
		private readonly string password;
		/// <summary>
		/// Cached only on the path without existing info, so returning to this page and pressing
		/// Next again reuses the same payment page.
		/// </summary>
		private PaymentInfoPage _paymentInfoPage;
		/// <summary>
		/// Set either by the constructor or by the worker's completion handler; Init and
		/// NextButton_Click dereference it.
		/// </summary>
		private PaymentPlanVM vm;

		public SubscriptionPlanPage(string email, string password, PaymentPlanVM vm)
		{
			InitializeComponent();
			this.email = email;
			this.password = password;
			this.vm = vm;
			this.DataContext = vm;
			Init();
		}

		public SubscriptionPlanPage(string email, string password, bool showCancelButton, bool hasExpiredSubscription)
		{
			InitializeComponent();

			// Kept disabled until the worker completes, because NextButton_Click reads vm, which
			// is still unset at this point.
			NextButton.IsEnabled = false;

			this.spinnerPlans.Visibility = Visibility.Visible;
			this.spinnerPlans.StartAnimation();

			this.email = email;
			this.password = password;

			var args = new WorkerArguments
			{
				ShowCancelButton = showCancelButton,
				HasExpiredSubscription = hasExpiredSubscription
			};

			log.Debug("Fetching user's current subscription");

			var worker = new BackgroundWorker();
			worker.DoWork += FetchPlanInfoThreadOnDoWork;
			worker.RunWorkerCompleted += FetchPlanInfoThreadOnRunWorkerCompleted;
			worker.RunWorkerAsync(args);
		}

		private void FetchPlanInfoThreadOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
		{
			// If the result is not a PaymentPlanVM, binding and Init are skipped, but the spinner
			// is still hidden and Next is still enabled.
			this.vm = runWorkerCompletedEventArgs.Result as PaymentPlanVM;

			if (this.vm != null)
			{
				if (this.vm.AvailablePlans.Count == 0)
				{
					throw new ApplicationException(IxnoLia.UI.Resources.Resources.SubscriptionPlan_ErrorNoPlans);
				}

				this.DataContext = this.vm;
				Init();
			}

			this.spinnerPlans.Visibility = Visibility.Hidden;
			NextButton.IsEnabled = true;
		}

		/// <summary>
		/// Runs on a pool thread, so it touches no controls; it only reads the readonly
		/// credentials, which are set before RunWorkerAsync.
		/// </summary>
		private void FetchPlanInfoThreadOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
		{
			bool showCancelButton = false;
			bool hasExpiredSubscription = false;
			
			var args = doWorkEventArgs.Argument as WorkerArguments;
			
			if (args != null)
			{
				showCancelButton = args.ShowCancelButton;
				hasExpiredSubscription = args.HasExpiredSubscription;
			}

			PaymentPlanVM paymentPlanVM;

			IBillingServiceApi billing = ZuoraBillingService.GetInstance();
			SubscriptionPlan existingPlanInfo = billing.GetUserSubscriptionPlan(email, password, HardwareIdentifier.ReadLocal().Id);
			
			// A plan whose list price is 0 counts as no paid subscription, so the else branch also
			// fetches stored payment info.
			bool existingSubscriptionInfo = existingPlanInfo != null && existingPlanInfo.SubscriptionPlanId != null  && existingPlanInfo.ListPrice > 0;
			
			log.Debug(String.Format("Existing payment info: {0}", existingSubscriptionInfo));

			PaymentInfo paymentInfo = null;

			if (existingSubscriptionInfo)
			{
				paymentPlanVM = PaymentPlanVM.FetchAvailablePlans(existingPlanInfo, showCancelButton, hasExpiredSubscription);
			}
			else
			{
				paymentPlanVM = PaymentPlanVM.FetchAvailablePlans(null, showCancelButton, hasExpiredSubscription);
				paymentInfo = billing.GetPaymentInfo(email, password, HardwareIdentifier.ReadLocal().Id);
			}

			paymentPlanVM.SelectedPlan.AutoRenew = paymentInfo != null && existingSubscriptionInfo ? existingPlanInfo.AutoRenew.GetValueOrDefault() : true;
			// True when a paid plan or stored payment info was found; NextButton_Click branches on
			// this.
			paymentPlanVM.HasExistingSubscriptionInfo = existingSubscriptionInfo || paymentInfo != null;

			// A price overrides a plan's discount only when its rate plan id matches and it has a
			// Discount; NetPrice changes only if NetAmount is also present. Example: Discount 10
			// with a null NetAmount sets Discount to 10 and leaves NetPrice unchanged.
			var userPrice = billing.GetPriceByPromoCode(PromotionalCode.Read());
			foreach (var price in userPrice)
			{
				foreach (var plan in paymentPlanVM.AvailablePlans)
				{
					if (price.ProductRatePlanId == plan.ProductRatePlanId)
					{
						if (price.Discount != null)
						{
							plan.Discount = (decimal)price.Discount;
							if (price.NetAmount != null)
							{
								plan.NetPrice = (decimal)price.NetAmount;
							}

						}
					}
				}
			}
			
			doWorkEventArgs.Result = paymentPlanVM;
		}

		/// <summary>
		/// Requires vm to be non-null; it switches the heading between subscribe and renew and
		/// shows the close button only when requested.
		/// </summary>
		private void Init()
		{
			if (vm.HasExpiredSubscriptionInfo)
			{
				SubscribeNow.Visibility = Visibility.Collapsed;
				RenewNow.Visibility = Visibility.Visible;
			}
			else
			{
				SubscribeNow.Visibility = Visibility.Visible;
				RenewNow.Visibility = Visibility.Collapsed;
			}

			if (vm.ShowCancelButton)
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
			{
				window.Close();
			}
		}

		private void NextButton_Click(object sender, RoutedEventArgs e)
		{
			if (vm.SelectedPlan == null)
			{
				MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_SubscriptionPlan_ErrorSelect);
				return;
			}

			if (vm.HasExistingSubscriptionInfo)
			{
				Cursor = Cursors.Wait;

				_paymentInfoPage = new PaymentInfoPage(new PaymentInfoVM(email, password, vm));
				NavigationService.Navigate(_paymentInfoPage);

				Cursor = Cursors.Arrow;
				return;
			}

			if (_paymentInfoPage == null)
			{
				_paymentInfoPage = new PaymentInfoPage(email, password, vm);
			}

			NavigationService.Navigate(_paymentInfoPage);
		}
		
		/// <summary>
		/// Carries the constructor flags into the worker; a null argument leaves both flags false.
		/// </summary>
		private class WorkerArguments
		{
			public bool ShowCancelButton { get; set; }
			public bool HasExpiredSubscription { get; set; }
		}
	}
}
