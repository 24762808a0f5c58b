/*
 * Ends the purchase wizard: it binds the payment view model for the invoice, shows the
 * confirmation number through a resource format, and lets the close button shut the hosting
 * window.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// The wizard's last step: the purchase went through; its confirmation number and invoice.
    /// </summary>
    public partial class ConfirmationPage : Page
    {
        public ConfirmationPage(PaymentInformationViewModel viewModel, string confirmationNumber)
        {
            InitializeComponent();
            DataContext = viewModel;
            ConfirmationNumberText.Text = string.Format(IxnoLia.UI.Resources.Resources.Confirmation_Number, confirmationNumber);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            // GetWindow gives null when the page sits in no window.
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
