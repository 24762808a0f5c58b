/*
 * Shows one error record's description in a window with a close button, copying the text into the
 * details element once, at construction.
 */
#pragma warning disable 1591

namespace IxnoLia.Pages.History {
    using System.Windows;
    using System.Windows.Controls;
    using IxnoLia.UI.Controls;
    using IxnoLia.UI.Presentation.Controls;
    using IxnoLia.UI.Resources;
    using System.ComponentModel;
    using System.Windows.Markup;
    
    
    /// <summary>
    /// HistoryDetailsWindow
    /// </summary>
    public partial class HistoryDetailsWindow : IxnoLia.UI.Presentation.Controls.AutonomyWindow {
        
        public HistoryDetailsWindow(ErrorRecord record)
        {
            this.InitializeComponent();
            // A null record throws here, after InitializeComponent has already run.
            details.Text = record.Description;
        }
        
        private void ButtonCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

#pragma warning restore 1591
