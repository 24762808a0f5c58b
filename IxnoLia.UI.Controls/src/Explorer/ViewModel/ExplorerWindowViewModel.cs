using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Selection;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Controls.Explorer.ViewModel
{
    /// <summary>
    /// An explorer of this computer (backup) or of the catalog (restore): the folder tree, the
    /// entries of the current folder, the way back, and what the user has selected.
    /// </summary>
    public class ExplorerWindowViewModel : ViewModelBase
    {
        private readonly IExplorerService _service;
        private DirInfo _currentDirectory;

        public ExplorerWindowViewModel(IExplorerService service, TreeViewModelMode mode)
        {
            _service = service;
            Mode = mode;
            CurrentSelections = new FileSelectionList();
            RootItems = new ObservableCollection<ExplorerItemViewModel>();
            CurrentItems = new ObservableCollection<ExplorerItemViewModel>();
            History = new ObservableCollection<DirInfo>();
            RefreshToBaseView();
        }

        public TreeViewModelMode Mode { get; private set; }

        public FileSelectionList CurrentSelections { get; private set; }

        /// <summary>The folders of the tree: the roots, and below them what has been expanded.</summary>
        public ObservableCollection<ExplorerItemViewModel> RootItems { get; private set; }

        /// <summary>The entries of the current folder.</summary>
        public ObservableCollection<ExplorerItemViewModel> CurrentItems { get; private set; }

        /// <summary>The folders visited before the current one, the last most recent.</summary>
        public ObservableCollection<DirInfo> History { get; private set; }

        public DirInfo CurrentDirectory
        {
            get { return _currentDirectory; }
            private set
            {
                _currentDirectory = value;
                OnPropertyChanged("CurrentDirectory");
                OnPropertyChanged("BreadCrumbs");
            }
        }

        /// <summary>The folders from the root down to the current folder.</summary>
        public IList<DirInfo> BreadCrumbs
        {
            get
            {
                var crumbs = new List<DirInfo>();
                for (string path = CurrentDirectory.Path; !string.IsNullOrEmpty(path); path = System.IO.Path.GetDirectoryName(path))
                {
                    string name = System.IO.Path.GetFileName(path);
                    crumbs.Insert(0, new DirInfo { Path = path, Name = string.IsNullOrEmpty(name) ? path : name, DirType = DirInfo.Folder });
                }
                return crumbs;
            }
        }

        /// <summary>Shows a folder's entries.</summary>
        public void Navigate(DirInfo info)
        {
            CurrentDirectory = info;
            RefreshCurrentItems();
        }

        /// <summary>Shows a folder's entries, remembering the current folder for the way back; true for a folder of the tree.</summary>
        public bool NavigateAndAddToHistory(string displayPath, string path)
        {
            History.Add(CurrentDirectory);
            Navigate(new DirInfo { Path = path, Name = displayPath, DirType = DirInfo.Folder });
            return !string.IsNullOrEmpty(path);
        }

        /// <summary>Back to the roots, with the selections the agent holds.</summary>
        public void RefreshToBaseView()
        {
            ReloadSelections();
            History.Clear();
            RootItems.Clear();
            foreach (ExplorerItemViewModel root in LoadItems(string.Empty, true))
            {
                RootItems.Add(root);
            }
            Navigate(new DirInfo { Path = string.Empty, Name = string.Empty, DirType = DirInfo.Folder });
        }

        /// <summary>Takes again the selections the agent holds, and shows them on every entry shown.</summary>
        public void ReloadSelections()
        {
            CurrentSelections.Clear();
            _service.LoadSelections(CurrentSelections);
            ShowSelections();
        }

        /// <summary>Reloads the entries of the current folder.</summary>
        public void RefreshCurrentItems()
        {
            CurrentItems.Clear();
            foreach (ExplorerItemViewModel item in LoadItems(CurrentDirectory.Path, false))
            {
                CurrentItems.Add(item);
            }
        }

        /// <summary>Expands the tree down to a folder and gives its node; null when it is not in the tree.</summary>
        public ExplorerItemViewModel ExpandTo(string path)
        {
            IEnumerable<ExplorerItemViewModel> level = RootItems;
            while (true)
            {
                ExplorerItemViewModel node = level.FirstOrDefault(item => FileUtil.IsSameOrBelow(path, item.Path));
                if (node == null || node.Path.Length >= path.TrimEnd('\\', '/').Length)
                {
                    return node;
                }
                node.IsExpanded = true;
                level = node.Children;
            }
        }

        /// <summary>The entries of a folder (only its folders for the tree), checked as selected.</summary>
        internal IEnumerable<ExplorerItemViewModel> LoadItems(string path, bool foldersOnly)
        {
            return _service.GetDirectory(path).Where(entry => !foldersOnly || !entry.IsFile).Select(entry =>
            {
                var item = new ExplorerItemViewModel(this, entry);
                item.ShowChecked(CurrentSelections.IsSelected(entry));
                return item;
            }).ToList();
        }

        /// <summary>Selects or deselects an entry, then shows the check state of every entry shown.</summary>
        internal void Select(DirInfo info, bool select)
        {
            switch (info.DirType)
            {
                case DirInfo.File:
                    if (select) CurrentSelections.AddFile(info.Path, info.TDate); else CurrentSelections.RemoveFile(info.Path, info.TDate);
                    break;
                case DirInfo.Library:
                    if (select) CurrentSelections.AddLibrary(info.Path); else CurrentSelections.RemoveLibrary(info.Path);
                    break;
                case DirInfo.User:
                    if (select) CurrentSelections.AddUser(info.Path); else CurrentSelections.RemoveUser(info.Path);
                    break;
                default:
                    if (select) CurrentSelections.AddFolder(info.Path); else CurrentSelections.RemoveFolder(info.Path);
                    break;
            }
            ShowSelections();
        }

        private void ShowSelections()
        {
            foreach (ExplorerItemViewModel item in CurrentItems.Concat(Shown(RootItems)))
            {
                item.ShowChecked(CurrentSelections.IsSelected(item.Info));
            }
        }

        private static IEnumerable<ExplorerItemViewModel> Shown(IEnumerable<ExplorerItemViewModel> nodes)
        {
            return nodes.SelectMany(node => new[] { node }.Concat(node.ChildrenLoaded ? Shown(node.Children) : Enumerable.Empty<ExplorerItemViewModel>()));
        }
    }
}
