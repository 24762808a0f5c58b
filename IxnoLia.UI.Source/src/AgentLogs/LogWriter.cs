/*
 * Turns the agent's event log into plain text, with timestamps in the invariant culture. Both
 * public methods fetch the log from IAgentServiceApi and parse it with UserLogsFactory, then use
 * WriteEntry to write each entry's one-line form. WriteLastLogEntry goes on to ask the service for
 * that entry's details by its ID and writes them below the entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxnoLia.UI.Source.UserLogs;
using IxnoLia.UI.Source.UserLogs.Adv;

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
                // All has no event name, so it gets no section: only Backup and RestoreConf are
                // written.
                if (eventName == null)
                {
                    continue;
                }
                List<LogEvent> ofType = events.Where(e => e.EventName == eventName).ToList();
                writer.WriteLine();
                // The heading shows the enum name, for example "=== RestoreConf log: last 5 of 12
                // ===", even though the entries it lists are named Retrieve.
                writer.WriteLine("=== " + type + " log: last " + numberOfEvents + " of " + ofType.Count + " ===");
                // Writes the last numberOfEvents entries in the order the log lists them. With 12
                // entries and 5 asked for, it skips 7 and writes 8 to 12. With 3 entries, Max(0,
                // -2) is 0, so all 3 are written.
                foreach (LogEvent logEvent in ofType.Skip(Math.Max(0, ofType.Count - numberOfEvents)))
                {
                    WriteEntry(writer, logEvent);
                }
            }
        }

        /// <summary>
        /// Writes the last entry of a log type (of any type for All) with its details: description,
        /// summary lines, errors, warnings and files.
        /// </summary>
        public static void WriteLastLogEntry(IAgentServiceApi api, TextWriter writer, LogUtil.LogTypes type)
        {
            string eventName = LogUtil.EventName(type);
            // For All the event name is null, so any entry matches and the last one in the list is
            // taken.
            LogEvent last = UserLogsFactory.DeserializeUserLogs(api.GetLogs()).LastOrDefault(e => eventName == null || e.EventName == eventName);
            if (last == null)
            {
                writer.WriteLine("No " + type + " log entry.");
                return;
            }
            WriteEntry(writer, last);
            // The entry's TrueName is its numeric event ID; ulong.Parse throws FormatException if
            // it is not a number.
            LogEventDetails details = UserLogsFactory.DeserializeAdvLogs(api.GetLogEventDetails(ulong.Parse(last.TrueName)));
            if (!string.IsNullOrEmpty(details.Description))
            {
                writer.WriteLine(details.Description);
            }
            foreach (SummaryLineItem item in details.Summary.Items)
            {
                writer.WriteLine("  " + item.Text);
            }
            // When the details have no errors, warnings or files section, an empty list is used,
            // so that part writes nothing.
            foreach (LogEventErrorTag error in details.Errors?.Errors ?? new List<LogEventErrorTag>())
            {
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "Error    {0:yyyy-MM-dd HH:mm:ss}  {1}", error.ErrorDate, error.Description));
            }
            foreach (LogEventWarningTag warning in details.Warnings?.Warnings ?? new List<LogEventWarningTag>())
            {
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "Warning  {0:yyyy-MM-dd HH:mm:ss}  {1}", warning.WarningDate, warning.Description));
            }
            foreach (FileDetails file in details.AdditionalDetails?.Files ?? new List<FileDetails>())
            {
                // A null path or name counts as empty, so Path.Combine still builds the file's
                // full name.
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "File     {0:yyyy-MM-dd HH:mm:ss}  {1}  {2} bytes",
                    file.Time, Path.Combine(file.Path ?? "", file.Name ?? ""), file.Size));
            }
        }

        private static void WriteEntry(TextWriter writer, LogEvent logEvent)
        {
            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}  {1:yyyy-MM-dd HH:mm:ss} - {2:yyyy-MM-dd HH:mm:ss}  {3}  {4}",
                logEvent.TrueName, logEvent.StartTime, logEvent.EndTime, logEvent.EventName, logEvent.Outcome));
        }
    }
}
