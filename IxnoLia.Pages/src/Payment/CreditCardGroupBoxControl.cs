/*
 * Code-behind for a user control that loads its markup content through InitializeComponent and
 * adds no behavior of its own.
 */
#pragma warning disable 1591

namespace IxnoLia.Pages.Payment {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    
    
    /// <summary>
    /// CreditCardGroupBoxControl
    /// </summary>
    public partial class CreditCardGroupBoxControl : System.Windows.Controls.UserControl {
        
        public CreditCardGroupBoxControl() {
            this.InitializeComponent();
        }
    }
}

#pragma warning restore 1591
