using System;
using System.Windows;
using System.Windows.Documents;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;

namespace IxnoLia.UI.Controls.HeaderBar
{
    /// <summary>
    /// The way around an explorer (its DataContext is the ExplorerWindowViewModel): back, up, and
    /// the folders down to the current one.
    /// </summary>
    public partial class Navigation
    {
        /// <summary>Back or up: the folder to show.</summary>
        public event Action<DirInfo> OnDirectoryChanged;

        /// <summary>A folder of the path chosen: its name and its path.</summary>
        public event Action<string, string> OnBreadCrumbPathChanged;

        public Navigation()
        {
            InitializeComponent();
        }

        private ExplorerWindowViewModel ViewModel
        {
            get { return DataContext as ExplorerWindowViewModel; }
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null && ViewModel.History.Count > 0 && OnDirectoryChanged != null)
            {
                DirInfo previous = ViewModel.History[ViewModel.History.Count - 1];
                ViewModel.History.RemoveAt(ViewModel.History.Count - 1);
                OnDirectoryChanged(previous);
            }
        }

        private void UpClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null && ViewModel.BreadCrumbs.Count > 0 && OnDirectoryChanged != null)
            {
                var crumbs = ViewModel.BreadCrumbs;
                OnDirectoryChanged(crumbs.Count > 1 ? crumbs[crumbs.Count - 2] : new DirInfo { Path = string.Empty, Name = string.Empty, DirType = DirInfo.Folder });
            }
        }

        private void BreadCrumbClick(object sender, RoutedEventArgs e)
        {
            var crumb = ((Hyperlink)sender).Tag as DirInfo;
            if (crumb != null && OnBreadCrumbPathChanged != null)
            {
                OnBreadCrumbPathChanged(crumb.Name, crumb.Path);
            }
        }
    }
}
