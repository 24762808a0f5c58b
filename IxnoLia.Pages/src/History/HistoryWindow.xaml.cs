/*
 * Shows the latest backup or restore record from the agent service's user logs. The constructor
 * starts the load through a delegate on a thread-pool thread. LoadLastRecordAsync waits until the
 * agent is idle, fetches and parses the logs, picks the last event for the mode and fetches its
 * details. It then passes the result through the window's dispatcher to a handler that stores it
 * in the view model. Export writes the last log entry of the matching type to a text file the user
 * picks. Double-clicking an error row opens a details window owned by this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Source.UserLogs;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.AsyncHelpers;
using log4net;
using Microsoft.Win32;
using IxnoLia.UI.Source.AgentLogs;

namespace IxnoLia.Pages.History
{
    /// <summary>
    /// Defines the '<see cref="HistoryWindow"/>' class
    /// </summary>
    public partial class HistoryWindow : AutonomyWindow
    {
        /// <summary>
        /// Picks both the event name searched for in the logs and the log type used by the export.
        /// </summary>
        public enum HistoryMode
        {
            LastBackup = 0,
            LastRestore
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(HistoryWindow));

        /// <summary>
        /// Indexing with a mode that has no entry here would throw KeyNotFoundException inside the
        /// worker.
        /// </summary>
        private static readonly Dictionary<HistoryMode, string> EventNameMap = new Dictionary<HistoryMode, string>()
        {
            { HistoryMode.LastBackup, "Backup" },
            { HistoryMode.LastRestore, "Retrieve" }
        };

        private readonly HistoryMode _mode;
        private readonly HistoryRecordViewModel _vm;

        /// <summary>Initialize the history window.</summary>
        public HistoryWindow(HistoryMode mode)
        {
            this.InitializeComponent();

            _mode = mode;
            _vm = new HistoryRecordViewModel();
            // The summary starts hidden and is toggled only by the two link handlers below.
            _vm.IsSummaryHidden = true;
            this.DataContext = _vm;

            this.DataSpinner.StartAnimation();
            _vm.IsLoading = true;
            LoadLastRecordAsyncDelegate loader = LoadLastRecordAsync;
            // BeginInvoke runs LoadLastRecordAsync on a thread-pool thread; the lambda is the
            // completion callback, and EndInvoke rethrows any exception the loader raised.
            loader.BeginInvoke(mode, this.Dispatcher, LoadLastRecordAsyncCompletedHandler, result =>
            {
                try
                {
                    loader.EndInvoke(result);
                }
                catch (Exception)
                {
                    // The agent service call or the event id failed: the window stops loading and says so.
                    this.Dispatcher.Invoke(new Action(() => _vm.Record = null));
                    MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_Unhandled_Error);
                }
            }, null);
        }

        /// <summary>
        /// Every normal outcome reaches the handler through the dispatcher; when no logs or no
        /// matching event are found, ResultData is null and Error is set. Exceptions from the
        /// service or parsing escape instead and reach EndInvoke.
        /// </summary>
        private static void LoadLastRecordAsync(HistoryMode mode, Dispatcher eventDispatcher, EventHandler<AsyncEventArgsGeneric<HistoryRecord>> lastRecordHandler)
        {
            AsyncEventArgsGeneric<HistoryRecord> historyRecord = new AsyncEventArgsGeneric<HistoryRecord>();

            IAgentServiceApi agentProxy = SoapAgentServiceApi.GetInstance();

            // Polls every 200 ms with no timeout, so the load waits for as long as protocol
            // activity continues.
            while (agentProxy.isAnyProtocolActivityInProgress())
                System.Threading.Thread.Sleep(200);

            String logText = agentProxy.GetLogs();

            if (logText == null)
            {
                historyRecord.ResultData = null;
                historyRecord.Error = new EventLogNotFoundException();
            }
            else
            {
                List<LogEvent> logEvents = UserLogsFactory.DeserializeUserLogs(logText);
                string eventName = EventNameMap[mode];
                // FindLast picks by list position: with Backup events at positions 2 and 7, the
                // one at 7 is used.
                LogEvent last = logEvents.FindLast(le => le.EventName == eventName);
                if (last == null)
                {
                    historyRecord.ResultData = null;
                    historyRecord.Error = new EventLogNotFoundException();
                }
                else
                {
                    // TrueName must parse as an unsigned 64-bit number; otherwise UInt64.Parse
                    // throws and the error surfaces at EndInvoke.
                    string detailsText = agentProxy.GetLogEventDetails(UInt64.Parse(last.TrueName));
                    LogEventDetails details = UserLogsFactory.DeserializeAdvLogs(detailsText);
                    HistoryRecord record = new HistoryRecord(mode, last, details);
                    historyRecord.ResultData = record;
                }
            }

            // Invoke blocks this worker thread until the handler has run on the window's thread.
            eventDispatcher.Invoke(lastRecordHandler, DispatcherPriority.Normal, null, historyRecord);
        }
        private void LoadLastRecordAsyncCompletedHandler(object sender, AsyncEventArgsGeneric<HistoryRecord> e)
        {
            // A null ResultData clears the record, which covers both not-found cases.
            _vm.Record = e.ResultData;
        }

        private void HideSummaryLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _vm.IsSummaryHidden = true;
        }

        private void ShowSummaryLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _vm.IsSummaryHidden = false;
        }

        private void ButtonExport_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = "ConnectedLog"; // Default file name
            dlg.DefaultExt = ".txt"; // Default file extension
            dlg.Filter = "Text Document|*.txt"; // Filter files by extension

            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                LogUtil.LogTypes type;
                // The default branch is reached only for integer values cast to HistoryMode that
                // are not defined.
                switch (_mode)
                {
                    case HistoryMode.LastBackup: type = LogUtil.LogTypes.Backup; break;
                    case HistoryMode.LastRestore: type = LogUtil.LogTypes.RestoreConf; break;
                    default: type = LogUtil.LogTypes.All; break;
                }

                try
                {
                    // The using block closes the file even when fetching or writing fails, before
                    // the error dialog opens; a partly written file can remain.
                    using (StreamWriter writer = new StreamWriter(dlg.FileName))
                    {
                        IAgentServiceApi agentProxy = SoapAgentServiceApi.GetInstance();
                        LogWriter.WriteLastLogEntry(agentProxy, writer, type);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Caught error while exporting user logs", ex);
                    MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, string.Format(IxnoLia.UI.Resources.Resources.UploadHistory_Export_Failed, dlg.FileName));
                }
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ErrorsDataGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            ErrorRecord selectedError = ErrorsDataGrid.SelectedItem as ErrorRecord;
            // If the selected item is not an ErrorRecord, or nothing is selected, the double-click
            // does nothing.
            if (selectedError == null) return;
            HistoryDetailsWindow histDetailsWindow = new HistoryDetailsWindow(selectedError);
            histDetailsWindow.Owner = this;
            histDetailsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            histDetailsWindow.ShowInTaskbar = false;
            // Show is modeless, so several details windows can be open at once; each is owned by
            // this window and centred on it.
            histDetailsWindow.Show();
        }


        /// <summary>
        /// The signature matches LoadLastRecordAsync, which lets the constructor call it through
        /// BeginInvoke and EndInvoke.
        /// </summary>
        private delegate void LoadLastRecordAsyncDelegate(HistoryMode mode, Dispatcher eventDispatcher, EventHandler<AsyncEventArgsGeneric<HistoryRecord>> lastRecordHandler);
    }
}
