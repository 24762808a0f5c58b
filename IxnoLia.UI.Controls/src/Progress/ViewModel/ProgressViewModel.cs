using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Controls.Progress.ViewModel
{
    /// <summary>
    /// How far a backup or restore has come, as the agent reports it, for the progress control.
    /// </summary>
    public class ProgressViewModel : ViewModelBase
    {
        private string _currentFile = string.Empty;
        private string _status = string.Empty;
        private double _percent;

        public string CurrentFile
        {
            get { return _currentFile; }
            set { _currentFile = value; OnPropertyChanged("CurrentFile"); }
        }

        /// <summary>Files and bytes done of all, e.g. "3 of 10 files (1.2MB of 5MB)".</summary>
        public string Status
        {
            get { return _status; }
            set { _status = value; OnPropertyChanged("Status"); }
        }

        public double Percent
        {
            get { return _percent; }
            set { _percent = value; OnPropertyChanged("Percent"); }
        }

        public void Update(CNSTransferStatus status)
        {
            CurrentFile = status.currentFile ?? string.Empty;
            Status = string.Format(Resources.Resources.Progress_Status, status.nFilesTransferred, status.nFilesToTransfer,
                FileSizeFormatter.Format(status.nBytesTransferred), FileSizeFormatter.Format(status.nBytesToTransfer));
            Percent = status.nBytesToTransfer == 0 ? 0 : 100.0 * status.nBytesTransferred / status.nBytesToTransfer;
        }
    }
}
