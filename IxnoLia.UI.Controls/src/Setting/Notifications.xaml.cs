using System;
using System.ComponentModel;
using System.Windows;
using IxnoLia.UI.Controls.Setting.ViewModel;

namespace IxnoLia.UI.Controls.Setting
{
    /// <summary>
    /// The settings tab of the notifications: a change raises OnNotificationChanged(true); Save
    /// (which touches no control, so a worker thread may call it) gives them to the agent.
    /// </summary>
    public partial class Notifications
    {
        private readonly NotificationViewModel _viewModel = new NotificationViewModel();

        public event Action<bool> OnNotificationChanged;

        public Notifications()
        {
            InitializeComponent();
            DataContext = _viewModel;
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                _viewModel.Initialize();
            }
        }

        public void Save()
        {
            _viewModel.Save();
        }

        private void SettingClick(object sender, RoutedEventArgs e)
        {
            Action<bool> handler = OnNotificationChanged;
            if (handler != null)
            {
                handler(true);
            }
        }
    }
}
