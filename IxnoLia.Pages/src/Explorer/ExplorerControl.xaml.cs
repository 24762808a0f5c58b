/*
 * A WPF user control that ties a navigation bar, a directory grid and a file-system tree to an
 * ExplorerWindowViewModel, which it takes from its DataContext when Loaded fires. The constructor
 * subscribes to the application context's file-cache updates and to the navigation control's
 * directory and breadcrumb events. Cache updates are ignored until the view model exists and while
 * it is in Restore mode. Otherwise they refresh the grid and tree on a BackgroundWorker.
 * Navigation events go through the view model first, then update the tree's selection or layout,
 * and these handlers rely on Loaded having set _viewModel.
 */
namespace IxnoLia.Pages.Explorer
{
    using IxnoLia.Pages.Restore;
    using IxnoLia.Pages.Restore.ViewModel;
    using IxnoLia.UI.Controls.Explorer.View;
    using IxnoLia.UI.Controls.Explorer.ViewModel;
    using IxnoLia.UI.Controls.HeaderBar;
    using IxnoLia.UI.Source;
    using log4net;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for ExplorerControl.xaml
    /// </summary>
    public partial class ExplorerControl : UserControl
    {
        /// <summary>
        /// Set only in ExplorerControlLoaded and null until then, which is why the cache handler
        /// checks for null.
        /// </summary>
        private ExplorerWindowViewModel _viewModel;
        private readonly AgentApplicationContext _appContext;

        /// <summary>
        /// Static, so all instances share it; each non-design-time construction reassigns it.
        /// </summary>
        private static ILog Log;

        #region SearchControlIsVisible

        /// <summary>
        ///     SearchControlIsVisible Dependency Property
        /// </summary>
        public static readonly DependencyProperty SearchControlIsVisibleProperty =
            DependencyProperty.Register("SearchControlIsVisible", typeof(bool), typeof(ExplorerControl),
                new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the SearchControlIsVisible property.
        /// </summary>
        public bool SearchControlIsVisible
        {
            get { return (bool)GetValue(SearchControlIsVisibleProperty); }
            set { SetValue(SearchControlIsVisibleProperty, value); }
        }
        #endregion //SearchControlIsVisible

        public ExplorerControl()
        {
            this.InitializeComponent();

            // In the designer the constructor stops here, so no logger, context or event
            // subscriptions are set up.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            Log = LogManager.GetLogger(typeof(ExplorerControl));

            _appContext = AgentApplicationContext.Instance;
            if (_appContext == null)
            {
                Log.Error("Application context was not set for Explorer Control.");
                // Construction fails outright when no shared application context instance exists.
                throw new Exception("Application context was not set for Explorer Control.");
            }

            // Cache events can arrive before Loaded, before any view model is set.
            _appContext.OnUiFileCacheUpdated += RefreshOnCacheUpdateForBackup;
            ctrlNavigation.OnDirectoryChanged += CurrentDirectoryChanged;
            ctrlNavigation.OnBreadCrumbPathChanged += BreadcrumbDirectoryChanged;

            // The DataContext is validated and captured only when Loaded fires, not in the
            // constructor.
            Loaded += ExplorerControlLoaded;
        }

        public SearchViewModel SearchViewModel
        {
            get { return searchControl.DataContext as SearchViewModel; }
        }

        private void RefreshOnCacheUpdateForBackup(string path)
        {
            if (_viewModel == null)
            {
                Log.Warn("Refresh cache updated received before view model was set.");
                return;
            }

            // We only want to refresh if the current mode is backups. Restores need to refresh based
            // on version changes rather than refreshes from backups.
            if (_viewModel.Mode == TreeViewModelMode.Restore)
            {
                return;
            }

            RefreshOnCacheUpdateOnBackgroundWorker(path);
        }

        private void StartRefreshOnCacheUpdate(object sender, DoWorkEventArgs e)
        {
            // A null argument becomes an empty string, which the next step treats as a request to
            // refresh everything.
            String path = e.Argument != null ? (string)e.Argument : string.Empty;

            try
            {
                // For example, a path of "" gives refreshAll true, while "C:\Data" refreshes that
                // path with refreshAll false.
                bool refreshAll = path.Equals(string.Empty);

                // Exceptions from these calls are caught and logged here, so they do not reach
                // CompletedRefresh as e.Error.
                gridDirectories.RefreshCurrentDirectoryForBackup(path, refreshAll);
                treeFileSystem.RefreshCurrentDirectoryForBackup();
            }
            catch (Exception exception)
            {
                Log.Error("Could not refresh for path: " + path + "Error: " + exception.Message);
            }
        }

        protected void CompletedRefresh(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only failures and cancellations are logged; a successful refresh produces no output.
            if (e.Error != null || e.Cancelled)
            {
                string eMsg = (e.Error == null) ? string.Empty : e.Error.Message;
                Log.Error("Refresh completed with error or was cancelled : " + eMsg);
            }
        }


        private void RefreshOnCacheUpdateOnBackgroundWorker(String path)
        {
            // A new worker is created for each cache update, so several refreshes may overlap.
            var bw = new BackgroundWorker();
            // The DoWork lambda ignores the arguments the worker supplies and passes this
            // pre-built eArgs, so the path travels through its Argument rather than through
            // RunWorkerAsync.
            var eArgs = new DoWorkEventArgs(path);
            bw.DoWork += (sender, e) =>
                    {
                        StartRefreshOnCacheUpdate(sender, eArgs);
                    };
            bw.RunWorkerCompleted += CompletedRefresh;
            bw.RunWorkerAsync();
        }

        private void ExplorerControlLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext == null)
            {
                throw new ArgumentException("DataContext is not set for ExplorerWindow.");
            }

            _viewModel = DataContext as ExplorerWindowViewModel;
            if (_viewModel == null)
            {
                throw new ArgumentException("DataContext must be ExplorerWindowViewModel.");
            }

            // The navigation control shares the same view model, so its bindings act on the model
            // this control navigates.
            ctrlNavigation.DataContext = _viewModel;
        }

        private void FileTreePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // WPF reports 120 per wheel notch, so each notch scrolls 60 units, and a positive
            // delta (wheel up) moves the view up.
            FileTreeScrollViewer.ScrollToVerticalOffset(FileTreeScrollViewer.VerticalOffset - e.Delta / 2.0);
        }

        public void CurrentDirectoryChanged(DirInfo info)
        {
            _viewModel.Navigate(info);
            treeFileSystem.UpdateLayoutTreeView();
        }

        public void BreadcrumbDirectoryChanged(String displayPath, String path)
        {
            // The tree item is selected and laid out again only when the view model returns true.
            bool expandTreeViewItem = _viewModel.NavigateAndAddToHistory(displayPath, path);

            if (expandTreeViewItem)
            {
                treeFileSystem.SetIsSelectedForTreeViewItem(path);
                treeFileSystem.UpdateLayoutTreeView();
            }
        }

    }
}
