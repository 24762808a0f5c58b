using IxnoLia.UI.Controls.Progress.ViewModel;

namespace IxnoLia.UI.Controls.Progress
{
    /// <summary>
    /// The progress of an upload or a restore, shown in its confirmation window.
    /// </summary>
    public partial class ProgressControl
    {
        /// <summary>What the control shows the progress of.</summary>
        public enum ProgressMode
        {
            Upload,
            Restore
        }

        public ProgressControl(ProgressMode mode, ProgressViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            lblStatus.Text = mode == ProgressMode.Upload ? UI.Resources.Resources.Progress_Uploading : UI.Resources.Resources.Progress_Restoring;
            ctrlSpinner.StartAnimation();
        }
    }
}
