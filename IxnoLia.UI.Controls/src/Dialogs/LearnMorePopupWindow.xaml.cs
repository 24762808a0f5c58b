using System.Windows;

namespace IxnoLia.UI.Controls.Dialogs
{
    /// <summary>
    /// Shows the product's features (what the Learn more link of the main window shows).
    /// </summary>
    public partial class LearnMorePopupWindow
    {
        public LearnMorePopupWindow()
        {
            InitializeComponent();
        }

        private void ButtonCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
