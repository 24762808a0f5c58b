/*
 * The subscription purchase wizard: a modal window whose frame starts at SubscriptionPlanPage and
 * goes on through the payment details, the review with its tax, the purchase and the
 * confirmation. Opened from the offer header, the tray's upgrade balloon, the settings' payment
 * tab, and for an expired account (no way to close it before the purchase then).
 */
using System.Windows;
using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;

namespace IxnoLia.Pages.Payment
{
    public partial class PaymentWindow : AutonomyWindow
    {
        public PaymentWindow()
        {
            InitializeComponent();
        }

        /// <summary>Opens the wizard for the signed-in user (asking them to sign in when none is).</summary>
        public static void OpenPaymentWindow(Window parent, bool showCancelButton, bool hasExpiredSubscription)
        {
            Credentials credentials = ApplicationContext.Instance.GetCredentials(true);
            if (credentials != null)
            {
                OpenPaymentWindow(parent, credentials.ID, credentials.Password, showCancelButton, hasExpiredSubscription);
            }
        }

        /// <summary>Shows the wizard for the user and returns when it is closed.</summary>
        public static void OpenPaymentWindow(Window parent, string email, string password, bool showCancelButton, bool hasExpiredSubscription)
        {
            var window = new PaymentWindow
            {
                HideClose = !showCancelButton,
                WindowStartupLocation = parent != null && parent.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            if (parent != null && parent.IsVisible)
            {
                window.Owner = parent;
            }
            window.paymentFrame.Navigate(new SubscriptionPlanPage(email, password, showCancelButton, hasExpiredSubscription));
            window.ShowDialog();
        }
    }
}
