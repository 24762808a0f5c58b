/*
 * Shows restore search results in a DataGrid, first grouped by category and then, after a
 * category's see-more link, as a sorted, filtered and paged list for that one group. Clicks on
 * rows and on their select buttons toggle an item's checked state through the view model's
 * CurrentItem. Each real change is mirrored in the view model's Selections table and in include or
 * exclude calls on the agent service, and listeners receive the retrieval service's selection
 * count. Date and size check boxes, the calendar and column sorting write values into the view
 * model and then call ApplyFilters. The CategoryViewVisible flag separates the two modes and
 * decides whether columns can be sorted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using IxnoLia.Pages.Restore.Model;
using IxnoLia.Pages.Restore.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using log4net;

namespace IxnoLia.Pages.Restore
{
    public partial class SearchResultsControl : UserControl, IRestore
    {
        /// <summary>
        /// Re-entry guard for the width-sync handlers added in dgRetrieveFiles_LoadingRowDetails.
        /// While one handler copies a width, any nested width-change callback returns at once.
        /// </summary>
        private bool changing;
        /// <summary>
        /// Height of one grid row, used to compute rows per page. It starts at 30 in the
        /// constructor and is replaced by a realized row's ActualHeight when one exists.
        /// </summary>
        private double _rowHeight;
        private readonly RetrieveService _retrievalService;
        /// <summary>
        /// Set once grouping by GroupName has been added to the results view, so repeated searches
        /// do not add a second group description.
        /// </summary>
        private bool _grouped;
        private RestoreViewModel _viewModel;
        /// <summary>
        /// Wildcard pattern built by Search and reused by BtnSearchClick and by SeeMoreResultsClick
        /// when paging a single category.
        /// </summary>
        public string SearchPattern;
        private ILog log = LogManager.GetLogger(typeof(SearchResultsControl));
        private CollectionView _resultsView;
        /// <summary>
        /// Size bands passed to the view model's SizeFilters. The bands are contiguous: each
        /// maxSize equals the next band's minSize, so small ends at 102400 where medium starts.
        /// </summary>
        private readonly CNSFILESIZERANGE _smallSizeRange = new CNSFILESIZERANGE { minSize = 0, maxSize = 102400 };
        private readonly CNSFILESIZERANGE _mediumSizeRange = new CNSFILESIZERANGE { minSize = 102400, maxSize = 1048576 };
        private readonly CNSFILESIZERANGE _largeSizeRange = new CNSFILESIZERANGE { minSize = 1048576, maxSize = 16777216 };
        private readonly CNSFILESIZERANGE _hugeSizeRange = new CNSFILESIZERANGE { minSize = 16777216, maxSize = 2147483647 };
        /// <summary>
        /// Filler entry with min and max both at Int32.MaxValue. ApplySizeFilter pads SizeFilters
        /// with it up to four entries and strips it again before each change.
        /// </summary>
        private readonly CNSFILESIZERANGE _nullSizeRange = new CNSFILESIZERANGE { minSize = 2147483647, maxSize = 2147483647 };
        /// <summary>
        /// Maps a column's SortMemberPath, which is a RestoreFile property name, to the server-side
        /// order value; the entries are added in the constructor.
        /// </summary>
        private readonly Dictionary<string, SEARCHORDERBY> _sortColumnMapping = new Dictionary<string, SEARCHORDERBY>();
        private readonly IAgentServiceApi _serviceApi = SoapAgentServiceApi.GetInstance();
        /// <summary>
        /// Defaults to true; its CLR wrapper also switches column sorting off while it is true.
        /// </summary>
        public static readonly DependencyProperty CategoryViewVisibleProperty =
            DependencyProperty.Register("CategoryViewVisible", typeof(bool), typeof(SearchResultsControl), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowFiltersProperty =
           DependencyProperty.Register("ShowFilters", typeof(bool), typeof(SearchResultsControl), new PropertyMetadata(true));

        private static ILog _log = LogManager.GetLogger(typeof(SearchResultsControl));

        /// <summary>
        /// Walks up the visual tree starting at child's parent and returns the nearest ancestor of
        /// type T, or null at the root; child itself is never returned even if it is a T.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Get the parent of the child.
            var parent = VisualTreeHelper.GetParent(child);

            // If the parent is null then no more parents remain, return null.
            if (parent == null)
            {
                return null;
            }

            // If the found parent was a match then return it.
            T foundParent = parent as T;
            if (foundParent != null)
            {
                return foundParent;
            }

            return FindVisualParent<T>(parent);
        }

        /// <summary>
        /// Toggles selection of the clicked row, unless the cell is editing or the click came from
        /// inside a Button. Every item in the grid is first collapsed through reflection on an
        /// IsExpanded property; the clicked item is then expanded only if it is now selected and
        /// reports HasChildren as true. Marking the event handled keeps the DataGrid's own click
        /// selection from running on top of this toggle.
        /// </summary>
        public void CheckRow(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = sender as DataGridCell;
            if (cell != null && !cell.IsEditing)
            {
                DataGridRow row = FindVisualParent<DataGridRow>(cell);
                if (row != null)
                {
                    FrameworkElement source = e.OriginalSource as FrameworkElement;
                    if (source != null && FindVisualParent<Button>(source) == null)
                    {
                        // The new state is the opposite of the current one. It is reused below as
                        // the expand value for the clicked item.
                        bool select = !row.IsSelected;
                        DataGrid dataGrid = FindVisualParent<DataGrid>(row);
                        if (dataGrid != null)
                        {
                            foreach (object item in dataGrid.Items)
                            {
                                PropertyInfo expandedProperty = item.GetType().GetProperty("IsExpanded");
                                if (expandedProperty != null)
                                {
                                    expandedProperty.SetValue(item, false, null);
                                }
                            }
                        }
                        row.IsSelected = select;
                        object rowData = row.DataContext;
                        PropertyInfo hasChildrenProperty = rowData.GetType().GetProperty("HasChildren");
                        // HasChildren is read through reflection and cast to bool, so an item
                        // whose HasChildren is not a bool throws here.
                        if (hasChildrenProperty != null && (bool)hasChildrenProperty.GetValue(rowData, null))
                        {
                            PropertyInfo isExpandedProperty = rowData.GetType().GetProperty("IsExpanded");
                            if (isExpandedProperty != null)
                            {
                                isExpandedProperty.SetValue(rowData, select, null);
                            }
                        }
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the per-row select button. It briefly selects the row and, in the main grid,
        /// expands the item so that the view model's CurrentItem points at this file, then calls
        /// CheckBoxClick to toggle the file's checked state. The finally block restores the row's
        /// previous IsSelected and the item's previous IsExpanded, so the button changes only the
        /// check, not the selection or expansion. Handling the preview event keeps the press from
        /// reaching the row's own click handling.
        /// </summary>
        private void buttonSelectFile_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            RestoreFile fileItem = null;
            DataGridRow row = null;
            bool wasExpanded = false;
            bool wasSelected = false;
            Button button = sender as Button;
            try
            {
                if (button != null)
                {
                    DataGrid dataGrid = FindVisualParent<DataGrid>(button);
                    if (dataGrid != null)
                    {
                        // The Tag tells the outer grid, tagged mainGrid, apart from grids inside
                        // row details; here it only chooses the debug message.
                        string gridTag = dataGrid.Tag as string;
                        if (gridTag != null)
                        {
                            if (gridTag.Equals("detailGrid"))
                            {
                                log.Debug("detailGrid selection made.");
                            }
                            else
                            {
                                log.Debug("mainGrid selection made.");
                            }
                        }
                        row = FindVisualParent<DataGridRow>(button);
                        if (row != null)
                        {
                            wasSelected = row.IsSelected;
                            row.IsSelected = true;
                            if (gridTag != null)
                            {
                                if (gridTag.Equals("mainGrid"))
                                {
                                    RestoreViewModel viewModel = dataGrid.DataContext as RestoreViewModel;
                                    if (viewModel != null)
                                    {
                                        fileItem = row.DataContext as RestoreFile;
                                        if (fileItem != null)
                                        {
                                            wasExpanded = fileItem.IsExpanded;
                                            fileItem.IsExpanded = true;
                                            viewModel.CurrentItem = fileItem;
                                        }
                                    }
                                }
                                else
                                {
                                    // Rows of a detail grid are not bound to the view model, so
                                    // the RestoreViewModel is taken from the enclosing outer
                                    // DataGrid instead.
                                    DataGrid outerGrid = FindVisualParent<DataGrid>(dataGrid);
                                    if (outerGrid != null)
                                    {
                                        RestoreViewModel viewModel = outerGrid.DataContext as RestoreViewModel;
                                        if (viewModel != null)
                                        {
                                            fileItem = row.DataContext as RestoreFile;
                                            if (fileItem != null)
                                            {
                                                viewModel.CurrentItem = fileItem;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Runs even when no row or item was found; CheckBoxClick then acts on
                    // whichever CurrentItem was already set.
                    CheckBoxClick(sender, null);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged as a warning and not rethrown; the finally block still
                // restores the row and item state.
                _log.Warn("Could not process Preview Mouse down event : " + ex.Message);
            }
            finally
            {
                if (row != null)
                {
                    row.IsSelected = wasSelected;
                }
                if (fileItem != null)
                {
                    fileItem.IsExpanded = wasExpanded;
                }
            }
        }

        /// <summary>
        /// When a row's details are built, copies the outer grid's column widths onto the inner
        /// grid named innerGrid. Each outer column's Width is then watched so the inner grid stays
        /// in step. Only columns with Auto or Pixel widths are linked; star and other unit types
        /// are skipped. The first and last indexes are left out: with 6 columns, i runs from 1 to
        /// 4.
        /// </summary>
        private void dgRetrieveFiles_LoadingRowDetails(object sender, DataGridRowDetailsEventArgs e)
        {
            DataGrid innerGrid = e.DetailsElement.FindName("innerGrid") as DataGrid;
            if (innerGrid != null)
            {
                int outerCount = dgRetrieveFiles.Columns.Count;
                int innerCount = innerGrid.Columns.Count;
                // The bound uses the larger of the two column counts, so both grids are expected
                // to have the same number of columns.
                for (int count = Math.Max(outerCount, innerCount), i = 1; i < count - 1; i++)
                {
                    DataGridColumn columnInner = innerGrid.Columns[i];
                    DataGridColumn columnOuter = dgRetrieveFiles.Columns[i];
                    if (columnOuter.Width.UnitType != DataGridLengthUnitType.Auto &&
                        columnOuter.Width.UnitType != DataGridLengthUnitType.Pixel)
                    {
                        continue;
                    }
                    columnInner.Width = columnOuter.Width;
                    // Each handler captures its own pair of inner and outer columns. The changing
                    // flag keeps one width copy from triggering another.
                    DataGridColumn.WidthProperty.AddValueChanged(columnOuter, (s, args) =>
                    {
                        if (changing)
                        {
                            return;
                        }
                        changing = true;
                        columnInner.Width = columnOuter.Width;
                        changing = false;
                    });
                }
            }
        }

        /// <summary>
        /// Setting the value through this wrapper also updates sorting. In category view every
        /// column except the one at display index 0 is unsortable; leaving category view makes
        /// those columns sortable again. Writes made straight to the dependency property skip this
        /// loop.
        /// </summary>
        public bool CategoryViewVisible
        {
            get
            {
                return (bool)GetValue(CategoryViewVisibleProperty);
            }
            set
            {
                SetValue(CategoryViewVisibleProperty, value);
                foreach (DataGridColumn column in dgRetrieveFiles.Columns)
                {
                    if (column.DisplayIndex != 0)
                    {
                        column.CanUserSort = !CategoryViewVisible;
                    }
                }
            }
        }

        public bool ShowFilters
        {
            get
            {
                return !(bool)GetValue(CategoryViewVisibleProperty);
            }
        }

        public bool StopRendering { get; set; }

        /// <summary>
        /// Builds the view model, makes it the DataContext, and hooks the search-state,
        /// page-refresh, row-details and selection events. In the designer it returns right after
        /// InitializeComponent, so none of this wiring is done there.
        /// </summary>
        public SearchResultsControl()
        {
            InitializeComponent();
            // Insert code required on object creation below this point.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }
            _retrievalService = RetrieveService.Instance;
            _viewModel = new RestoreViewModel();
            _viewModel.PageRefreshed += ViewModelOnPageRefreshed;
            DataContext = _viewModel;
            // Requires searchStartedTextBoxControl's DataContext to already be a SearchViewModel
            // at this point.
            SubscribeToSearchStateChangedEvent();
            // Keys come from property expressions, so they equal the RestoreFile property names. A
            // sortable column whose SortMemberPath is any other name is not found by
            // SortRestoreFiles.
            _sortColumnMapping.Add(PropertyUtil.GetPropertyName((RestoreFile f) => f.FileName), SEARCHORDERBY.FILENAME);
            _sortColumnMapping.Add(PropertyUtil.GetPropertyName((RestoreFile f) => f.ModifiedDate), SEARCHORDERBY.MODIFIEDDATE);
            _sortColumnMapping.Add(PropertyUtil.GetPropertyName((RestoreFile f) => f.FileType), SEARCHORDERBY.FILETYPE);
            _sortColumnMapping.Add(PropertyUtil.GetPropertyName((RestoreFile f) => f.Size), SEARCHORDERBY.FILESIZE);
            _sortColumnMapping.Add(PropertyUtil.GetPropertyName((RestoreFile f) => f.FilePath), SEARCHORDERBY.FILEFOLDER);

            // The size and date filter panels stay hidden until SeeMoreResultsClick opens a single
            // category.
            spSize.Visibility = Visibility.Collapsed;
            spDateModified.Visibility = Visibility.Collapsed;
            // Fallback row height, used until GetDataGridRowHeight measures a realized row.
            _rowHeight = 30;


            dgRetrieveFiles.LoadingRowDetails += dgRetrieveFiles_LoadingRowDetails;
            dgRetrieveFiles.SelectionChanged += DgRetrieveFilesOnSelectionChanged;
        }

        /// <summary>
        /// Collapses each item that lost selection, so only selected rows keep their details open.
        /// </summary>
        private void DgRetrieveFilesOnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
        {
            foreach (var removedItem in selectionChangedEventArgs.RemovedItems) {
                RestoreFile fileItem = removedItem as RestoreFile;
                if (fileItem != null)
                {
                    fileItem.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// After the view model loads a new page, scrolls the grid back to its first row by finding
        /// the ScrollViewer inside the DataGrid's visual tree.
        /// </summary>
        private void ViewModelOnPageRefreshed()
        {
            var scrollViewer = GetVisualChild<ScrollViewer>(dgRetrieveFiles);
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToTop();
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree below parent. Each child is checked before its own
        /// children, and the first descendant of type T is returned, or null when there is none.
        /// </summary>
        private static T GetVisualChild<T>(DependencyObject parent) where T : Visual
        {
            T child = default(T);

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                Visual v = VisualTreeHelper.GetChild(parent, i) as Visual;
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }



        /// <summary>
        /// Starts a fresh search. It empties the current data, returns to category view, and clears
        /// filters and selections; clearing selections also clears the retrieval service's rules
        /// and reports a count of 0. The default view is then grouped by GroupName, once only,
        /// before the view model searches all categories with SearchPattern.
        /// </summary>
        private void BtnSearchClick(object sender, RoutedEventArgs e)
        {
            this._viewModel.Data.Clear();
            CategoryViewVisible = true;
            ClearFilters();
            ClearSelections();
            // If this view cannot group, _grouped stays false and grouping is tried again on the
            // next search.
            _resultsView = CollectionViewSource.GetDefaultView(dgRetrieveFiles.ItemsSource) as CollectionView;
            if (!_grouped && _resultsView.CanGroup)
            {
                PropertyGroupDescription groupDescription = new PropertyGroupDescription("GroupName");
                if (_resultsView.GroupDescriptions != null)
                {
                    _resultsView.GroupDescriptions.Add(groupDescription);
                }
                _grouped = true;
            }

            _viewModel.SearchAllCategory(SearchPattern);
        }

        /// <summary>
        /// Turns user input into a wildcard pattern and runs the search; null or empty input does
        /// nothing. A lone * or ? becomes *?.*, input that already holds a wildcard is kept as it
        /// is, and plain text is wrapped on both sides, so report becomes *report*.
        /// </summary>
        public void Search(string pattern)
        {
            if (!string.IsNullOrEmpty(pattern))
            {
                if (pattern.Equals("*") || pattern.Equals("?"))
                {
                    SearchPattern = String.Format("{0}?.{0}", "*");
                }
                else if (pattern.Contains("*") || pattern.Contains("?"))
                {
                    SearchPattern = pattern;
                }
                else
                {
                    SearchPattern = String.Format("{0}{1}{0}", "*", pattern);
                }

                this.BtnSearchClick(null, null);

            }

        }


        /// <summary>
        /// Flips the checked state of the view model's CurrentItem, then syncs selections and the
        /// agent service. CurrentItem must be set before this runs.
        /// </summary>
        private void CheckBoxClick(object sender, RoutedEventArgs e)
        {
            _viewModel.CurrentItem.IsChecked = !_viewModel.CurrentItem.IsChecked;
            SelectDeselectCurrentItem(sender, e);
        }

        /// <summary>
        /// Keeps three things in step for CurrentItem: the Selections table keyed by path and
        /// TDate, the agent service's include or exclude rules, and listeners of
        /// OnSelectionChanged. The service is called only when the table really changes, so
        /// checking an already-selected file twice adds one key and makes one include call. The
        /// count sent to listeners comes from the retrieval service, not from Selections.
        /// </summary>
        private void SelectDeselectCurrentItem(object sender, RoutedEventArgs e)
        {
            string selectionKey = _viewModel.CreateSelectionKey(_viewModel.CurrentItem.WholePath, _viewModel.CurrentItem.TDate);
            // The service receives the folder combined with the file name, while the table key is
            // built from WholePath and TDate.
            String filePath = FileUtil.Combine(_viewModel.CurrentItem.FilePath, _viewModel.CurrentItem.FileName);
            if (_viewModel.CurrentItem.IsChecked)
            {
                if (!_viewModel.Selections.ContainsKey(selectionKey))
                {
                    _viewModel.Selections.Add(selectionKey, selectionKey);
                    _serviceApi.IncludeRestoreFile(filePath, _viewModel.CurrentItem.TDate);
                }
            }
            else
            {
                if (_viewModel.Selections.ContainsKey(selectionKey))
                {
                    _viewModel.Selections.Remove(selectionKey);
                    _serviceApi.ExcludeRestoreFile(filePath, _viewModel.CurrentItem.TDate);
                }
            }
            if (OnSelectionChanged != null)
            {
                OnSelectionChanged(SelectionCount);
            }
        }

        private UInt64 SelectionCount
        {
            get
            {
                return _retrievalService.SelectionCount;
            }
        }

        /// <summary>
        /// Clears the view model's selections and the retrieval service's rules, then reports a
        /// count of 0 directly instead of asking the service.
        /// </summary>
        public void ClearSelections()
        {
            _viewModel.ClearSelections();
            _retrievalService.ClearRetrieveRules();
            if (OnSelectionChanged != null)
            {
                OnSelectionChanged(0);
            }
        }

        /// <summary>
        /// Opens one category as a paged list. Row height is measured first because
        /// GetNumberOfRowsPerPage divides by it. The hyperlink's Tag must hold the group's
        /// RestoreFile, whose GroupName and GroupTotal seed pagination. Sorting is reset to file
        /// name ascending, the filter panels are shown, and category view is left, which makes the
        /// columns sortable.
        /// </summary>
        private void SeeMoreResultsClick(object sender, RoutedEventArgs e)
        {
            GetDataGridRowHeight();
            dgRetrieveFiles.Items.Refresh();
            Hyperlink hyperlink = (Hyperlink)e.Source;
            RestoreFile currentGroupItem = (RestoreFile)hyperlink.Tag;
            this._viewModel.ItemsPerPage = GetNumberOfRowsPerPage();
            this._viewModel.PageSize = (uint)this._viewModel.ItemsPerPage;
            this._viewModel.SortColumn = SEARCHORDERBY.FILENAME;
            this._viewModel.SortAscending = true;
            this._viewModel.InitializePagination(SearchPattern, currentGroupItem.GroupName, currentGroupItem.GroupTotal);
            spSize.Visibility = Visibility.Visible;
            spDateModified.Visibility = Visibility.Visible;
            CategoryViewVisible = false;
        }

        /// <summary>
        /// Returns from a single category to the grouped results. It clears sort arrows and
        /// filters, then asks the view model to show the category-based results again.
        /// </summary>
        void HyperlinkAllSearchResults_Click(object sender, RoutedEventArgs e)
        {
            CategoryViewVisible = true;
            foreach (DataGridColumn column in this.dgRetrieveFiles.Columns)
            {
                column.SortDirection = null;
            }
            ClearFilters();
            if (this._viewModel != null)
            {
                this._viewModel.ShowCategoryBasedSearchResults();
            }
        }

        /// <summary>
        /// Number of rows that fit below the header, rounded down. With ActualHeight 630,
        /// ColumnHeaderHeight 30 and a row height of 30, (630 - 30) / 30 gives 20.
        /// </summary>
        int GetNumberOfRowsPerPage()
        {
            return (int)Math.Floor((dgRetrieveFiles.ActualHeight - dgRetrieveFiles.ColumnHeaderHeight) / _rowHeight);
        }

        /// <summary>
        /// Measures the first realized DataGridRow; when none exists, the last known height is
        /// kept, which is 30 at start.
        /// </summary>
        void GetDataGridRowHeight()
        {
            var dataGridRow = GetVisualChild<DataGridRow>(dgRetrieveFiles);
            if (dataGridRow != null)
            { _rowHeight = dataGridRow.ActualHeight; }
        }

        /// <summary>
        /// Resets the search box text to empty and asks its view model to raise the search-state
        /// event.
        /// </summary>
        public void RefreshToBaseView()
        {
            SearchViewModel searchViewModel = searchStartedTextBoxControl.DataContext as SearchViewModel;
            if (searchViewModel != null)
            {
                searchViewModel.SearchText = string.Empty;
                searchViewModel.RaiseSearchStateChangedEvent();
            }
        }

        private void SubscribeToSearchStateChangedEvent()
        {
            SearchViewModel searchViewModel = this.searchStartedTextBoxControl.DataContext as SearchViewModel;
            searchViewModel.OnSearchStateChangedEvent += this.EventHandler_SearchStateChanged;
        }

        /// <summary>
        /// Clears the sort arrows on all columns, then forwards the text to this control's own
        /// OnSearchStateChangedEvent subscribers.
        /// </summary>
        private void EventHandler_SearchStateChanged(string searchText)
        {
            foreach (DataGridColumn column in this.dgRetrieveFiles.Columns)
            {
                column.SortDirection = null;
            }
            if (OnSearchStateChangedEvent != null)
            {
                OnSearchStateChangedEvent(searchText);
            }
        }

        /// <summary>
        /// Sets the search box text only; unlike RefreshToBaseView, it does not raise the
        /// search-state event here.
        /// </summary>
        public void UpdateSearchControl(string searchText)
        {
            SearchViewModel searchViewModel = searchStartedTextBoxControl.DataContext as SearchViewModel;
            if (searchViewModel != null)
            {
                searchViewModel.SearchText = searchText;
            }
        }

        public event SelectionChangedEventHandler OnSelectionChanged;
        public event Action<String> OnSearchStateChangedEvent;

        /// <summary>
        /// A calendar selection sets a whole-day custom range and unchecks the preset date boxes.
        /// The first and last added items give the range ends, and the later day gets 23 h 59 m 59
        /// s added so that the whole day is included. For example, picking day 5 back to day 3
        /// makes StartDate day 5 and EndDate day 3, so StartDate is the one pushed to 23:59:59. A
        /// single day runs from its start to 23:59:59 of that day. Empty additions change nothing.
        /// </summary>
        private void DateRangeSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                this.filterDateRange.IsChecked = true;
                this.filterDateLongTime.IsChecked = this.filterDateThisYear.IsChecked = this.filterDateYesterday.IsChecked = false;
                this._viewModel.FilterByDateRange = true;
                if (e.AddedItems.Count > 1)
                {
                    this._viewModel.StartDate = (DateTime)e.AddedItems[0];
                    this._viewModel.EndDate = (DateTime)e.AddedItems[e.AddedItems.Count - 1];
                    if (this._viewModel.StartDate > this._viewModel.EndDate)
                    {
                        this._viewModel.StartDate = this._viewModel.StartDate.AddHours(23).AddMinutes(59).AddSeconds(59);
                    }
                    else
                    {
                        this._viewModel.EndDate = this._viewModel.EndDate.AddHours(23).AddMinutes(59).AddSeconds(59);
                    }
                }
                else
                {
                    this._viewModel.StartDate = (DateTime)e.AddedItems[0];
                    this._viewModel.EndDate = this._viewModel.StartDate.AddHours(23).AddMinutes(59).AddSeconds(59);
                }
                _viewModel.ApplyFilters();
            }
        }

        /// <summary>
        /// Handles the preset date check boxes. With none checked, date filtering is switched off
        /// and filters are reapplied. Otherwise the custom range box is unchecked and a range is
        /// built from the checked presets, with later presets overriding EndDate. Long time alone
        /// runs from the first day of the year 25 years back to the first day of this year. This
        /// year ends two days ago. Yesterday sets EndDate to now, and sets StartDate to two days
        /// ago only when it is the only preset checked.
        /// </summary>
        private void CustomDateClick(object sender, RoutedEventArgs e)
        {
            this._viewModel.FilterByDateRange = false;
            if (this.filterDateLongTime.IsChecked == true || this.filterDateThisYear.IsChecked == true || this.filterDateYesterday.IsChecked == true)
            {
                this._viewModel.FilterByDateRange = true;
                this.filterDateRange.IsChecked = false;
            }
            else
            {
                this._viewModel.ApplyFilters();
                return;
            }
            this._viewModel.EndDate = DateTime.Now;
            if (this.filterDateLongTime.IsChecked == true)
            {
                // With long time and yesterday both checked, StartDate keeps this value while
                // EndDate becomes now.
                this._viewModel.StartDate = new DateTime(DateTime.Now.Year - 25, 1, 1);
                this._viewModel.EndDate = new DateTime(DateTime.Now.Year, 1, 1);
            }
            if (this.filterDateThisYear.IsChecked == true)
            {
                this._viewModel.EndDate = DateTime.Now.AddDays(-2);
                if (this.filterDateLongTime.IsChecked != true)
                {
                    this._viewModel.StartDate = new DateTime(DateTime.Now.Year, 1, 1);
                }
            }
            if (this.filterDateYesterday.IsChecked == true)
            {
                this._viewModel.EndDate = DateTime.Now;
                if (this.filterDateLongTime.IsChecked != true)
                {
                    if (this.filterDateThisYear.IsChecked != true)
                    {
                        this._viewModel.StartDate = DateTime.Now.AddDays(-2);
                    }
                }
            }
            this._viewModel.ApplyFilters();
        }

        /// <summary>
        /// Resets the filter state in the view model, unchecks every size and date box, and hides
        /// both filter panels; it does not call ApplyFilters.
        /// </summary>
        private void ClearFilters()
        {
            this._viewModel.FilterByDateRange = false;
            this._viewModel.SizeFilters.Clear();
            this.filterSizeSmall.IsChecked = this.filterSizeMedium.IsChecked = this.filterSizeLarge.IsChecked = this.filterSizeHuge.IsChecked = false;
            this.filterDateLongTime.IsChecked = this.filterDateThisYear.IsChecked = this.filterDateYesterday.IsChecked = this.filterDateRange.IsChecked = false;
            spSize.Visibility = Visibility.Collapsed;
            spDateModified.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Checking the custom range box unchecks the presets and applies nothing until dates are
        /// picked. Unchecking it while no preset is checked turns date filtering off and reapplies
        /// filters.
        /// </summary>
        private void CalendarDateClick(object sender, RoutedEventArgs e)
        {
            if (this.filterDateRange.IsChecked == true)
            {
                this.filterDateLongTime.IsChecked = this.filterDateThisYear.IsChecked = this.filterDateYesterday.IsChecked = false;
            }
            else if (this.filterDateLongTime.IsChecked != true && this.filterDateThisYear.IsChecked != true &&
                     this.filterDateYesterday.IsChecked != true)
            {
                this._viewModel.FilterByDateRange = false;
                this._viewModel.ApplyFilters();
            }
        }

        /// <summary>
        /// Adds or removes the size band for the clicked check box, then reapplies filters. Filler
        /// _nullSizeRange entries are stripped first and, if any band remains, added back until
        /// there are four entries. Checking small and huge therefore gives small, huge, filler,
        /// filler; unchecking every band leaves the list empty.
        /// </summary>
        private void ApplySizeFilter(object sender, RoutedEventArgs e)
        {
            CheckBox filterCheckBox = sender as CheckBox;
            if (filterCheckBox != null)
            {
                if (_viewModel != null && _viewModel.SizeFilters != null)
                {
                    this._viewModel.SizeFilters.RemoveAll(sr => sr.Equals(_nullSizeRange));
                    if (filterCheckBox.Equals(filterSizeSmall))
                    {
                        if (filterCheckBox.IsChecked == true)
                        {
                            this._viewModel.SizeFilters.Add(_smallSizeRange);
                        }
                        else
                        {
                            this._viewModel.SizeFilters.Remove(_smallSizeRange);
                        }
                    }

                    if (filterCheckBox.Equals(filterSizeMedium))
                    {
                        if (filterCheckBox.IsChecked == true)
                        {
                            this._viewModel.SizeFilters.Add(_mediumSizeRange);
                        }
                        else
                        {
                            this._viewModel.SizeFilters.Remove(_mediumSizeRange);
                        }
                    }

                    if (filterCheckBox.Equals(filterSizeLarge))
                    {
                        if (filterCheckBox.IsChecked == true)
                        {
                            this._viewModel.SizeFilters.Add(_largeSizeRange);
                        }
                        else
                        {
                            this._viewModel.SizeFilters.Remove(_largeSizeRange);
                        }
                    }

                    if (filterCheckBox.Equals(filterSizeHuge))
                    {
                        if (filterCheckBox.IsChecked == true)
                        {
                            this._viewModel.SizeFilters.Add(_hugeSizeRange);
                        }
                        else
                        {
                            this._viewModel.SizeFilters.Remove(_hugeSizeRange);
                        }
                    }
                    if (_viewModel.SizeFilters.Count > 0)
                    {
                        while (this._viewModel.SizeFilters.Count < 4)
                        {
                            this._viewModel.SizeFilters.Add(_nullSizeRange);
                        }
                    }
                    this._viewModel.ApplyFilters();
                }
            }
        }

        /// <summary>
        /// Custom sorting method that is executed when a user clicks on sorting a column.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SortRestoreFiles(object sender, DataGridSortingEventArgs e)
        {
            //marks the given sorting event as being handled 
            e.Handled = true;
            if (CategoryViewVisible) return; //dont do this sorting if it category view is visible
            string sortMemberPath = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(sortMemberPath)) return;
            // Throws KeyNotFoundException for a column whose SortMemberPath is not one of the
            // mapped RestoreFile property names.
            _viewModel.SortColumn = _sortColumnMapping[sortMemberPath];
            //default sorting direction is ascending
            //second and subsequent clicks need to toggle the sorting direction
            ListSortDirection direction = e.Column.SortDirection ==
                                          ListSortDirection.Ascending
                                              ? ListSortDirection.Descending
                                              : ListSortDirection.Ascending;

            _viewModel.SortAscending = direction == ListSortDirection.Ascending;
            e.Column.SortDirection = direction;
            // The grid sorts nothing itself; ApplyFilters reloads the data using the new
            // SortColumn and SortAscending.
            _viewModel.ApplyFilters();
        }

        private void OnCalendarKeyUp(object sender, KeyEventArgs e)
        {
            // This handles an issue with Calendar not being able to correctly handle the keydown event.  If the 
            // key is return then the page advances to the next page.  This is expected behavior except that the database
            // has not yet finished searching.  Handling the key up event and marking the keypress as handled prevents the
            // next page from advancing.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Checks that every selection key names a drive present on this machine; with no
        /// selections the result is true. If the drive list cannot be read, the error is logged and
        /// true is returned.
        /// </summary>
        public bool DoesRestorePathDriveExist()
        {
            string[] drives;
            try
            {
                drives = Environment.GetLogicalDrives();
            }
            catch (Exception ex)
            {
                log.Error("Failed to get the logical drives", ex);
                return true;
            }

            // Selections is read as a non-generic dictionary, so each entry is a DictionaryEntry.
            // Its key, the string made by CreateSelectionKey, is the value that gets checked.
            return _viewModel.Selections
                .Cast<DictionaryEntry>().All(path => FileUtil.DriveExist(path.Key.ToString(), drives));
        }

        /// <summary>
        /// True when FileUtil.IsPathTooLong accepts any selection key; false when there are no
        /// selections.
        /// </summary>
        public bool IsRestorePathTooLong()
        {
            return _viewModel.Selections.Cast<DictionaryEntry>().Any(path => FileUtil.IsPathTooLong(path.Key.ToString()));
        }
    }
}
