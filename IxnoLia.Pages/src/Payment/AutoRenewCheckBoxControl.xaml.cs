/*
 * Code-behind for a payment user control that adds no logic of its own beyond loading its XAML
 * markup.
 */
using System.Windows.Controls;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// Interaction logic for AutoRenewCheckBoxControl.xaml
    /// </summary>
    public partial class AutoRenewCheckBoxControl : UserControl
    {
        public AutoRenewCheckBoxControl()
        {
            InitializeComponent();
        }
    }
}
