/*
 * Builds a read-only snapshot of one backup or restore run from a log event and its details, for
 * HistoryRecordViewModel to display. Error and warning tags become ErrorRecord rows in one list,
 * and file details become FileRecord rows, with dates and sizes formatted into text once at
 * construction. File rows are capped so that errors plus files stop at
 * HistoryRecordViewModel.MaxDisplayedResults.
 */
namespace IxnoLia.Pages.History
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UI.Source;
    using UI.Source.UserLogs;
    using UI.Source.UserLogs.Adv;
    using UI.Source.Utils;

    #endregion

    /// <summary>
    /// Represents a history record in the Upload/Restore history
    /// </summary>
    public class HistoryRecord
    {
        /// <summary>
        /// Gets the mode of the current record: backup/restore
        /// </summary>
        public HistoryWindow.HistoryMode Mode { get; private set; }

        /// <summary>
        /// Gets the description of the backup/restore
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the outcome of the operation (success/fail)
        /// </summary>
        public string Outcome { get; private set; }

        /// <summary>
        /// Gets the start time of the operation
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Gets the end time of the operation
        /// </summary>
        public DateTime EndTime { get; private set; }

        /// <summary>
        /// Gets summary information of the operation
        /// </summary>
        public LogEventSummaryTag Summary { get; private set; }

        /// <summary>
        /// Gets a list of errors and warnings
        /// </summary>
        public List<ErrorRecord> Errors { get; private set; }

        /// <summary>
        /// Gets a list of files processed and affected in the operation
        /// </summary>
        public List<FileRecord> Files { get; private set; }

        /// <summary>
        /// Creates an instance of the history record.
        /// </summary>
        /// <param name="mode">The history mode - backup/restore</param>
        /// <param name="backupEvent">Basic backup event</param>
        /// <param name="details">Details of the backup event</param>
        public HistoryRecord(HistoryWindow.HistoryMode mode, LogEvent backupEvent, LogEventDetails details)
        {
            Mode = mode;
            // A null description becomes an empty string and any other is trimmed. The view model
            // treats an empty result as a cue to build its own description.
            Description = details.Description == null ? "" : details.Description.Trim();
            Outcome = backupEvent.Outcome;
            StartTime = backupEvent.StartTime;
            EndTime = backupEvent.EndTime;

            // The summary object is stored as given, and its line items are what the view model
            // reads its summary values from.
            Summary = details.Summary;

            // Errors are added first and warnings are appended after them in the same list. A
            // missing container or a missing inner list adds no rows.
            Errors = new List<ErrorRecord>();
            if (details.Errors != null && details.Errors.Errors != null)
            {
                foreach (LogEventErrorTag errorTag in details.Errors.Errors)
                {
                    Errors.Add(new ErrorRecord(errorTag));
                }
            }
            if (details.Warnings != null && details.Warnings.Warnings != null)
            {
                foreach (LogEventWarningTag warningTag in details.Warnings.Warnings)
                {
                    Errors.Add(new ErrorRecord(warningTag));
                }
            }

            Files = new List<FileRecord>();
            if (details.AdditionalDetails != null && details.AdditionalDetails.Files != null)
            {
                // Files fill whatever room the error rows leave. Example: 30 error rows and 5000
                // files give Min(5000, 970) = 970 files, for 1000 rows in all. With 1200 error
                // rows the limit is negative, the loop never runs, and every error row is still
                // kept.
                int count = Math.Min(details.AdditionalDetails.Files.Count, HistoryRecordViewModel.MaxDisplayedResults - Errors.Count);
                for (int i = 0; i < count; i++)
                {
                    // The first count entries are taken in their source order.
                    FileDetails fileDetails = details.AdditionalDetails.Files[i];
                    Files.Add(new FileRecord(fileDetails));
                }
            }
        }
    }

    /// <summary>
    /// Represents a record related to errors/warnings in the backup/restore results
    /// </summary>
    public class ErrorRecord
    {
        /// <summary>
        /// Gets a value indicating whether this is a warning
        /// </summary>
        public bool IsWarning { get; private set; }

        /// <summary>
        /// Gets the formatted time of the record
        /// </summary>
        public string Time { get; private set; }

        /// <summary>
        /// Gets the description
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Creates an error record
        /// </summary>
        /// <param name="errorTag"></param>
        public ErrorRecord(LogEventErrorTag errorTag)
        {
            IsWarning = false;
            // The time is formatted into friendly text here, so the row keeps no raw date.
            Time = DateTimeFormatter.FormatFriendlyDateTime(errorTag.ErrorDate);
            Description = errorTag.Description;
        }

        /// <summary>
        /// Creates a warning record
        /// </summary>
        /// <param name="warningTag"></param>
        public ErrorRecord(LogEventWarningTag warningTag)
        {
            // Warnings share this type and differ only by this flag and by which date field the
            // time is taken from.
            IsWarning = true;
            Time = DateTimeFormatter.FormatFriendlyDateTime(warningTag.WarningDate);
            Description = warningTag.Description;
        }
    }

    /// <summary>
    /// Represents a data record for a file being affected (backup/restore) in the results
    /// </summary>
    public class FileRecord
    {
        /// <summary>
        /// Gets a value indicating whether the operation was successful
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Gets the path of the file
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Gets the name of the file
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets a formatted file size
        /// </summary>
        public string Size { get; private set; }

        /// <summary>
        /// Gets a formatted operation date
        /// </summary>
        public string Time { get; private set; }

        /// <summary>
        /// Creates a file record.
        /// </summary>
        /// <param name="details"></param>
        public FileRecord(FileDetails details)
        {
            // Every file row is marked successful, and nothing in the details changes that.
            Success = true;
            Path = details.Path;
            Name = details.Name;
            // Size and time are stored as display text, so later code cannot sort or compute on
            // raw values.
            Size = FileSizeFormatter.Format(details.Size);
            Time = DateTimeFormatter.FormatFriendlyDateTime(details.Time);
        }
    }
}
