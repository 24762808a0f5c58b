using System.Linq;
using IxnoLia.UI.Controls.Progress;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.UserLogs;

namespace IxnoLia.UI.Controls.NotifyIcon
{
    /// <summary>
    /// The texts of the tray balloons, from what the agent reports.
    /// </summary>
    public static class NotifyHelper
    {
        /// <summary>
        /// How far the running transfer has come; empty when none runs.
        /// </summary>
        public static string GetProgressText()
        {
            CNSTransferStatus status = SoapAgentServiceApi.GetInstance().GetTransferStatus();
            if (status == null || status.eTransferType == SOAPLOGINTYPE.NONE)
            {
                return string.Empty;
            }
            ulong percent = status.nBytesToTransfer == 0 ? 0 : status.nBytesTransferred * 100 / status.nBytesToTransfer;
            return string.Format(IxnoLia.UI.Resources.Resources.Notify_Progress, status.nFilesTransferred, status.nFilesToTransfer, percent);
        }

        /// <summary>
        /// How the last backup (or restore) ended, as the agent logged it.
        /// </summary>
        public static string GetCompletedText(ProgressMode mode)
        {
            string eventName = mode == ProgressMode.Backup ? "Backup" : "Retrieve";
            LogEvent last = UserLogsFactory.DeserializeUserLogs(SoapAgentServiceApi.GetInstance().GetLogs() ?? "<UserLogs />")
                .LastOrDefault(logEvent => logEvent.EventName == eventName);
            return last == null ? string.Empty : last.Outcome;
        }
    }
}
