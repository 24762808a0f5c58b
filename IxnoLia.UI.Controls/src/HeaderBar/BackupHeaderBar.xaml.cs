using System;
using System.ComponentModel;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Controls.HeaderBar
{
    /// <summary>
    /// The header of an explorer's folder view: the current folder, and (for a backup) the backup
    /// set's files and size after each scan.
    /// </summary>
    public partial class BackupHeaderBar
    {
        public BackupHeaderBar()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                BackupService.Instance.OnScanComplete += BackupSetScanned;
            }
        }

        private void BackupSetScanned(bool refreshToBase)
        {
            BackupService service = BackupService.Instance;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var viewModel = DataContext as ExplorerWindowViewModel;
                if (viewModel != null && viewModel.Mode == TreeViewModelMode.Backup)
                {
                    tbBackupSet.Text = string.Format(UI.Resources.Resources.BackupHeaderBar_BackupSet, service.SetFileCount, FileSizeFormatter.Format(service.SetSize));
                }
            }));
        }
    }
}
