using System;
using System.Windows;
using IxnoLia.UI.Controls.Explorer.ViewModel;

namespace IxnoLia.UI.Controls.Explorer.View
{
    /// <summary>
    /// The folder tree of an explorer (its DataContext is the ExplorerWindowViewModel); choosing a
    /// folder shows its entries.
    /// </summary>
    public partial class FileSystemTree
    {
        public FileSystemTree()
        {
            InitializeComponent();
        }

        private ExplorerWindowViewModel ViewModel
        {
            get { return DataContext as ExplorerWindowViewModel; }
        }

        private void TreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var item = e.NewValue as ExplorerItemViewModel;
            if (item != null && ViewModel != null && item.Path != ViewModel.CurrentDirectory.Path)
            {
                ViewModel.NavigateAndAddToHistory(item.Name, item.Path);
            }
        }

        /// <summary>Reloads the sub folders of the chosen folder (from any thread).</summary>
        public void RefreshCurrentDirectoryForBackup()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                var item = treeView.SelectedItem as ExplorerItemViewModel;
                if (item != null && item.ChildrenLoaded)
                {
                    item.LoadChildren();
                }
            }));
        }

        public void UpdateLayoutTreeView()
        {
            treeView.UpdateLayout();
        }

        /// <summary>Expands the tree down to a folder and chooses it.</summary>
        public void SetIsSelectedForTreeViewItem(string path)
        {
            ExplorerItemViewModel item = ViewModel == null ? null : ViewModel.ExpandTo(path);
            if (item != null)
            {
                item.IsSelected = true;
            }
        }
    }
}
