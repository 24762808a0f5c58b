using System;
using System.ComponentModel;
using System.Windows;
using IxnoLia.UI.Controls.Setting.ViewModel;

namespace IxnoLia.UI.Controls.Setting
{
    /// <summary>
    /// The settings tab of the backup schedule: a change raises OnScheduleChanged(true); Save
    /// (which touches no control, so a worker thread may call it) gives it to the agent and tells
    /// whether the agent took it.
    /// </summary>
    public partial class BackupSchedule
    {
        private readonly BackupScheduleViewModel _viewModel = new BackupScheduleViewModel();
        private bool _loading;

        public event Action<bool> OnScheduleChanged;

        public BackupSchedule()
        {
            _loading = true;
            InitializeComponent();
            DataContext = _viewModel;
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                _viewModel.Initialize();
            }
            Loaded += (sender, e) => _loading = false;
        }

        /// <summary>
        /// Saves the schedule for the settings window (owner); false when the agent refused it.
        /// </summary>
        public bool Save(Window owner)
        {
            return _viewModel.Save();
        }

        private void ScheduleChanged(object sender, RoutedEventArgs e)
        {
            Action<bool> handler = OnScheduleChanged;
            if (!_loading && handler != null)
            {
                handler(true);
            }
        }
    }
}
