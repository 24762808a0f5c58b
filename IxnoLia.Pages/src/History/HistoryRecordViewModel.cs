/*
 * Turns a HistoryRecord into bindable text and lists for the summary screen of the last backup or
 * restore run. Assigning Record drives the whole sequence. It builds the description and either
 * the backup or the restore summary strings from keyed summary line items. It then sets IsLoaded
 * so the computed Show flags flip, and queues two thread-pool jobs that copy the record's errors
 * and files into the observable collections through the UI dispatcher. Setters also raise
 * notifications for the computed properties that read their field, so ShowBackup, ShowRestore and
 * IsPartial stay in step with the values behind them.
 */
namespace IxnoLia.Pages.History
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using UI.Controls.Explorer.ViewModel;
    using UI.Resources;
    using UI.Source;
    using UI.Source.UserLogs;
    using UI.Source.UserLogs.Adv;
    using UI.Source.Utils;

    #endregion

    /// <summary>
    /// Holds all element records for binding purposes
    /// </summary>
    public class HistoryRecordViewModel : ViewModelBase
    {
        /// <summary>
        /// Max number of backup/restore result that will be displayed on the Upload/Restore Summary window
        /// </summary>
        public const int MaxDisplayedResults = 1000;

        /// <summary>
        /// These strings are keys into Record.Summary.LineItems, and each one selects the line item
        /// whose Args fill one summary property. The first eight are read only for backup records
        /// and the last two only for restore records.
        /// </summary>
        private const string EventSummaryTotalTime = "1216499284";
        private const string EventSummaryTotalSizeOfSet = "1216499512";
        private const string EventSummaryFilesNeededBackup = "1216499252";
        private const string EventSummaryFilesBackedUp = "1216499505";
        private const string EventSummaryFilesNotBackedUp = "1216499506";
        private const string EventSummarySizeOfFilesBackedUp = "1216499254";
        private const string EventSummarySizeAfterOptimization = "1216499510";
        private const string EventSummarySizeOfDataSent = "1216499256";
        private const string EventSummaryFilesRetrievedCount = "1195514512";
        private const string EventSummarySizeOfTransmittedExpanded = "1195514514";

        /// <summary>
        /// The Show and NoErrors getters read this field. The background loaders are handed the
        /// record in their job state when the jobs are queued.
        /// </summary>
        private HistoryRecord _record;
        private bool _isLoading;
        private bool _isLoaded;
        private bool _isSummaryHidden;
        private HistoryRecordType _type;
        private string _description;
        /// <summary>
        /// Every summary string starts as Resources.NotApplicable, so a field whose line item is
        /// absent from the summary keeps showing that text.
        /// </summary>
        private string _backupSummaryOutcome = Resources.NotApplicable;
        private string _backupSummaryTotalTime = Resources.NotApplicable;
        private string _backupSummaryTotalSizeOfSet = Resources.NotApplicable;
        private string _backupSummaryFilesNeededBackup = Resources.NotApplicable;
        private string _backupSummaryFilesBackedUp = Resources.NotApplicable;
        private string _backupSummaryFilesNotBackedUp = Resources.NotApplicable;
        private string _backupSummarySizeOfFilesBackedUp = Resources.NotApplicable;
        private string _backupSummarySizeAfterOptimization = Resources.NotApplicable;
        private string _backupSummarySizeOfDataSent = Resources.NotApplicable;
        private string _restoreSummaryOutcome = Resources.NotApplicable;
        private string _restoreSummaryFileCount = Resources.NotApplicable;
        private string _restoreSummarySizeOfFiles = Resources.NotApplicable;
        /// <summary>
        /// IsPartial compares these two counts. _totalCount comes from a summary line item, and
        /// _resultCount is the number of rows the record actually holds.
        /// </summary>
        private int _totalCount;
        private int _resultCount;
        /// <summary>
        /// Each record gets new collections, and its loaders add into those, handed to them in
        /// their job state.
        /// </summary>
        private ObservableCollection<ErrorRecord> _errorData = new ObservableCollection<ErrorRecord>();
        private ObservableCollection<FileRecord> _fileData = new ObservableCollection<FileRecord>();

        #region Properties
        
        /// <summary>
        /// Gets or sets the current record
        /// </summary>
        public HistoryRecord Record
        {
            get { return _record; }
            set
            {
                _record = value;
                // Every assignment runs OnRecordChanged, including a repeat of the same reference,
                // so the full population and background load run again each time.
                OnRecordChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current record is still loading, used for binding
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; OnPropertyChanged("IsLoading"); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current record has already been completely loaded, used for binding
        /// </summary>
        public bool IsLoaded
        {
            get { return _isLoaded; }
            set
            { 
                _isLoaded = value; 
                // The getters of ShowBackup, ShowRestore, ShowErrors, ShowFiles and NoErrors all
                // read _isLoaded and have no setters, so this setter raises their notifications
                // for them.
                OnPropertyChanged("IsLoaded");
                OnPropertyChanged("ShowBackup");
                OnPropertyChanged("ShowRestore");
                OnPropertyChanged("ShowErrors");
                OnPropertyChanged("ShowFiles");
                OnPropertyChanged("NoErrors");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the summary sections is hidden/collapsed
        /// </summary>
        public bool IsSummaryHidden
        {
            get { return _isSummaryHidden; }
            set { _isSummaryHidden = value; OnPropertyChanged("IsSummaryHidden"); }
        }

        /// <summary>
        /// Gets or sets the type of history record: Backup or Restore
        /// </summary>
        public HistoryRecordType Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
                // ShowBackup and ShowRestore both compare _type, so a change of type must refresh
                // them as well.
                OnPropertyChanged("ShowBackup");
                OnPropertyChanged("ShowRestore");
            }
        }

        /// <summary>
        /// Gets a value indicating whether the backup summary should be shown.
        /// </summary>
        public bool ShowBackup
        {
            // Both conditions must hold, so neither summary section shows before OnRecordChanged
            // sets IsLoaded.
            get { return _isLoaded && _type == HistoryRecordType.Backup; }
        }

        /// <summary>
        /// Gets a value indicating whether the restore summary should be shown.
        /// </summary>
        public bool ShowRestore
        {
            get { return _isLoaded && _type == HistoryRecordType.Restore; }
        }

        /// <summary>
        /// Gets a value indicating whether the error list (including warning list) should be shown.
        /// </summary>
        public bool ShowErrors
        {
            // Warnings are stored in Record.Errors alongside errors, so a run with only warnings
            // still shows the list and makes NoErrors false.
            get { return _isLoaded && _record.Errors.Count > 0; }
        }

        /// <summary>
        /// Gets a value indicating whether there has been no backup/restore error
        /// </summary>
        public bool NoErrors
        {
            get { return _isLoaded && _record.Errors.Count == 0; }
        }

        /// <summary>
        /// Gets a value indicating whether the backup/restore file results should be shown.
        /// </summary>
        public bool ShowFiles
        {
            // Record.Files is capped by HistoryRecord, so this reflects the stored rows and not
            // the full number of files in the run.
            get { return _isLoaded && _record.Files.Count > 0; }
        }

        /// <summary>
        /// Gets the description of the current backup/restore event: "Description, Date"
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; OnPropertyChanged("Description"); }
        }

        /// <summary>
        /// Gets or sets the outcome of the backup
        /// </summary>
        public string BackupSummaryOutcome
        {
            get { return _backupSummaryOutcome; }
            set { _backupSummaryOutcome = value; OnPropertyChanged("BackupSummaryOutcome"); }
        }

        /// <summary>
        /// Gets or sets the total time taken for the backup
        /// </summary>
        public string BackupSummaryTotalTime
        {
            get { return _backupSummaryTotalTime; }
            set { _backupSummaryTotalTime = value; OnPropertyChanged("BackupSummaryTotalTime"); }
        }

        /// <summary>
        /// Gets or sets the total size of files for the backup
        /// </summary>
        public string BackupSummaryTotalSizeOfSet
        {
            get { return _backupSummaryTotalSizeOfSet; }
            set { _backupSummaryTotalSizeOfSet = value; OnPropertyChanged("BackupSummaryTotalSizeOfSet"); }
        }

        /// <summary>
        /// Gets or sets the number of changed files that needed to be backed up
        /// </summary>
        public string BackupSummaryFilesNeededBackup
        {
            get { return _backupSummaryFilesNeededBackup; }
            set { _backupSummaryFilesNeededBackup = value; OnPropertyChanged("BackupSummaryFilesNeededBackup"); }
        }

        /// <summary>
        /// Gets or sets the number of files that were successfully backed up
        /// </summary>
        public string BackupSummaryFilesBackedUp
        {
            get { return _backupSummaryFilesBackedUp; }
            set { _backupSummaryFilesBackedUp = value; OnPropertyChanged("BackupSummaryFilesBackedUp"); }
        }

        /// <summary>
        /// Gets or sets the number of files that were not backed up
        /// </summary>
        public string BackupSummaryFilesNotBackedUp
        {
            get { return _backupSummaryFilesNotBackedUp; }
            set { _backupSummaryFilesNotBackedUp = value; OnPropertyChanged("BackupSummaryFilesNotBackedUp"); }
        }

        /// <summary>
        /// Gets or sets the total size of files that were backed up
        /// </summary>
        public string BackupSummarySizeOfFilesBackedUp
        {
            get { return _backupSummarySizeOfFilesBackedUp; }
            set { _backupSummarySizeOfFilesBackedUp = value; OnPropertyChanged("BackupSummarySizeOfFilesBackedUp"); }
        }

        /// <summary>
        /// Gets or sets the total size of the files after optimization
        /// </summary>
        public string BackupSummarySizeAfterOptimization
        {
            get { return _backupSummarySizeAfterOptimization; }
            set { _backupSummarySizeAfterOptimization = value; OnPropertyChanged("BackupSummarySizeAfterOptimization"); }
        }

        /// <summary>
        /// Gets or sets the total size of all the data sent
        /// </summary>
        public string BackupSummarySizeOfDataSent
        {
            get { return _backupSummarySizeOfDataSent; }
            set { _backupSummarySizeOfDataSent = value; OnPropertyChanged("BackupSummarySizeOfDataSent"); }
        }

        /// <summary>
        /// Gets or sets the outcome of the restore
        /// </summary>
        public string RestoreSummaryOutcome
        {
            get { return _restoreSummaryOutcome; }
            set { _restoreSummaryOutcome = value; OnPropertyChanged("RestoreSummaryOutcome"); }
        }

        /// <summary>
        /// Gets or sets the number of files restored to the local computer
        /// </summary>
        public string RestoreSummaryRestoredFileCount
        {
            get { return _restoreSummaryFileCount; }
            set { _restoreSummaryFileCount = value; OnPropertyChanged("RestoreSummaryRestoredFileCount"); }
        }

        /// <summary>
        /// Gets or sets the total size of files restored and transmitted to the local computer
        /// </summary>
        public string RestoreSummarySizeOfFilesTransmitted
        {
            get { return _restoreSummarySizeOfFiles; }
            set { _restoreSummarySizeOfFiles = value; OnPropertyChanged("RestoreSummarySizeOfFilesTransmitted"); }
        }

        /// <summary>
        /// Actual total file count. If this isn't available due to the delay in complete backup/restore event tracking, 
        /// then it should be the same as ResultCount.
        /// </summary>
        public int TotalCount
        {
            get { return _totalCount; }
            set 
            { 
                // PopulateBackupSummary and PopulateRestoreSummary set this from a summary line
                // item. IsPartial depends on it, so its notification is raised too.
                _totalCount = value; 
                OnPropertyChanged("TotalCount");
                OnPropertyChanged("IsPartial");
            }
        }

        /// <summary>
        /// Result/Displayed total file count
        /// </summary>
        public int ResultCount
        {
            get { return _resultCount; }
            set 
            { 
                // OnRecordChanged sets this to the count of error, warning and file rows before
                // either summary is populated.
                _resultCount = value; 
                OnPropertyChanged("ResultCount");
                OnPropertyChanged("IsPartial");
            }
        }

        /// <summary>
        /// Gets a value indicating whether the number of result is limited (the actual result was more than MaxDisplayedResults at the time of loading the log file
        /// )
        /// </summary>
        public bool IsPartial
        {
            // Example: 1000 rows held and a TotalCount of 2500 gives true. 1000 rows with a
            // TotalCount of exactly 1000 gives false because the total must be greater, and 800
            // rows with any total gives false. HistoryRecord caps files so that errors plus files
            // stop at MaxDisplayedResults, so a row count of exactly 1000 marks a list that may
            // have been cut.
            get { return _resultCount == MaxDisplayedResults && _totalCount > MaxDisplayedResults; }
        }

        /// <summary>
        /// Gets or sets a list of errors and warnings
        /// </summary>
        public ObservableCollection<ErrorRecord> ErrorData
        {
            get { return _errorData; }
            // Replacing the collection raises ErrorData so bindings switch to the new instance.
            set { _errorData = value; OnPropertyChanged("ErrorData"); }
        }

        /// <summary>
        /// Gets or sets a list of backup/restore file results
        /// </summary>
        public ObservableCollection<FileRecord> FileData
        {
            get { return _fileData; }
            set { _fileData = value; OnPropertyChanged("FileData"); }
        }
        #endregion

        /// <summary>
        /// Called when the current element record is changed. This affects binding result.
        /// </summary>
        private void OnRecordChanged()
        {
            // With no record, only the description and loading flag are updated, and the method
            // returns before touching the summaries, counts or lists.
            if (Record == null)
            {
                Description = Resources.None;
                IsLoading = false;
                return;
            }

            // This counts the displayed rows: errors and warnings together plus the capped file
            // rows.
            this.ResultCount = _record.Errors.Count + _record.Files.Count;

            // A line item that this record lacks shows its default, not the previous record's value.
            this.TotalCount = 0;
            this.BackupSummaryTotalTime = this.BackupSummaryTotalSizeOfSet = this.BackupSummaryFilesNeededBackup = this.BackupSummaryFilesBackedUp =
                this.BackupSummaryFilesNotBackedUp = this.BackupSummarySizeOfFilesBackedUp = this.BackupSummarySizeAfterOptimization =
                this.BackupSummarySizeOfDataSent = this.RestoreSummaryRestoredFileCount = this.RestoreSummarySizeOfFilesTransmitted = Resources.NotApplicable;

            // Modes other than LastBackup and LastRestore leave Type and both outcomes as they
            // were.
            switch (Record.Mode)
            {
                case HistoryWindow.HistoryMode.LastBackup:
                    this.Type = HistoryRecordType.Backup;
                    this.PopulateBackupSummary();
                    break;
                case HistoryWindow.HistoryMode.LastRestore:
                    this.Type = HistoryRecordType.Restore;
                    this.PopulateRestoreSummary();
                    break;
            }
            // The description reads Type, so it follows the switch that sets it.
            this.PopulateDescription();

            // IsLoaded is set only after the summary strings are filled, so the sections appear
            // with their text ready. The two lists are still filling at this point and grow
            // afterwards.
            IsLoading = false;
            IsLoaded = true;

            // Dispatcher.CurrentDispatcher is captured here on the thread that assigned Record and
            // is passed as the job state, so the workers can marshal each add back to that thread.
            // The record and its new lists go with it, so a later assignment neither mixes its rows
            // into these lists nor is loaded by these jobs in place of this record.
            // The two jobs run independently, so error rows and file rows arrive interleaved.
            ErrorData = new ObservableCollection<ErrorRecord>();
            FileData = new ObservableCollection<FileRecord>();
            var job = Tuple.Create(System.Windows.Threading.Dispatcher.CurrentDispatcher, _record, ErrorData, FileData);
            System.Threading.ThreadPool.QueueUserWorkItem(this.LoadErrorsAsync, job);
            System.Threading.ThreadPool.QueueUserWorkItem(this.LoadFilesAsync, job);
        }

        #region Record Details Population
        /// <summary>
        /// Populate record description
        /// </summary>
        private void PopulateDescription()
        {
            // A null or empty description falls back to a localized template filled with the file
            // row count and the friendly end time. Otherwise the output is the record's own text,
            // a comma, and the friendly end time.
            if (string.IsNullOrEmpty(Record.Description))
            {
                this.Description = string.Format(Type == HistoryRecordType.Backup ? Resources.UploadHistory_Summary_BackupDescription : Resources.UploadHistory_Summary_RestoreDescription, Record.Files.Count, DateTimeFormatter.FormatFriendlyDateTime(Record.EndTime));
            }
            else
            {
                this.Description = string.Format("{0}, {1}", Record.Description, DateTimeFormatter.FormatFriendlyDateTime(Record.EndTime));
            }
        }

        /// <summary>
        /// Populate record details for backup summary
        /// </summary>
        private void PopulateBackupSummary()
        {
            // The outcome text is copied unchanged. Each block below uses TryGetValue, so a
            // missing key leaves that field at its default.
            this.BackupSummaryOutcome = Record.Outcome;

            SummaryLineItem item;
            if (Record.Summary.LineItems.TryGetValue(EventSummaryTotalTime, out item))
            {
                // The line item's first three Args fill the placeholders of the duration template
                // in order.
                this.BackupSummaryTotalTime = String.Format(Resources.UploadHistory_Summary_BackupDuration, item.Args[0], item.Args[1], item.Args[2]);
            }

            if (Record.Summary.LineItems.TryGetValue(EventSummaryTotalSizeOfSet, out item))
            {
                // Args[0] is used as count text, and Args[1] is parsed as a byte count before it
                // is formatted. int.Parse and long.Parse throw on text that is not numeric, and
                // such an exception leaves the Record setter.
                this.BackupSummaryTotalSizeOfSet = string.Format(Resources.UploadHistory_Summary_FileCountAndSize, item.Args[0], FileSizeFormatter.Format(long.Parse(item.Args[1])));
            }

            if (Record.Summary.LineItems.TryGetValue(EventSummaryFilesNeededBackup, out item))
            {
                // The count of files that needed backing up becomes TotalCount, which is what
                // IsPartial measures the displayed rows against.
                this.TotalCount = int.Parse(item.Args[0]);
                this.BackupSummaryFilesNeededBackup = String.Format(Resources.UploadHistory_Summary_FilesChangedCount, item.Args[0]);
            }

            if (Record.Summary.LineItems.TryGetValue(EventSummaryFilesBackedUp, out item))
            {
                this.BackupSummaryFilesBackedUp = String.Format(Resources.UploadHistory_Summary_FileCount, item.Args[0]);
            }

            if (Record.Summary.LineItems.TryGetValue(EventSummaryFilesNotBackedUp, out item))
            {
                this.BackupSummaryFilesNotBackedUp = String.Format(Resources.UploadHistory_Summary_FileCount, item.Args[0]);
            }

            if (Record.Summary.LineItems.TryGetValue(EventSummarySizeOfFilesBackedUp, out item))
            {
                // Args[0] is parsed as a byte count and shown through FileSizeFormatter with no
                // further template.
                this.BackupSummarySizeOfFilesBackedUp = FileSizeFormatter.Format(long.Parse(item.Args[0]));
            }

            if (Record.Summary.LineItems.TryGetValue(EventSummarySizeAfterOptimization, out item))
            {
                this.BackupSummarySizeAfterOptimization = FileSizeFormatter.Format(long.Parse(item.Args[0]));
            }

            if (Record.Summary.LineItems.TryGetValue(EventSummarySizeOfDataSent, out item))
            {
                // The formatted byte count is wrapped in the SizeAfterCompression template.
                this.BackupSummarySizeOfDataSent = String.Format(Resources.UploadHistory_Summary_SizeAfterCompression, FileSizeFormatter.Format(long.Parse(item.Args[0])));
            }
        }

        /// <summary>
        /// Populate record details for restore summary
        /// </summary>
        private void PopulateRestoreSummary()
        {
            this.RestoreSummaryOutcome = Record.Outcome;

            SummaryLineItem item;
            if (Record.Summary.LineItems.TryGetValue(EventSummaryFilesRetrievedCount, out item))
            {
                // For restores, the second argument becomes TotalCount, and both arguments fill
                // the restored-file-count template.
                this.TotalCount = int.Parse(item.Args[1]);
                this.RestoreSummaryRestoredFileCount = String.Format(Resources.UploadHistory_Summary_RestoredFileCount, item.Args[0], item.Args[1]);
            }

            if (Record.Summary.LineItems.TryGetValue(EventSummarySizeOfTransmittedExpanded, out item))
            {
                // Both Args are parsed as byte counts and formatted separately before they fill
                // the two placeholders.
                this.RestoreSummarySizeOfFilesTransmitted = string.Format(Resources.UploadHistory_Summary_SizeOfFilesTransmitted, FileSizeFormatter.Format(long.Parse(item.Args[0])), FileSizeFormatter.Format(long.Parse(item.Args[1])));
            }
        }
        #endregion

        #region Async Data Loading
        /// <summary>
        /// Called when another thread is loading the errors asynchronously. Creates error record and add new records to the record bindable list. The dispatcher is used to
        /// create record in the bindable thread, and to add record to the thread owned by the caller.
        /// </summary>
        /// <param name="obj"></param>
        private void LoadErrorsAsync(object obj)
        {
            // The state is the dispatcher, record and lists passed by OnRecordChanged. Any other
            // state ends the job without loading anything.
            var job = obj as Tuple<Dispatcher, HistoryRecord, ObservableCollection<ErrorRecord>, ObservableCollection<FileRecord>>;
            if(job == null)
            {
                return;
            }

            LoadListAsync(job.Item1, job.Item2.Errors, job.Item3);
        }

        /// <summary>
        /// Called when another thread is loading the backup/restore file result asynchronously. Creates file record and add new records to the record bindable list. The 
        /// dispatcher is used to create record in the bindable thread, and to add record to the thread owned by the caller.
        /// </summary>
        /// <param name="obj"></param>
        private void LoadFilesAsync(object obj)
        {
            var job = obj as Tuple<Dispatcher, HistoryRecord, ObservableCollection<ErrorRecord>, ObservableCollection<FileRecord>>;
            if(job == null)
            {
                return;
            }

            LoadListAsync(job.Item1, job.Item2.Files, job.Item4);
        }

        /// <summary>
        /// Load, in a loop, all the backup/restore result record into a bindable list.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dispatcher"></param>
        /// <param name="source"></param>
        /// <param name="target"></param>
        private static void LoadListAsync<T>(Dispatcher dispatcher, IList<T> source, ICollection<T> target)
        {
            // current counts the items already handed to the UI thread. It is read and advanced
            // only on this worker thread.
            int current = 0;

            // The first 20 items are added back to back so the list shows content at once. The
            // rest follow in batches of 5, with a 100 ms pause before each batch. Example: 47
            // items give 20 immediately and then six pauses adding 5, 5, 5, 5, 5 and 2, about 600
            // ms in all.
            for (int i = 0; i < 20; i++)
            {
                // source.Count is checked before every add, so an empty source returns at once and
                // a short source stops early.
                if (current == source.Count)
                {
                    return;
                }
                // idx is this pass's own copy of the index, so the delegate adds the item this
                // pass chose.
                int idx = current;
                // Invoke is synchronous, so the worker waits until the UI thread has added each
                // item. The bound collection is therefore changed only on the dispatcher's thread.
                dispatcher.Invoke(new Action(() =>
                                                 {
                                                     target.Add(source[idx]);
                                                 }));
                ++current;
            }

            while (current < source.Count)
            {
                // The pause lets the UI thread render and handle input between batches.
                Thread.Sleep(100);

                for (int i = 0; i < 5; i++)
                {
                    if (current == source.Count)
                    {
                        return;
                    }
                    int idx = current;
                    dispatcher.Invoke(new Action(() =>
                                                     {
                                                         target.Add(source[idx]);
                                                     }));
                    ++current;
                }
            }
        }
        #endregion

        /// <summary>
        /// A enumeration of the types of history record
        /// </summary>
        public enum HistoryRecordType 
        { 
            /// <summary>
            /// Indicates that this record is a backup record
            /// </summary>
            Backup, 
            
            /// <summary>
            /// Indicates that this record is a restore record
            /// </summary>
            Restore
        }
    }
}
