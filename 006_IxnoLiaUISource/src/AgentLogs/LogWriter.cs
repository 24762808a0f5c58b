using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxnoLia.UI.Source.UserLogs;

namespace IxnoLia.UI.Source.AgentLogs
{
    /// <summary>
    /// Writes entries of the agent service's event log as text.
    /// </summary>
    public static class LogWriter
    {
        /// <summary>
        /// Writes the last entries of each log type, oldest first, under a heading for each type.
        /// </summary>
        public static void WriteLogEntries(IAgentServiceApi api, TextWriter writer, int numberOfEvents)
        {
            List<LogEvent> events = UserLogsFactory.DeserializeUserLogs(api.GetLogs());
            foreach (LogUtil.LogTypes type in Enum.GetValues(typeof(LogUtil.LogTypes)))
            {
                string eventName = LogUtil.EventName(type);
                if (eventName == null)
                {
                    continue;
                }
                List<LogEvent> ofType = events.Where(e => e.EventName == eventName).ToList();
                writer.WriteLine();
                writer.WriteLine("=== " + type + " log: last " + numberOfEvents + " of " + ofType.Count + " ===");
                foreach (LogEvent logEvent in ofType.Skip(Math.Max(0, ofType.Count - numberOfEvents)))
                {
                    WriteEntry(writer, logEvent);
                }
            }
        }

        private static void WriteEntry(TextWriter writer, LogEvent logEvent)
        {
            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}  {1:yyyy-MM-dd HH:mm:ss} - {2:yyyy-MM-dd HH:mm:ss}  {3}  {4}",
                logEvent.TrueName, logEvent.StartTime, logEvent.EndTime, logEvent.EventName, logEvent.Outcome));
        }
    }
}
