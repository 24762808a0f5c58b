/*
 * Code-behind for the billing address group box, a user control whose content comes entirely from
 * its XAML markup.
 */
using System.Windows.Controls;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// Interaction logic for BillingAddressGroupBoxControl.xaml
    /// </summary>
    public partial class BillingAddressGroupBoxControl : UserControl
    {
        public BillingAddressGroupBoxControl()
        {
            InitializeComponent();
        }        
    }
}
