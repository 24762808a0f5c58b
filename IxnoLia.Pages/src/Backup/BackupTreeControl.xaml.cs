using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Selection;
using IxnoLia.UI.Source.Service;

namespace IxnoLia.Pages.Backup
{
    /// <summary>
    /// The backup side of the explorer: this computer's folders and files, checked as the backup
    /// set holds them; each check or uncheck goes to the agent's backup set.
    /// </summary>
    public partial class BackupTreeControl : UserControl
    {
        private const TreeViewModelMode BackupMode = TreeViewModelMode.Backup;

        public BackupProgressWindowActive OnProgressWindowActive;

        private readonly IAgentServiceApi _serviceApi;
        private readonly BackupService _backupService;
        private readonly ExplorerWindowViewModel _viewModel;

        public BackupTreeControl()
        {
            InitializeComponent();

            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            _serviceApi = SoapAgentServiceApi.GetInstance();
            _backupService = BackupService.Instance;
            _viewModel = new ExplorerWindowViewModel(ExplorerServiceFactory.GetInstance().GetExplorerService(BackupMode), BackupMode);

            FileSelectionList currentSelections = _viewModel.CurrentSelections;
            currentSelections.FileAdded += (path, tDate) => SelectionChanged(() => _serviceApi.IncludeBackupFile(path));
            currentSelections.FileRemoved += (path, tDate) => SelectionChanged(() => _serviceApi.ExcludeBackupFile(path));
            currentSelections.FolderAdded += path => SelectionChanged(() => _serviceApi.IncludeBackupFolder(path));
            currentSelections.FolderRemoved += path => SelectionChanged(() => _serviceApi.ExcludeBackupFolder(path));
            ucExplorer.DataContext = _viewModel;
        }

        private void SelectionChanged(System.Action changeBackupSet)
        {
            changeBackupSet();
            _backupService.StartScan(false);
        }

        /// <summary>Uploads now, in the progress window.</summary>
        public void Upload()
        {
            SendProgressWindowActiveNotification(true);
            var uploadConfirmation = new UploadConfirmation(this, false)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            uploadConfirmation.ShowDialog();
            SendProgressWindowActiveNotification(false);
        }

        /// <summary>Shows this computer from its roots with the backup set, and scans the set.</summary>
        public void BuildBackupCacheAndRefresh()
        {
            _viewModel.RefreshToBaseView();
            _backupService.StartScan(true);
        }

        /// <summary>Reloads the current folder from the disk, and scans the backup set again.</summary>
        public void StartRescanCurrentDirectory()
        {
            _viewModel.RefreshCurrentItems();
            _backupService.StartScan(false);
        }

        private void SendProgressWindowActiveNotification(bool active)
        {
            if (OnProgressWindowActive != null)
            {
                OnProgressWindowActive(active);
            }
        }
    }
}
