using System.Windows.Controls;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// The invoice of the chosen plan: its price, the promotional discount, the tax and the total.
    /// </summary>
    public partial class SubscriptionInvoiceControl : UserControl
    {
        public SubscriptionInvoiceControl()
        {
            InitializeComponent();
        }
    }
}
