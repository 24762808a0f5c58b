using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxnoLia.UI;
using IxnoLia.UI.Controls.HeaderBar;
using IxnoLia.UI.Controls.Progress.ViewModel;
using IxnoLia.UI.Controls.Setting.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.SOAP.Protocol;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>
    /// A3, A7, A8: the agent client's settings tabs, upload header and migration progress, through
    /// their view models against the agent stand-in.
    /// </summary>
    public class AgentClientTests : IDisposable
    {
        private readonly AgentStandIn _agent = new AgentStandIn();

        public void Dispose() => _agent.Dispose();

        [Fact]
        public void TheScheduleTabSavesTheCheckedDaysAndTimeAndReadsThemBack()
        {
            var tab = new BackupScheduleViewModel();
            tab.Initialize();
            Assert.False(tab.Enabled);
            Assert.Equal("not scheduled", new HistoryViewModel().NextBackup);

            tab.Enabled = true;
            // Days is indexed by DayOfWeek's number, with Sunday as 0, so these are entries 2 and
            // 6.
            tab.Days[(int)DayOfWeek.Tuesday].IsSelected = true;
            tab.Days[(int)DayOfWeek.Saturday].IsSelected = true;
            tab.Hour = 6;
            tab.Minute = 45;
            Assert.True(tab.Save());

            var reopened = new BackupScheduleViewModel();
            reopened.Initialize();
            // The U suffixes give the expected tuple the same uint element types as Hour and
            // Minute, which the tuple comparison needs.
            Assert.Equal((true, 6U, 45U), (reopened.Enabled, reopened.Hour, reopened.Minute));
            Assert.Equal(new[] { DayOfWeek.Tuesday, DayOfWeek.Saturday },
                Enumerable.Range(0, 7).Where(day => reopened.Days[day].IsSelected).Select(day => (DayOfWeek)day));
            // The agent keeps the days as bits in the same numbering: Tuesday 1<<2 = 0x04 plus
            // Saturday 1<<6 = 0x40 gives 0x44.
            Assert.Equal(0x44U, _agent.Api.GetBackupSchedule().daysOfWeek);
            // The agent's next backup time is a tdate, and converted to local time it must appear
            // in the header's text as a short date and time.
            DateTime next = TdateConverter.FromTdate(_agent.Api.GetNextBackupTime()).ToLocalTime();
            Assert.Contains(next.ToShortDateString() + " " + next.ToShortTimeString(), new HistoryViewModel().NextBackupText);
        }

        [Fact]
        public void TheScheduleTabTellsWhenTheAgentRefusesAScheduleWithNoDay()
        {
            var tab = new BackupScheduleViewModel();
            tab.Initialize();
            tab.Enabled = true;

            // With no day checked the agent refuses the schedule, Save reports false, and the
            // agent's schedule stays disabled.
            Assert.False(tab.Save());
            Assert.False(_agent.Api.GetBackupSchedule().bEnabled);
        }

        [Fact]
        public void TheNotificationsTabSavesItsChoicesAndTheTrayReadsThemBack()
        {
            var tab = new NotificationViewModel();
            tab.Initialize();
            Assert.True(tab.EnableUploadInProgressPopup && tab.EnableUploadCompletePopup && tab.EnableUploadFailedPopup && tab.EnableWarnOnNoBackupFor7Days);

            tab.EnableUploadCompletePopup = false;
            tab.EnableWarnOnNoBackupFor7Days = false;
            tab.Save();

            var tray = new NotificationViewModel();
            tray.Initialize();
            Assert.Equal((true, false, true, false),
                (tray.EnableUploadInProgressPopup, tray.EnableUploadCompletePopup, tray.EnableUploadFailedPopup, tray.EnableWarnOnNoBackupFor7Days));
        }

        private sealed class ClientContext : AgentApplicationContext
        {
            public ClientContext() : base("none.xml") { }
        }

        [Fact]
        public void TheContextTellsABackupTheAgentStartedByItselfFromTheClientsOwnAndHowEachEnded()
        {
            string folder = Repo.TempFolder();
            File.WriteAllBytes(Path.Combine(folder, "photo.jpg"), new byte[30000]);
            // The file is twice the BandwidthLimit written to the agent's preferences, and the
            // checks right after StartBackup need the transfer still running.
            _agent.WriteFile("UserPrefs.xml", "<UserPrefs><BandwidthLimit>15000</BandwidthLimit></UserPrefs>");
            _agent.Api.IncludeBackupFolder(folder);
            var context = new ClientContext();
            var events = new List<string>();
            context.OnScheduledBackupStart += () => events.Add("scheduled");
            context.OnBackupSuccess += () => events.Add("success");
            context.OnBackupFailed += () => events.Add("failed");
            context.OnUiFileCacheUpdated += path => events.Add("refresh " + path);
            var header = new HistoryViewModel();
            context.OnBackupSuccess += header.ReCalculateBackupDateString; // as MainWindow.OnBackupCompleted

            // This backup is started through the agent's own API and not through the context, so
            // the context should report it as a scheduled backup.
            Assert.True(_agent.Api.StartBackup());
            Assert.False(context.CanBackup());
            Assert.Equal(ApplicationState.Backup, context.CurrentState);
            _agent.WaitForTransfer();
            Assert.True(context.CanBackup());
            // After the first backup there is exactly one date, and the header, subscribed to
            // OnBackupSuccess, shows it as a local short date and time.
            DateTime last = TdateConverter.FromTdate(Assert.Single(_agent.Api.GetBackupDates().dateArray).date).ToLocalTime();
            Assert.Contains(last.ToShortDateString() + " " + last.ToShortTimeString(), header.LastBackupText);

            // With the account marked expired, a backup the client starts is still accepted, so
            // Backup returns true, but it ends in failure.
            _agent.Api.SetAccountExpired(true);
            Assert.True(context.Backup());
            _agent.WaitForTransfer();
            Assert.True(context.CanBackup());

            // Only the agent-started backup raises scheduled, and each backup raises a refresh
            // with an empty or null path before its outcome.
            Assert.Equal(new[] { "scheduled", "refresh ", "success", "refresh ", "failed" }, events);
            Assert.Equal(ApplicationState.Idle, context.CurrentState);
        }

        [Theory]
        [InlineData("secret", true)]
        [InlineData("", false)]
        public void TheMigrationProgressEndsInSuccessOnlyWhenTheAgentCouldTakeTheAccountOver(string password, bool succeeds)
        {
            var progress = new MigrationProgressViewModel(10);
            // This stays null if neither event fires, so the equality check also fails when
            // FollowMigration reports nothing.
            bool? succeeded = null;
            Exception error = null;
            progress.OnSuccess += () => succeeded = true;
            progress.OnError += e => { succeeded = false; error = e; };
            _agent.Api.SetTechIdAndPassword("user@example.com", password);
            _agent.Api.RecoverAccount("11111-22222");

            progress.FollowMigration();

            Assert.Equal(succeeds, succeeded);
            Assert.Equal(succeeds, error == null);
            // A failure must arrive as a MigrationException whose AccountActionStatus.status is
            // Failed, which the property pattern checks.
            Assert.True(succeeds || error is MigrationException { AccountActionStatus.status: "Failed" });
        }
    }
}
