using System;

namespace IxnoLia.UI.Source.UserLogs
{
    /// <summary>
    /// One entry of the agent's event log (a backup, a retrieve...).
    /// </summary>
    public class LogEvent
    {
        /// <summary>
        /// The picture that shows an outcome.
        /// </summary>
        public enum OutcomeImageType
        {
            Pass,
            Fail,
            Warning
        }

        /// <summary>The event's number in the agent's log, as text.</summary>
        public string TrueName { get; set; }

        /// <summary>The kind of event: "Backup", "Retrieve"...</summary>
        public string EventName { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        /// <summary>The outcome as the user reads it.</summary>
        public string Outcome { get; set; }

        public OutcomeImageType ImageType { get; set; }
    }
}
