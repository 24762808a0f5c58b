using System;
using System.Windows.Input;
using IxnoLia.UI.Controls.Explorer.ViewModel;

namespace IxnoLia.UI.Controls.Explorer.View
{
    /// <summary>
    /// The entries of an explorer's current folder, each version of a backed-up file on its own row;
    /// a double-click opens a folder.
    /// </summary>
    public partial class DirectoryViewerVersionUI
    {
        public DirectoryViewerVersionUI()
        {
            InitializeComponent();
        }

        private ExplorerWindowViewModel ViewModel
        {
            get { return DataContext as ExplorerWindowViewModel; }
        }

        private void GridItemsMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = gridItems.SelectedItem as ExplorerItemViewModel;
            if (item != null && !item.Info.IsFile && ViewModel != null)
            {
                ViewModel.NavigateAndAddToHistory(item.Name, item.Path);
            }
        }

        /// <summary>Reloads the current folder (from any thread) when it is the folder updated, or for all.</summary>
        public void RefreshCurrentDirectoryForBackup(string path, bool refreshAll)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (ViewModel != null && (refreshAll || string.Equals(ViewModel.CurrentDirectory.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    ViewModel.RefreshCurrentItems();
                }
            }));
        }
    }
}
