using System.Windows;

namespace IxnoLia.UI.Controls.Dialogs
{
    /// <summary>
    /// Shows the license terms (end user license agreement).
    /// </summary>
    public partial class EulaPopupWindow
    {
        public EulaPopupWindow()
        {
            InitializeComponent();
        }

        private void ButtonCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
