using System;
using System.IO;
using System.Linq;
using IxnoLia.UI.Source.AgentLogs;
using IxnoLia.UI.Source.UserLogs;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>A6: the last backup's report as HistoryWindow loads it, and its export.</summary>
    public class AgentHistoryTests : IDisposable
    {
        private readonly AgentStandIn _agent = new AgentStandIn();

        public void Dispose() => _agent.Dispose();

        [Fact]
        public void TheLastBackupsReportHoldsItsSummaryWarningsAndFilesAndIsExportedAsText()
        {
            string folder = Repo.TempFolder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "bcdef");
            string gone = Path.Combine(folder, "gone.txt");
            var api = _agent.Api;
            api.IncludeBackupFolder(folder);
            api.IncludeBackupFile(gone);
            Assert.True(api.StartBackup());
            _agent.WaitForTransfer();

            LogEvent last = _agent.LastEvent("Backup");
            LogEventDetails details = UserLogsFactory.DeserializeAdvLogs(api.GetLogEventDetails(UInt64.Parse(last.TrueName)));
            var export = new StringWriter();
            LogWriter.WriteLastLogEntry(api, export, LogUtil.LogTypes.Backup);
            var none = new StringWriter();
            LogWriter.WriteLastLogEntry(api, none, LogUtil.LogTypes.RestoreConf);

            Assert.Equal(LogEvent.OutcomeImageType.Pass, last.ImageType);
            Assert.Equal(new[] { "2", "8" }, details.Summary.LineItems["1216499512"].Args);
            Assert.Equal("2", details.Summary.LineItems["1216499252"].Args[0]);
            Assert.Equal("2", details.Summary.LineItems["1216499505"].Args[0]);
            Assert.Equal("0", details.Summary.LineItems["1216499506"].Args[0]);
            Assert.Equal("8", details.Summary.LineItems["1216499254"].Args[0]);
            Assert.Equal(3, details.Summary.LineItems["1216499284"].Args.Count);
            Assert.Empty(details.Errors.Errors);
            Assert.Contains(gone, Assert.Single(details.Warnings.Warnings).Description);
            Assert.Equal(new[] { ("a.txt", 3L), ("b.txt", 5L) }, details.AdditionalDetails.Files.Select(file => (file.Name, file.Size)).OrderBy(file => file.Name));
            Assert.All(details.AdditionalDetails.Files, file => Assert.Equal(folder, file.Path));
            string text = export.ToString();
            Assert.Contains("Backup completed successfully.", text);
            Assert.Contains("Files in the backup set: 2 (8 bytes)", text);
            Assert.Contains("Warning", text);
            Assert.Contains(Path.Combine(folder, "b.txt") + "  5 bytes", text);
            Assert.Equal("No RestoreConf log entry.", none.ToString().Trim());
        }

        [Fact]
        public void AnEventWithoutDetailsReadsAsAnEmptyReport()
        {
            _agent.WriteFile("UserLogs.xml", "<UserLogs><LogEvent><TrueName>1</TrueName><EventName>Retrieve</EventName>"
                + "<StartTime>2026-12-02T10:00:00</StartTime><EndTime>2026-12-02T10:01:00</EndTime><Outcome>done</Outcome><ImageType>Pass</ImageType></LogEvent></UserLogs>");

            LogEventDetails details = UserLogsFactory.DeserializeAdvLogs(_agent.Api.GetLogEventDetails(1));
            var export = new StringWriter();
            LogWriter.WriteLastLogEntry(_agent.Api, export, LogUtil.LogTypes.All);

            Assert.Empty(details.Summary.LineItems);
            Assert.Null(details.AdditionalDetails);
            Assert.Contains("Retrieve  done", export.ToString());
        }
    }
}
