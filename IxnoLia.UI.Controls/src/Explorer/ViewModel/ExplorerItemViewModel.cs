using System.Collections.ObjectModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.SOAP.Protocol;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Controls.Explorer.ViewModel
{
    /// <summary>
    /// An entry of an explorer (a folder in the tree, a folder, file or file version in the list)
    /// with its check box; a folder of the tree loads its sub folders when first expanded.
    /// </summary>
    public class ExplorerItemViewModel : ViewModelBase
    {
        private readonly ExplorerWindowViewModel _owner;
        private bool _isChecked;
        private bool _isExpanded;
        private bool _isSelected;
        private bool _childrenLoaded;

        public ExplorerItemViewModel(ExplorerWindowViewModel owner, DirInfo info)
        {
            _owner = owner;
            Info = info;
            Children = new ObservableCollection<ExplorerItemViewModel>();
            if (owner != null && !info.IsFile)
            {
                Children.Add(new ExplorerItemViewModel(null, new DirInfo { Name = "..." }));
            }
        }

        public DirInfo Info { get; private set; }

        public string Name
        {
            get { return Info.Name; }
        }

        public string Path
        {
            get { return Info.Path; }
        }

        public string Size
        {
            get { return Info.IsFile ? FileSizeFormatter.Format(Info.Size) : string.Empty; }
        }

        public string ModifiedDate
        {
            get { return Info.IsFile ? DateTimeFormatter.FormatFriendlyDateTime(TdateConverter.FromTdate(Info.MDate).ToLocalTime()) : string.Empty; }
        }

        /// <summary>When this version was backed up; empty for what is not a backed-up version.</summary>
        public string BackupDate
        {
            get { return Info.TDate == 0 ? string.Empty : DateTimeFormatter.FormatFriendlyDateTime(TdateConverter.FromTdate(Info.TDate).ToLocalTime()); }
        }

        public ObservableCollection<ExplorerItemViewModel> Children { get; private set; }

        /// <summary>Checking or unchecking by the user selects or deselects the entry.</summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                    _owner.Select(Info, value);
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
                if (value && !_childrenLoaded)
                {
                    LoadChildren();
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        /// <summary>Shows the check state of the selections, without selecting anything.</summary>
        internal void ShowChecked(bool isChecked)
        {
            _isChecked = isChecked;
            OnPropertyChanged("IsChecked");
        }

        /// <summary>Loads (again) the sub folders of this folder.</summary>
        internal void LoadChildren()
        {
            _childrenLoaded = true;
            Children.Clear();
            foreach (ExplorerItemViewModel child in _owner.LoadItems(Path, true))
            {
                Children.Add(child);
            }
        }

        internal bool ChildrenLoaded
        {
            get { return _childrenLoaded; }
        }
    }
}
