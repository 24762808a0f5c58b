/*
 * A yes/no dialog for confirming a subscription cancellation. Setting DialogResult closes the
 * modal window, so ShowDialog returns true for Yes and false for No.
 */
using System.Windows;

namespace IxnoLia.Pages.Payment.Controls
{
    /// <summary>
    /// Interaction logic for SubscriptionCancelConfirmationWindow.xaml
    /// </summary>
    public partial class SubscriptionCancelConfirmationWindow
    {
        public SubscriptionCancelConfirmationWindow()
        {
            InitializeComponent();
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
