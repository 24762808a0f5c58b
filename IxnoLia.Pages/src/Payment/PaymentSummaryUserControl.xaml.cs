/*
 * Displays a payment summary bound to a PaymentInformationViewModel and exposes flags and button
 * text that its markup can bind to. Callers hand over the view model through SetDataContexts,
 * which stores it in ViewModel and makes it the DataContext in one step, so bindings and code use
 * the same object.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// Interaction logic for PaymentSummaryUserControl.xaml
    /// </summary>
    public partial class PaymentSummaryUserControl : UserControl
    {
        #region Constructor
        public PaymentSummaryUserControl()
        {
            InitializeComponent();
        }
        #endregion

        #region Functions
        /// <summary>
        /// Both ViewModel and DataContext are set here; setting only DataContext would leave
        /// ViewModel null for code that reads it.
        /// </summary>
        public void SetDataContexts(PaymentInformationViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = viewModel;
        }
        #endregion

        #region Events
        public event Action PaymentInfoChangedEvent;
        #endregion

        #region Dependency Properties
        /// <summary>
        /// These are registered as dependency properties so markup can bind or style them. Their
        /// defaults are false, an empty string and false.
        /// </summary>
        public static readonly DependencyProperty ShowInvoiceProperty = DependencyProperty.Register("ShowInvoice", typeof(bool), typeof(SubscriptionGroupBoxControl), new PropertyMetadata(false));
        public static readonly DependencyProperty SubscribeButtonContentProperty = DependencyProperty.Register("SubscribeButtonContent", typeof(string), typeof(SubscriptionGroupBoxControl), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty ShowCancelSubscriptionLinkProperty = DependencyProperty.Register("ShowCancelSubscriptionLink", typeof(bool), typeof(PaymentSummaryUserControl), new PropertyMetadata(false));
        #endregion

        #region Properties
        /// <summary>
        /// Reads and writes go through GetValue and SetValue, so bound or styled values take
        /// effect. The value is false until it is set.
        /// </summary>
        public bool ShowInvoice
        {
            get { return (bool)GetValue(ShowInvoiceProperty); }
            set { SetValue(ShowInvoiceProperty, value); }
        }

        public string SubscribeButtonContent
        {
            get { return (string)GetValue(SubscribeButtonContentProperty); }
            set { SetValue(SubscribeButtonContentProperty, value); }
        }

        public bool ShowCancelSubscriptionLink
        {
            get { return (bool)GetValue(ShowCancelSubscriptionLinkProperty); }
            set { SetValue(ShowCancelSubscriptionLinkProperty, value); }
        }

        /// <summary>
        /// This is a plain property, not bindable and without change notification. SetDataContexts
        /// sets it together with DataContext.
        /// </summary>
        public PaymentInformationViewModel ViewModel { set; get; }
        #endregion
    }
}
