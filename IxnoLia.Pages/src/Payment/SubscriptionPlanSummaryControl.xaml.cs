/*
 * Code-behind for a user control that only loads its markup content through InitializeComponent,
 * with no logic of its own.
 */
#pragma warning disable 1591

namespace IxnoLia.Pages.Payment {
    using System.Windows.Markup;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// SubscriptionPlanSummaryControl
    /// </summary>
    public partial class SubscriptionPlanSummaryControl : UserControl, IComponentConnector {
        public SubscriptionPlanSummaryControl() {
            this.InitializeComponent();
        }
    }
}

#pragma warning restore 1591
