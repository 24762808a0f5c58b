/*
 * Hosts the restore explorer tree and mirrors every selection change in two places: static
 * dictionaries of chosen files and folders, and include or exclude calls on the agent service. The
 * constructor wires the view model's selection events for files, folders, libraries and users to
 * handlers. Library and user events are expanded into their files and folders, which are then
 * added to or removed from the same selection list. Each file or folder handler raises
 * OnSelectionChanged with the count reported by RetrieveService. The stored paths are later
 * checked for missing drives and over-long paths. Search-text changes from the embedded explorer
 * are forwarded outward through OnSearchStateChangedEvent.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Selection;
using IxnoLia.UI.Source.Utils;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.Pages.Restore.ViewModel;
using log4net;
using IxnoLia.UI.Presentation;
using System.ComponentModel;
using System.Collections.Generic;

namespace IxnoLia.Pages.Restore
{
    /// <summary>
    /// Interaction logic for RestoreTreeControl.xaml
    /// </summary>
    public partial class RestoreTreeControl : UserControl, Model.IRestore
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(RestoreTreeControl));

        /// <summary>
        /// Both the explorer service and the view model are created in Restore mode.
        /// </summary>
        private const TreeViewModelMode RestoreMode = TreeViewModelMode.Restore;

        /// <summary>
        /// Raised with the current selection count after every add, remove or clear.
        /// </summary>
        public event SelectionChangedEventHandler OnSelectionChanged;

        public event Action<string> OnSearchStateChangedEvent;

        /// <summary>
        /// Static and shared by all instances. Each constructor replaces both dictionaries, so
        /// creating a second control drops the first control's entries. File keys, and their
        /// values, are the path with its date appended.
        /// </summary>
        private static StringDictionary _retrieveFiles;
        /// <summary>
        /// Keyed by the bare folder name, so each folder appears only once. The value is the name
        /// with a backup date appended.
        /// </summary>
        private static StringDictionary _retrieveFolders;

        private readonly RetrieveService _retrievalService;
        private readonly IAgentServiceApi _serviceApi;

        private readonly RetrieveExplorerService _restoreExplorerService;

        //Holds the backup dates for this account
        private readonly CNSBackupDates _backupDates;

        private readonly ExplorerWindowViewModel _viewModel;        

        private readonly IExplorerService _service;
        private System.Windows.Threading.Dispatcher _uiDispatcher;

        /// <summary>
        /// In design mode the constructor returns right after InitializeComponent, so the designer
        /// never calls the services and the remaining fields stay null.
        /// </summary>
        public RestoreTreeControl()
        {
            InitializeComponent();

            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            _retrieveFiles = new StringDictionary();
            _retrieveFolders = new StringDictionary();

            _retrievalService = RetrieveService.Instance;
            _serviceApi = SoapAgentServiceApi.GetInstance();
            _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            _service = ExplorerServiceFactory.GetInstance().GetExplorerService(RestoreMode);

            _restoreExplorerService = _service as RetrieveExplorerService;

            // The factory result must be a RetrieveExplorerService, or construction fails.
            if (_restoreExplorerService == null)
                throw new Exception("RetrieveExplorerService can not be null.");

            _viewModel = new ExplorerWindowViewModel(_service, RestoreMode);

            FileSelectionList currentSelections = _viewModel.CurrentSelections;
            currentSelections.FileAdded += FileAdded;
            currentSelections.FolderAdded += FolderAdded;
            currentSelections.FolderRemoved += FolderRemoved;
            currentSelections.FileRemoved += FileRemoved;
            currentSelections.LibraryAdded += LibraryAdded;
            currentSelections.LibraryRemoved += LibraryRemoved;
            currentSelections.UserAdded += UserAdded;
            currentSelections.UserRemoved += UserRemoved;
            // The explorer binds to this view model only after all selection handlers are
            // attached.
            this.ucExplorer.DataContext = _viewModel;

            _backupDates = _serviceApi.GetBackupDates();
            _retrievalService.InitializeRetrieve();
            // This relies on ucExplorer already existing, which InitializeComponent ensures.
            SubscribeToSearchStateChangedEvent();
        }

        /// <summary>
        /// Library events work on the library's folder contents; user events use all of the user's
        /// libraries and contents.
        /// </summary>
        private void LibraryRemoved(string libraryPath)
        {
            var userLibraryContents = ExplorerServiceHelper.GetUserLibraryFolder(_service, libraryPath);
            RemoveFileOrFolder(userLibraryContents);
        }

        private void LibraryAdded(string libraryPath)
        {
            var userLibraryContents = ExplorerServiceHelper.GetUserLibraryFolder(_service, libraryPath);
            AddFileOrFolder(userLibraryContents);
        }

        private void UserAdded(string userPath)
        {
            var userLibraryContents = ExplorerServiceHelper.GetUserLibrariesAndContents(_service, userPath);
            AddFileOrFolder(userLibraryContents);
        }

        private void UserRemoved(string userPath)
        {
            var userLibraryContents = ExplorerServiceHelper.GetUserLibrariesAndContents(_service, userPath);
            RemoveFileOrFolder(userLibraryContents);
        }

        /// <summary>
        /// Entries that are neither files nor folders are ignored. Files are added with their own
        /// date, and folders without one.
        /// </summary>
        private void AddFileOrFolder(ObservableCollection<DirInfo> userLibContents)
        {
            foreach (DirInfo entry in userLibContents)
            {
                if (entry.DirType == DirInfo.File)
                    _viewModel.CurrentSelections.AddFile(entry.Path, entry.TDate);
                else if (entry.DirType == DirInfo.Folder)
                    _viewModel.CurrentSelections.AddFolder(entry.Path);
            }
        }

        private void RemoveFileOrFolder(ObservableCollection<DirInfo> userLibContents)
        {
            foreach (DirInfo entry in userLibContents)
            {
                if (entry.DirType == DirInfo.File)
                    _viewModel.CurrentSelections.RemoveFile(entry.Path, entry.TDate);
                else if (entry.DirType == DirInfo.Folder)
                    _viewModel.CurrentSelections.RemoveFolder(entry.Path);
            }
        }

        /// <summary>
        /// Because the date is part of the key, different versions of one file are tracked
        /// separately. A duplicate add skips the dictionary but still calls the service.
        /// </summary>
        private void FileAdded(string fileName, uint tDate)
        {
            var dictionaryKey = FileUtil.PathAppendTDate(fileName, tDate);

            if (!_retrieveFiles.ContainsKey(dictionaryKey))
            {
                _retrieveFiles.Add(dictionaryKey, dictionaryKey);
            }

            _serviceApi.IncludeRestoreFile(fileName, tDate);
            SendSelectionChangedEvent(SelectionCount);
        }

        private void FolderAdded(string folderName)
        {
            // Folders use the date of the first entry in the backup-date array. The date falls
            // back to 0 when no dates exist or _backupDates is still null.
            var tDate = (uint)0;
            if (_backupDates != null && _backupDates.dateArray.Length > 0)
            {
                tDate = _backupDates.dateArray[0].date;
            }

            string dictionaryKey = FileUtil.PathAppendTDate(folderName, tDate);

            if (!_retrieveFolders.ContainsKey(folderName))
            {
                _retrieveFolders.Add(folderName, dictionaryKey);
            }
            _serviceApi.IncludeRestoreFolder(folderName, tDate);
            SendSelectionChangedEvent(SelectionCount);
        }

        private void FileRemoved(string fileName, uint tDate)
        {
            // The key must be built from the same path and date as in FileAdded for the entry to
            // be found.
            var dictionaryKey = FileUtil.PathAppendTDate(fileName, tDate);

            if (_retrieveFiles.ContainsKey(dictionaryKey))
            {
                _retrieveFiles.Remove(dictionaryKey);
            }

            _serviceApi.ExcludeRestoreFile(fileName, tDate);
            SendSelectionChangedEvent(SelectionCount);
        }

        private void FolderRemoved(string folderName)
        {
            if (_retrieveFolders.ContainsKey(folderName))
            {
                _retrieveFolders.Remove(folderName);
            }
            // Folder exclusion needs only the name, matching how folders are keyed.
            _serviceApi.ExcludeRestoreFolder(folderName);
            SendSelectionChangedEvent(SelectionCount);
        }

        /// <summary>
        /// Clears both local dictionaries and the service-side rules, then reports 0 directly
        /// instead of asking RetrieveService.
        /// </summary>
        public void ClearSelections()
        {
            _retrieveFiles.Clear();
            _retrieveFolders.Clear();
            _retrievalService.ClearRetrieveRules();
            SendSelectionChangedEvent(0);
        }

        private void SendSelectionChangedEvent(ulong selectionCount)
        {
            if (OnSelectionChanged != null)
                OnSelectionChanged(selectionCount);
        }

        /// <summary>
        /// The count comes from RetrieveService, not from the sizes of the local dictionaries.
        /// </summary>
        private ulong SelectionCount
        {
            get { return _retrievalService.SelectionCount; }
        }

        public void RefreshToBaseView()
        {
            _viewModel.RefreshToBaseView();
        }

        public void RefreshCurrentDirectory()
        {
            _viewModel.ReloadSelections();
            _viewModel.RefreshCurrentItems();
        }

        private void SubscribeToSearchStateChangedEvent()
        {
            SearchViewModel searchViewModel = this.ucExplorer.SearchViewModel;
            if (searchViewModel != null)
            {
                searchViewModel.OnSearchStateChangedEvent += EventHandler_SearchStateChanged;
            }
        }

        private void EventHandler_SearchStateChanged(string searchText)
        {
            if (this.OnSearchStateChangedEvent != null)
            {
                this.OnSearchStateChangedEvent(searchText);
            }
        }

        /// <summary>
        /// Overwrites the explorer's search text only when it already holds non-empty text that
        /// differs. An empty search box is never filled in.
        /// </summary>
        public void UpdateSearchControl(string searchText)
        {
            SearchViewModel searchViewModel = this.ucExplorer.SearchViewModel;
            if (searchViewModel != null && !string.IsNullOrEmpty(searchViewModel.SearchText) && !searchViewModel.SearchText.Equals(searchText))
            {
                searchViewModel.SearchText = searchText;
            }
        }

        /// <summary>
        /// Returns true when no drives are reported. Otherwise it returns true only if every stored
        /// file and folder key lies on a listed drive, checking files first.
        /// </summary>
        public bool DoesRestorePathDriveExist()
        {
            var drives = FileUtil.GetDrives();
            if (drives.Count == 0)
            {
                return true;
            }

            var filePathValid = _retrieveFiles.Cast<System.Collections.DictionaryEntry>().All(path => FileUtil.DriveExist(path.Key.ToString(), drives));
            if (filePathValid)
            {
                return _retrieveFolders.Cast<System.Collections.DictionaryEntry>().All(path => FileUtil.DriveExist(path.Key.ToString(), drives));
            }

            // One selection item are not on machine
            return false;
        }

        /// <summary>
        /// Returns true if any stored key is too long, checking files before folders. File keys are
        /// measured with their appended date.
        /// </summary>
        public bool IsRestorePathTooLong()
        {
            var pathIsTooLong = _retrieveFiles.Cast<System.Collections.DictionaryEntry>().Any(path => FileUtil.IsPathTooLong(path.Key.ToString()));

            if (!pathIsTooLong)
            {
                return
                    _retrieveFolders.Cast<System.Collections.DictionaryEntry>().Any(
                        path => FileUtil.IsPathTooLong(path.Key.ToString()));
            }

            return true;
        }

        public RetrieveService RetrieveService
        {
            get { return _retrievalService; }
        }
    }

}
