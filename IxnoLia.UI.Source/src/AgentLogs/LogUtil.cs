using System;
using System.Globalization;

namespace IxnoLia.UI.Source.AgentLogs
{
    /// <summary>
    /// The kinds of log the agent keeps, and the formats its log files use.
    /// </summary>
    public static class LogUtil
    {
        public enum LogTypes
        {
            All,
            Backup,
            RestoreConf
        }

        /// <summary>
        /// The event name that the agent logs for a log type; null for All.
        /// </summary>
        public static string EventName(LogTypes type)
        {
            switch (type)
            {
                case LogTypes.Backup: return "Backup";
                case LogTypes.RestoreConf: return "Retrieve";
                default: return null;
            }
        }

        /// <summary>
        /// A date as it stands in a log file's name: MM-DD-YYYY_HH-MM.
        /// </summary>
        public static string FormatDateForFileName(DateTime date)
        {
            return date.ToString("MM-dd-yyyy_HH-mm", CultureInfo.InvariantCulture);
        }
    }
}
