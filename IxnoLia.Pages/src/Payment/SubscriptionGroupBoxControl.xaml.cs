/*
 * Code-behind for a subscription panel that turns its renew, subscribe and auto-renew clicks into
 * events for the hosting page, and runs subscription cancellation itself. Cancellation asks for
 * confirmation and shows a please-wait popup. It then calls the view model's CancelSubscription on
 * a background worker and, on completion, closes the popup and shows either a cancelled window or
 * an error. The view model is taken from DataContext on Loaded, and cancellation does nothing
 * while it is missing.
 */
#pragma warning disable 1591

namespace IxnoLia.Pages.Payment {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.ComponentModel;
    using System.Windows.Markup;
    using IxnoLia.Pages.Payment.Controls;
    using IxnoLia.UI.Controls.Dialogs;
    using IxnoLia.UI.Resources;

    /// <summary>
    /// SubscriptionGroupBoxControl.xaml
    /// </summary>
    public partial class SubscriptionGroupBoxControl : UserControl, IComponentConnector {
        
        public SubscriptionGroupBoxControl()
        {
            this.InitializeComponent();
            this.Loaded += new RoutedEventHandler(SubscriptionGroupBoxControl_Loaded);
            autoRenewCheckBoxControl.checkBoxAutoRenew.Click += new RoutedEventHandler(checkBoxAutoRenew_Clicked);
        }

        /// <summary>
        /// Null until Loaded runs, and also null when DataContext is not a
        /// PaymentInformationViewModel.
        /// </summary>
        private PaymentInformationViewModel _viewModel;

        /// <summary>
        /// Stores its value under the ShowInvoice dependency property registered by
        /// PaymentSummaryUserControl, in this control's own property store.
        /// </summary>
        public Boolean ShowInvoice {
            get { return (Boolean)GetValue(PaymentSummaryUserControl.ShowInvoiceProperty); }
            set { SetValue(PaymentSummaryUserControl.ShowInvoiceProperty, value); }
        }

        public event Action SubscribeEvent;
        public event Action RenewEvent;
        public event Action SubscriptionCancelledEvent;
        public event Action<Boolean> AutoRenewSettingChangedEvent;

        private void SubscriptionGroupBoxControl_Loaded(object sender, RoutedEventArgs e) {
            _viewModel = DataContext as PaymentInformationViewModel;
        }

        private void buttonRenew_Click(object sender, RoutedEventArgs e) {
            if (RenewEvent != null) {
                RenewEvent();
            }
        }

        private void buttonSubscribe_Click(object sender, RoutedEventArgs e) {
            if (SubscribeEvent != null) {
                SubscribeEvent();
            }
        }

        private void checkBoxAutoRenew_Clicked(object sender, RoutedEventArgs e) {
            if (AutoRenewSettingChangedEvent != null) {
                AutoRenewSettingChangedEvent(true);
            }
        }

        private void hyperlinkCancelSubscription_Click(object sender, RoutedEventArgs e) {
            var subscriptionCancelConfirmationWindow = new SubscriptionCancelConfirmationWindow
                                                           {
                                                               Owner = Window.GetWindow(this),
                                                               ShowInTaskbar = false
                                                           };

            var dialogResult = subscriptionCancelConfirmationWindow.ShowDialog();

            // Proceeds only when the user confirmed (ShowDialog returned true) and a view model
            // was captured; a false or null result leaves the subscription as it is.
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue && (_viewModel != null)) {
                // Shown modeless before the worker starts, so the UI thread stays responsive; the
                // popup reference rides in the worker result so the completion handler can close
                // it.
                var pleaseWaitPopupWindow = ShowPleaseWaitPopupWindow();
                var subscriptionCancellationWorker = new System.ComponentModel.BackgroundWorker();
                subscriptionCancellationWorker.DoWork +=
                    (workerSender, cancelSubscriptionWorkArgs) => {
                        if (_viewModel != null) {
                            var cancellationSubscriptionStatus = _viewModel.CancelSubscription();

                            // Index 0 holds the bool cancellation status and index 1 the popup,
                            // the layout the completion handler checks for.
                            cancelSubscriptionWorkArgs.Result = new object[] {
                                                                                 cancellationSubscriptionStatus,
                                                                                 pleaseWaitPopupWindow
                                                                             };
                        }
                    };
                subscriptionCancellationWorker.RunWorkerCompleted +=
                    subscriptionCancellationWorker_RunWorkerCompleted;
                // DoWork runs on a thread-pool thread, while RunWorkerCompleted is raised back on
                // the UI thread that started the worker, so the handler can open windows.
                subscriptionCancellationWorker.RunWorkerAsync();
            }
        }

        private void subscriptionCancellationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            var resultArray = e.Result as object[];
            // Any result that is not a two-element array is ignored, leaving the handler with
            // nothing to do.
            if ((resultArray != null) && (resultArray.Length == 2)) {
                var cancellationSubscriptionStatus = (bool) resultArray[0];
                var pleaseWaitPopupWindow = resultArray[1] as PleaseWaitPopupWindow;
                ClosePleaseWaitPopupWindow(pleaseWaitPopupWindow);

                if (cancellationSubscriptionStatus) {
                    // The && chain stops at the first null link among the view model and
                    // PaymentInfoViewModel, giving false instead of throwing.
                    var freeTrialSubscription = ((_viewModel != null)
                                                 &&
                                                 (_viewModel.PaymentInfoViewModel != null)
                                                 &&
                                                 _viewModel.PaymentInfoViewModel.PlanVM.SelectedPlan.FreeTrial);
                    var subscriptionCancelledWindow = new SubscriptionCancelledWindow
                                                          {
                                                              Owner = Window.GetWindow(this),
                                                              FreeTrial = freeTrialSubscription
                                                          };
                    // Modal, so SubscriptionCancelledEvent fires only after the user closes the
                    // cancelled window.
                    subscriptionCancelledWindow.ShowDialog();

                    if (SubscriptionCancelledEvent != null) {
                        SubscriptionCancelledEvent();
                    }
                }
                else {
                    // A false status shows the cancel-failed message over the window that hosts
                    // this control.
                    MessageUtil.ShowError(Window.GetWindow(this), IxnoLia.UI.Resources.Resources.Error,
                                          IxnoLia.UI.Resources.Resources.Error_SubscriptionCancelFailedMessage);
                }
            }
        }

        /// <summary>
        /// The close button is hidden and the owner set before Show, so the popup opens centered on
        /// the hosting window.
        /// </summary>
        private PleaseWaitPopupWindow ShowPleaseWaitPopupWindow() {
            var pleaseWaitPopupWindow = new PleaseWaitPopupWindow {
                HideClose = true,
                PleaseWaitTitle = IxnoLia.UI.Resources.Resources.SubscriptionCancelPleaseWaitTitle,
                PleaseWaitHeadingText = IxnoLia.UI.Resources.Resources.SubscriptionPleaseWaitHeadingText,
            };
            pleaseWaitPopupWindow.ShowInTaskbar = false;
            pleaseWaitPopupWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            pleaseWaitPopupWindow.Owner = Window.GetWindow(this);
            pleaseWaitPopupWindow.Show();
            return pleaseWaitPopupWindow;
        }

        /// <summary>
        /// Accepts null because the popup comes out of the result array through an as-cast.
        /// </summary>
        private void ClosePleaseWaitPopupWindow(PleaseWaitPopupWindow pleaseWaitPopupWindow) {
            if (pleaseWaitPopupWindow != null) {
                pleaseWaitPopupWindow.Close();
            }
        }
    }
}
