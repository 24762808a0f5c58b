/*
 * Builds the history record of the last backup the way HistoryWindow does: from the agent's last
 * backup log event and that event's detailed log, deserialized on the client. It also checks the
 * text LogWriter exports for the same entry. A second test builds HistoryRecord from hand-made
 * details to show how it caps the rows it keeps.
 */
using System;
using System.IO;
using System.Linq;
using IxnoLia.Pages.History;
using IxnoLia.UI.Source.AgentLogs;
using IxnoLia.UI.Source.UserLogs;
using IxnoLia.UI.Source.UserLogs.Adv;
using IxnoLia.UI.Source.Utils;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>A6: the history record of the last backup as HistoryWindow builds it, and its export.</summary>
    public class ClientHistoryTests : IDisposable
    {
        private readonly AgentStandIn _agent = new AgentStandIn();

        public void Dispose() => _agent.Dispose();

        [Fact]
        public void TheLastBackupsRecordHoldsItsOutcomeSummaryWarningAndFilesAndIsExported()
        {
            string folder = Repo.TempFolder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "bcdef");
            // gone.txt is included as a backup file but never created, which gives the single
            // warning checked below.
            string gone = Path.Combine(folder, "gone.txt");
            var api = _agent.Api;
            api.IncludeBackupFolder(folder);
            api.IncludeBackupFile(gone);
            Assert.True(api.StartBackup());
            // This waits on the agent's transfer directly rather than on the progress controller.
            _agent.WaitForTransfer();

            LogEvent last = _agent.LastEvent("Backup");
            // TrueName holds the event's number, which keys its detailed log on the agent.
            LogEventDetails details = UserLogsFactory.DeserializeAdvLogs(api.GetLogEventDetails(UInt64.Parse(last.TrueName)));
            var record = new HistoryRecord(HistoryWindow.HistoryMode.LastBackup, last, details);
            var export = new StringWriter();
            LogWriter.WriteLastLogEntry(api, export, LogUtil.LogTypes.Backup);

            Assert.Equal("Backup completed successfully.", record.Outcome);
            // The args are the file count and the byte total: a.txt (3) plus b.txt (5) gives 2 and
            // 8.
            Assert.Equal(new[] { "2", "8" }, record.Summary.LineItems["1216499512"].Args);
            ErrorRecord warning = Assert.Single(record.Errors);
            Assert.True(warning.IsWarning);
            Assert.Contains(gone, warning.Description);
            Assert.Equal(new[] { ("a.txt", FileSizeFormatter.Format(3)), ("b.txt", FileSizeFormatter.Format(5)) },
                record.Files.Select(file => (file.Name, file.Size)).OrderBy(file => file.Name));
            // Each file's Path is the folder that holds it, not the file's full path.
            Assert.All(record.Files, file => Assert.Equal(folder, file.Path));
            Assert.Contains("Backup completed successfully.", export.ToString());
            Assert.Contains(Path.Combine(folder, "b.txt"), export.ToString());
        }

        [Theory]
        [InlineData(30, 5000, 970)]
        [InlineData(0, 20, 20)]
        [InlineData(1200, 10, 0)]
        public void ErrorsAreAllKeptAndFilesFillTheRestOfAThousandRows(int errors, int files, int filesKept)
        {
            // All errors are kept and files take the rows left under 1000, never fewer than zero.
            // For example, 30 errors leave 970 of 5000 files, 0 errors keep all 20, and 1200
            // errors keep no files.
            var details = new LogEventDetails
            {
                Errors = new LogEventErrorsTag(),
                AdditionalDetails = new LogEventAdditionalDetailsTag()
            };
            details.Errors.Errors.AddRange(Enumerable.Range(0, errors).Select(i => new LogEventErrorTag { Description = "error " + i }));
            details.AdditionalDetails.Files.AddRange(Enumerable.Range(0, files).Select(i => new FileDetails { Name = "f" + i, Path = "p", Size = i }));

            var record = new HistoryRecord(HistoryWindow.HistoryMode.LastRestore, new LogEvent { Outcome = "done" }, details);

            Assert.Equal(errors, record.Errors.Count);
            // The files kept are the first ones, in their original order.
            Assert.Equal(Enumerable.Range(0, filesKept).Select(i => "f" + i), record.Files.Select(file => file.Name));
        }
    }
}
