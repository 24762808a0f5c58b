using System;
using System.Linq;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.SOAP.Protocol;

namespace IxnoLia.UI.Controls.HeaderBar
{
    /// <summary>
    /// The last and the next backup as the upload panel's header shows them, from the agent's
    /// backup dates and schedule (ReCalculateBackupDateString reads them again).
    /// </summary>
    public class HistoryViewModel : ViewModelBase
    {
        public HistoryViewModel()
        {
            ReCalculateBackupDateString();
        }

        /// <summary>When the last backup ran, or "never".</summary>
        public string LastBackup { get; private set; }

        /// <summary>When the next scheduled backup runs, or "not scheduled".</summary>
        public string NextBackup { get; private set; }

        public string LastBackupText
        {
            get { return string.Format(IxnoLia.UI.Resources.Resources.History_LastUpload, LastBackup); }
        }

        public string NextBackupText
        {
            get { return string.Format(IxnoLia.UI.Resources.Resources.History_NextUpload, NextBackup); }
        }

        public void ReCalculateBackupDateString()
        {
            IAgentServiceApi agent = SoapAgentServiceApi.GetInstance();
            CNSBackupDates dates = agent.GetBackupDates();
            CNSBackupDateStatus last = dates == null || dates.dateArray == null ? null : dates.dateArray.LastOrDefault();
            uint next = agent.GetNextBackupTime();
            LastBackup = last == null ? IxnoLia.UI.Resources.Resources.History_Never : Format(last.date);
            NextBackup = next == 0 ? IxnoLia.UI.Resources.Resources.History_NotScheduled : Format(next);
            OnPropertyChanged(null);
        }

        private static string Format(uint tdate)
        {
            DateTime time = TdateConverter.FromTdate(tdate).ToLocalTime();
            return time.ToShortDateString() + " " + time.ToShortTimeString();
        }
    }
}
