using IxnoLia.UI.Source.UserLogs.Adv;

namespace IxnoLia.UI.Source.UserLogs
{
    /// <summary>
    /// The details the agent keeps for one event of its log (GetLogEventDetails): a description,
    /// the summary line items, the errors and warnings, and the files it handled.
    /// </summary>
    public class LogEventDetails
    {
        public string Description { get; set; }

        public LogEventSummaryTag Summary { get; set; } = new LogEventSummaryTag();

        public LogEventErrorsTag Errors { get; set; }

        public LogEventWarningsTag Warnings { get; set; }

        public LogEventAdditionalDetailsTag AdditionalDetails { get; set; }
    }
}
