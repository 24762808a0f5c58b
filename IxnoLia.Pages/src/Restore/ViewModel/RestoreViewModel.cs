/*
 * Backs the restore search screen: it builds search parameters from the pattern, category, size
 * ranges, date range and sort settings, then fetches one page of RestoreFile results from
 * RestoreSearchModel into Data. InitializePagination starts a new search and must run before any
 * paging, because it sets _allSearchResults, the page count and the Pages list that MoveToPage,
 * OnNextPage and OnPrevPage read. Page links come in blocks of at most five, and CurrentPageIndex
 * is the position inside the current block. Checked state lives in a static dictionary keyed by
 * path and tdate, so selections survive page changes and are reapplied to every item loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using IxnoLia.Pages.Restore.Model;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.SOAP.Protocol;

namespace IxnoLia.Pages.Restore.ViewModel
{
    public class RestoreViewModel : ViewModelBase
    {
        #region "Properties"
        
        /// <summary>
        /// The instance is kept in normal use; AddDataToContext clears and refills it so bindings
        /// see each item change.
        /// </summary>
        private ObservableCollection<RestoreFile> _data = new ObservableCollection<RestoreFile>();
        /// <summary>
        /// PageSize is sent as the query limit, while the page count and the offsets computed in
        /// MoveToPage use ItemsPerPage.
        /// </summary>
        private uint _size = 20;
        /// <summary>
        /// Size of one block of page links and the point where CurrentPageIndex wraps in OnNextPage
        /// and OnPrevPage.
        /// </summary>
        private const int _maximumPages = 5;
        private readonly RestoreSearchModel _searchModel = new RestoreSearchModel();
        /// <summary>
        /// Backing delegate for PageRefreshed, invoked at the end of each RefreshDataForPagination.
        /// </summary>
        private Action _pageRefreshed;
        private uint _start;
        private uint _end;
        private uint _total;
        private string _searchPattern;
        private string _category;
        public List<CNSFILESIZERANGE> SizeFilters = new List<CNSFILESIZERANGE>();
        public DateTime StartDate;
        public DateTime EndDate;
        public bool FilterByDateRange;
        public bool SortAscending = true;
        public SEARCHORDERBY SortColumn ;
        private RestoreFile currentItem;
        /// <summary>
        /// At least 1, even when the search returns no rows.
        /// </summary>
        private int _numberOfPages; //the total number of pages 
        /// <summary>
        /// Results of SearchAllCategory, held apart from the paged results so
        /// ShowCategoryBasedSearchResults can show them again without a new service call.
        /// </summary>
        private IList<RestoreFile> _categorySearchResults;
        /// <summary>
        /// Also serves as the sign that a paged search has run: MoveToPage and SetPaginationPages
        /// do nothing while it is null.
        /// </summary>
        private IList<RestoreFile> _allSearchResults;
        private bool _isPrevEnabled;
        private bool _isNextEnabled;
        #endregion

        /// <summary>
        /// The accessors update _pageRefreshed with a compare-exchange loop: the combined delegate is stored
        /// only if _pageRefreshed still holds the value that was read, otherwise the loop retries, so
        /// concurrent subscribes or unsubscribes are not lost.
        /// </summary>
        public event Action PageRefreshed
        {
            add
            {
                Action expected;
                Action current = _pageRefreshed;
                do
                {
                    expected = current;
                    Action combined = (Action)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<Action>(ref _pageRefreshed, combined, expected);
                }
                while (current != expected);
            }
            remove
            {
                Action expected;
                Action current = _pageRefreshed;
                do
                {
                    expected = current;
                    Action remaining = (Action)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<Action>(ref _pageRefreshed, remaining, expected);
                }
                while (current != expected);
            }
        }       
        public ObservableCollection<RestoreFile> Data
        {
            get { return _data; }
            set
            {
                _data = value;
                OnPropertyChanged("Data");
            }
        }
       
        public StringDictionary Selections
        {
            get { return _restoreSelections; }
            set
            {
                _restoreSelections = value;
                OnPropertyChanged("Selections");
            }
        }
        /// <summary>
        /// Filter Criteria
        /// </summary>
        public string SearchPattern 
        { 
            get { return _searchPattern; }
            set
            {
                _searchPattern = value;
                OnPropertyChanged("SearchPattern");
            }
        }
        public string Category 
        {
            get { return _category; }
            set
            {
                _category = value;
                OnPropertyChanged("Category");
            }
        }

        /// <summary>
        /// Page start for fetching items on the current page
        /// </summary>
        public uint PageStart
        {
            // A stored 0 reads as 1, so CreateSearchParams sends offset 0 rather than wrapping the
            // unsigned value; after ClearPagination sets 0, the first page starts at item 1.
            get { return  _start == 0 ? _start +1 : _start; }
            set
            {
                _start = value;
                OnPropertyChanged("PageStart");
            }
        }

        /// <summary>
        /// Page end for fetching items on the current page
        /// </summary>
        public uint PageEnd
        {
            get { return _end; }
            set
            {
                _end = value;
                OnPropertyChanged("PageEnd");
            }
        }


        /// <summary>
        /// Items per page. This value cannot be 0 for fetching items
        /// </summary>
        public uint PageSize
        {
            get { return _size;}
            set
            {
                _size = value;
                OnPropertyChanged("PageSize");
            }
        }

        /// <summary>
        /// Total items to be returned from DBAccess
        /// </summary>
        public uint Total
        {
            get { return _total; }
            set
            {
                _total = value;
                OnPropertyChanged("Total");
            }
        }

        public RestoreFile CurrentItem
        {
            get { return currentItem; }
            set
            {
                currentItem = value;
                OnPropertyChanged("CurrentItem");
            }
        }
        /// <summary>
        /// Static, so every RestoreViewModel shares the same selections; the keys come from
        /// CreateSelectionKey.
        /// </summary>
        private static StringDictionary _restoreSelections = new StringDictionary();
       
        public RestoreViewModel()
        {
            CurrentPageIndex = 0;
        }

        /// <summary>
        /// The total comes back from the service through the out parameter and replaces any total
        /// passed in earlier. Example: a total of 45 with ItemsPerPage 20 gives ceiling(2.25) = 3
        /// pages; a total of 0 still gives 1 page.
        /// </summary>
        public void RefreshDataForPagination()
        {
            var total = 0U;
            _allSearchResults = _searchModel.GetRetrieveFiles(CreateSearchParams(), out total);

            // Compute no of pages based on total and items per page
            _numberOfPages = (int) Math.Max(Math.Ceiling(Decimal.Divide(total, ItemsPerPage)), 1);
            Total = total;
            AddDataToContext(_allSearchResults);
            // Subscribers run only after Data holds the new page.
            if (_pageRefreshed != null)
            {
                _pageRefreshed();
            }
        }

        /// <summary>
        /// Order matters: RefreshDataForPagination must run before NextPages so that
        /// _allSearchResults and _numberOfPages are set, and Pages must be a new empty list so that
        /// NextPages starts from page 1 and SetPrevNextLink has an entry to index.
        /// </summary>
        public void InitializePagination(string pattern, string cat, uint total)
        {
            ClearPagination();            
            //search criteria are set
            SearchPattern = pattern;
            Category = cat;
            Total = total;

            CurrentPageIndex = 0;         
            
            //initial search on pagination
            RefreshDataForPagination();
            GroupCategory = Category; 
            GroupTotalCount = Convert.ToString(Total);

            //Set the next link, previous link on pages
            PageStart = 0;
            // PageStart reads as 1 here, so with PageSize 20 and Total 45, PageEnd is 20; with
            // Total 7 it is 7.
            PageEnd = Math.Min(PageStart + PageSize - 1, Total);           
            Pages = new List<int>();
            NextPages();                
            SetPrevNextLink();          
        }

        /// <summary>
        /// Reruns the search with the current pattern, category and total, so changed filters or
        /// sort settings take effect from page 1.
        /// </summary>
        public void ApplyFilters()
        {
            InitializePagination(SearchPattern, Category, Total); 
        }

        /// <summary>
        /// Size filtering is turned on only when at least one range is listed.
        /// </summary>
        private CNSFileSearchParams CreateSearchParams()
        {
            var searchParams = new CNSFileSearchParams
                                   {
                                       searchPattern = StringEncoder.EncodeString(SearchPattern),
                                       searchCategory = StringEncoder.EncodeString(Category),
                                       limit = PageSize,
                                       offset = PageStart - 1,
                                       bCountTotal = true,
                                       orderByEnum = SortColumn,
                                       bSortOrderAsc = SortAscending,
                                       bFilterBySize = SizeFilters.Count > 0,
                                       bFilterByDateRange = FilterByDateRange,
                                       sizeRange = SizeFilters.ToArray()
                                   };
            // Both dates are converted to UTC and then to tdate, and swapped when needed so the
            // earlier one is sent as startDate; equal dates take the second branch with the same
            // result.
            if (FilterByDateRange)
            {
                if (StartDate < EndDate )
                {
                    searchParams.startDate =
                        (uint)TdateConverter.ToTdate(StartDate.ToUniversalTime());
                    searchParams.endDate = (uint)TdateConverter.ToTdate(EndDate.ToUniversalTime());
                }
                else
                {
                    searchParams.startDate =
                        (uint)TdateConverter.ToTdate(EndDate.ToUniversalTime());
                    searchParams.endDate = (uint)TdateConverter.ToTdate(StartDate.ToUniversalTime());
                }
            }
            return searchParams;
        }

        /// <summary>
        /// Every item in a file's FileVersions gets its checked state restored too, before the file
        /// itself is added.
        /// </summary>
        public void AddDataToContext(IList<RestoreFile> searchResults)
        {
            Data.Clear();
            foreach (var file in searchResults)
            {
                if (file.HasChildren)
                {
                    IList<RestoreFile> childCollection = file.FileVersions;
                    foreach (var childItem in childCollection)
                    {
                        MaintainCheckedState(childItem);
                    }
                }
                MaintainCheckedState(file);
                Data.Add(file);
            }
        }

        /// <summary>
        /// Marks the file checked exactly when its path-and-tdate key is in the shared selection
        /// dictionary.
        /// </summary>
        private void MaintainCheckedState(RestoreFile file)
        {
            file.IsChecked = _restoreSelections.ContainsKey(CreateSelectionKey(file.WholePath, file.TDate));
        }       

        public void ClearPagination()
        {
            PageStart = 0;
            Data.Clear();
        }

        /// <summary>
        /// Leaves paging state and Pages untouched; the results go to _categorySearchResults and
        /// are shown at once.
        /// </summary>
        public void SearchAllCategory(string pattern)
        {
            var total = 0U;
            SearchPattern = pattern;
            _categorySearchResults = _searchModel.GetRetrieveFilesAllCategory(pattern, out total);
            AddDataToContext(_categorySearchResults);   
        }
       
        /// <summary>
        /// For example, a path P with tdate 1234 gives the key "P|1234"; the same path with another
        /// tdate is a separate selection.
        /// </summary>
        public string CreateSelectionKey(string path, uint tdate)
        {
            return string.Format("{0}|{1}", path, tdate);
        }

        /// <summary>
        /// Empties the shared dictionary for all instances but unchecks only the top-level items
        /// now in Data; other items get their state reset when next loaded through
        /// MaintainCheckedState.
        /// </summary>
        internal void ClearSelections()
        {
            _restoreSelections.Clear();
            foreach (var item in Data)
            {
                item.IsChecked = false;
            }
        }
        public bool IsPrevEnabled
        {
            get { return _isPrevEnabled; }
            set
            {
                _isPrevEnabled = value;
                OnPropertyChanged("IsPrevEnabled");
            }
        }
       
        public bool IsNextEnabled
        {
            get { return _isNextEnabled; }
            set
            {
                _isNextEnabled = value;
                OnPropertyChanged("IsNextEnabled");
            }
        }
       
        #region Pagination Properties

        private string _groupCategory;
        private string _groupTotalCount;
        private IList<int> _pages;

        public string GroupCategory
        {
            get { return _groupCategory; }
            set
            {
                _groupCategory = value;
                OnPropertyChanged("GroupCategory");
            }
        }
        public string GroupTotalCount
        {
            get { return _groupTotalCount; }
            set
            {
                _groupTotalCount = value;
                OnPropertyChanged("GroupTotalCount");
            }
        }

        /// <summary>
        /// The setter raises no change notification; SetPaginationPages raises "Pages" itself after
        /// it builds the list.
        /// </summary>
        public IList<int> Pages
        {
            get { return _pages; }
            set { _pages = value; }
        }

        private int _currentPageIndex;
        private int _itemsPerPage;

        public int CurrentPageIndex
        {
            get { return _currentPageIndex; }
            set
            {
                _currentPageIndex = value;
                OnPropertyChanged("CurrentPageIndex");
            }
        }

        /// <summary>
        /// Drives the page count, the item offsets and the page ranges; PageSize is not consulted
        /// for these.
        /// </summary>
        public int ItemsPerPage
        {
            get { return _itemsPerPage; }
            set { _itemsPerPage = value; }
        }

        /// <summary>
        /// Fills Pages with the one-based numbers startPage+1 through endPage, stopping at
        /// _numberOfPages; for example, (5, 10) with 12 pages gives 6 to 10. It does nothing until
        /// a search has run and Pages exists.
        /// </summary>
        private void SetPaginationPages(int startPage, int endPage)
        {
            if (_allSearchResults != null && Pages != null)
            {
                Pages = new List<int>();
                for (var i = startPage; i < endPage && i < _numberOfPages; i++)
                {
                    Pages.Add(i + 1);
                }
                OnPropertyChanged("Pages");
            }            
        }
        /// <summary>
        /// Next is enabled while the page at CurrentPageIndex is below the last page, and Previous
        /// while it is above page 1; both read Pages, so Pages must hold an entry at
        /// CurrentPageIndex.
        /// </summary>
        private void SetPrevNextLink()
        {
            IsNextEnabled = CurrentPageIndex < _maximumPages && Pages[CurrentPageIndex] < _numberOfPages;
            IsPrevEnabled = CurrentPageIndex >= 0 && Pages[CurrentPageIndex] > 1; 
        }

        /// <summary>
        /// Starts the next block after the last listed page number: an empty list gives pages 1 to
        /// 5, [1..5] with 12 pages gives 6 to 10, and [6..10] then gives 11 and 12.
        /// </summary>
        private void NextPages()
        {
            if (Pages != null && Pages.Count >= 0)
            {
                var start = Pages.Count == 0 ? 0 : Pages[Pages.Count - 1];
                var end = Math.Min(start + _maximumPages, _numberOfPages);
                SetPaginationPages(start, end);
            }      
        }

        /// <summary>
        /// Steps back one block from the current list: [6..10] gives end max(10-5, 5) = 5 and pages
        /// 1 to 5, while a short last block [11, 12] gives end 10 and pages 6 to 10. The lower
        /// bound of 5 keeps the first block in place.
        /// </summary>
        private void PreviousPages()
        {
            if (Pages != null && Pages.Count > 0)
            {
                var end = Math.Max(Pages[Pages.Count - 1] - Pages.Count, _maximumPages);
                var start = Math.Max(0, end - _maximumPages);
                SetPaginationPages(start, end);
            }            
        }

        public void ShowCategoryBasedSearchResults()
        {
            AddDataToContext(_categorySearchResults);
        }

        /// <summary>
        /// Turns a one-based page number into item bounds: page 3 with 20 items per page gives
        /// PageStart 41 and PageEnd 60, with PageEnd cut to Total, and then reloads Data from the
        /// service.
        /// </summary>
        public void MoveToPage(int page)
        {
            if (_allSearchResults != null)
            {     
                PageStart = (uint)((page -1) * ItemsPerPage + 1);
                PageEnd = (uint)(PageStart + ItemsPerPage) - 1;
                if (PageEnd > Total)
                {
                    PageEnd = Total;
                }
                SetPrevNextLink();
                RefreshDataForPagination();
            }
        }

        /// <summary>
        /// Stepping past the fifth slot of a block wraps to slot 0 and loads the next block, so
        /// from page 5 the next page is 6, shown as the first link.
        /// </summary>
        public void OnNextPage()
        {
            CurrentPageIndex += 1;
            if (CurrentPageIndex == _maximumPages)
            {
                CurrentPageIndex = 0;
                NextPages();
            }
            MoveToPage(Pages[CurrentPageIndex]);       
        }
        /// <summary>
        /// Stepping before slot 0 moves to slot 4 of the previous block, so from page 6 the
        /// previous page is 5.
        /// </summary>
        public void OnPrevPage()
        {
            CurrentPageIndex -= 1;
            if (CurrentPageIndex < 0)
            {
                CurrentPageIndex = _maximumPages - 1;        
                PreviousPages();
            }
            MoveToPage(Pages[CurrentPageIndex]);
        }
        #endregion       
    }
}
