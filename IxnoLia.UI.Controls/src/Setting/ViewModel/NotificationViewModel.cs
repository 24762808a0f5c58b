/*
 * Keeps the four notification switches bound to the settings tab. Initialize copies them from the
 * agent's notification settings, and Save sends all four back in one new settings object.
 */
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;

namespace IxnoLia.UI.Controls.Setting.ViewModel
{
    /// <summary>
    /// Which notifications the client shows, as the agent keeps them: Initialize reads them, Save
    /// writes them back.
    /// </summary>
    public class NotificationViewModel : ViewModelBase
    {
        public bool EnableUploadInProgressPopup { get; set; }

        public bool EnableUploadCompletePopup { get; set; }

        public bool EnableUploadFailedPopup { get; set; }

        public bool EnableWarnOnNoBackupFor7Days { get; set; }

        public void Initialize()
        {
            // When the agent returns null, a default-built settings object is used instead, so the
            // switches still get values.
            CNSNotificationSettings settings = SoapAgentServiceApi.GetInstance().GetNotificationSettings() ?? new CNSNotificationSettings();
            EnableUploadInProgressPopup = settings.bUploadInProgressPopup;
            EnableUploadCompletePopup = settings.bUploadCompletePopup;
            EnableUploadFailedPopup = settings.bUploadFailedPopup;
            EnableWarnOnNoBackupFor7Days = settings.bWarnOnNoBackupFor7Days;
            // A null property name tells WPF bindings that every property changed, so one call
            // refreshes all four switches.
            OnPropertyChanged(null);
        }

        public void Save()
        {
            // All four values are sent together, so switches the user left alone are written back
            // as Initialize read them.
            SoapAgentServiceApi.GetInstance().SetNotificationSettings(new CNSNotificationSettings
            {
                bUploadInProgressPopup = EnableUploadInProgressPopup,
                bUploadCompletePopup = EnableUploadCompletePopup,
                bUploadFailedPopup = EnableUploadFailedPopup,
                bWarnOnNoBackupFor7Days = EnableWarnOnNoBackupFor7Days
            });
        }
    }
}
