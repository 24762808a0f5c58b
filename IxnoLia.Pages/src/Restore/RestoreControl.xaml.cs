/*
 * Hosts a tree view and a search view of restorable items and switches between them. Nonempty
 * search text from either child hides the tree and runs the search; empty text clears the search
 * and shows the refreshed tree. Selection changes from either child enable the main window's
 * restore button when the selection is nonzero. Restore opens a modal confirmation built from
 * whichever view is visible, with progress-window notifications around it. Retrieve preparation
 * goes through the tree's retrieve service.
 */
namespace IxnoLia.Pages.Restore {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.ComponentModel;
    using System.Windows.Markup;

    /// <summary>
    /// RestoreControl.xaml
    /// </summary>
    public partial class RestoreControl : UserControl, IComponentConnector {
        /// <summary>
        /// Called with true before the restore confirmation dialog and false after it; skipped
        /// while null.
        /// </summary>
        public RestoreProgressWindowActive OnProgressWindowActive;

        public RestoreControl() {
            InitializeComponent();

            DesignerProperties.GetIsInDesignMode(this);
            ctrlTree.OnSearchStateChangedEvent += EventHandler_OnSearchStateChanged;
            ctrlSearch.OnSearchStateChangedEvent += EventHandler_OnSearchStateChanged;
            ctrlTree.OnSelectionChanged += ctrlSearch_OnSelectionChanged;
            ctrlSearch.OnSelectionChanged += ctrlSearch_OnSelectionChanged;
        }

        private void ctrlHeader_OnSearch(string searchText) {
            // The tree is hidden first so that only the search view stays visible, which is what
            // Restore checks.
            ctrlTree.Visibility = Visibility.Hidden;
            ctrlSearch.UpdateSearchControl(searchText);
            ctrlSearch.Visibility = Visibility.Visible;
            ctrlSearch.Search(searchText);
        }

        private void ctrlHeader_OnSearchCanceled() {
            // Clears the tree's search text and the search selections and refreshes the directory
            // before swapping the views back.
            ctrlTree.UpdateSearchControl(String.Empty);
            ctrlSearch.ClearSelections();
            ctrlTree.RefreshCurrentDirectory();
            ctrlTree.Visibility = Visibility.Visible;
            ctrlSearch.Visibility = Visibility.Hidden;
        }

        private void EventHandler_OnSearchStateChanged(string searchText) {
            // Null or empty text cancels the search; any other text, such as "a", starts one.
            if (String.IsNullOrEmpty(searchText)) {
                ctrlHeader_OnSearchCanceled();
                return;
            }

            ctrlHeader_OnSearch(searchText);
        }

        private void ctrlSearch_OnSelectionChanged(UInt64 selection) {
            var restoreButton = FindRestoreButton();
            if (restoreButton != null) {
                // Any nonzero selection value, such as 1, enables the button, and zero disables
                // it.
                restoreButton.IsEnabled = (selection != 0);
            }
        }

        public void Restore() {
            // Read before the dialog opens: the tree is the source when visible, otherwise the
            // search view.
            var isTree = ctrlTree.IsVisible;
            
            // send message for progress window making
            this.SendProgressWindowActiveNotification(true);
            Confirmation confirmation;
            if (isTree) {
                confirmation = new Confirmation(ctrlTree, false);
            }
            else
            {
                confirmation = new Confirmation(ctrlSearch, false);
            }
            confirmation.Owner = Application.Current.MainWindow;
            confirmation.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            confirmation.ShowInTaskbar = false;
            confirmation.ShowDialog();

            // Sent only after ShowDialog returns, matching the true notification sent before the
            // dialog.
            this.SendProgressWindowActiveNotification(false);
        }

        private void SendProgressWindowActiveNotification(Boolean active) {
            if (this.OnProgressWindowActive != null) {
                this.OnProgressWindowActive(active);
            }
        }

        public void RefreshToBaseView() {
            if (ctrlSearch.IsVisible) {
                ctrlSearch.RefreshToBaseView();
            }

            ctrlTree.RefreshToBaseView();
        }

        public void CloseSearch() {
            ctrlHeader_OnSearchCanceled();
        }

        public Button FindRestoreButton() {
            // Direct cast: throws InvalidCastException when the application's main window is not a
            // MainWindow.
            var mainWindow = (MainWindow) Application.Current.MainWindow;

            return mainWindow.RestoreNowButton;
        }

        public IxnoLia.UI.Source.Service.RetrieveService RetrieveService
        {
            get
            {
                return ctrlTree.RetrieveService;
            }
        }

        public void PrepareRetrieve()
        {
            // Prepares only when the file cache is invalid; ForcePrepareRetrieve runs without this
            // check.
            if (!RetrieveService.IsRetrieveFileCacheValid)
            {
                RetrieveService.PrepareRetrieve();
            }
        }

        public void ForcePrepareRetrieve()
        {
            RetrieveService.ForcePrepareRetrieve();
        }
    }
}
