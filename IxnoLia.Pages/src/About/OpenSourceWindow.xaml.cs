using System.Windows;
using System.Windows.Navigation;
using IxnoLia.Pages.About.ViewModel;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.Pages.About
{
    /// <summary>
    /// The open-source projects the agent uses, with links to each one's license and home page.
    /// </summary>
    public partial class OpenSourceWindow
    {
        public OpenSourceWindow()
        {
            InitializeComponent();
            projectsItemsControl.ItemsSource = OpenSourceProjectList.Create();
        }

        private void LinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            BrowserUtils.LaunchUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void ButtonCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
