using System;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.SOAP.Protocol;
using IxnoLia.UI.Source.UserLogs;
using IxnoLia.UI.Source.Utils;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>A1, A7, A8, R6: the account and migration flags, and the schedule and notification settings, through the client library and the agent stand-in.</summary>
    public class AgentAccountTests : IDisposable
    {
        private readonly AgentStandIn _agent = new AgentStandIn();

        public void Dispose() => _agent.Dispose();

        [Fact]
        public void RecoveringAnAccountWithCredentialsPutsTheAgentInMigrationModeForIt()
        {
            var api = _agent.Api;
            Assert.False(api.IsRegistered());
            Assert.False(api.WasMigrationAlreadyRequested);

            api.SetTechIdAndPassword("user@example.com", "first");
            api.SetTechIdAndPassword("", "secret");
            api.RecoverAccount("11111-22222");

            Assert.True(api.WasMigrationAlreadyRequested);
            Assert.False(api.HasMigrationFailed);
            Assert.True(api.IsRegistered());
            Assert.Equal("11111-22222", XmlSettingsUtil.GetAccountNumber());
            Assert.Equal("user@example.com", api.GetUserProfile().email);
            Assert.False(api.IsRetrieveFileCacheValid());
        }

        [Fact]
        public void RecoveringAnAccountWithoutAPasswordFails()
        {
            var api = _agent.Api;
            api.SetTechIdAndPassword("user@example.com", "");
            api.RecoverAccount("11111-22222");

            Assert.True(api.WasMigrationAlreadyRequested);
            Assert.True(api.HasMigrationFailed);
            Assert.False(api.IsRegistered());
        }

        [Fact]
        public void AnExpiredAccountCannotBackUpUntilTheFlagIsCleared()
        {
            var api = _agent.Api;
            api.IncludeBackupFolder(Repo.TempFolder());
            api.SetAccountExpired(true);
            Assert.True(api.IsAccountExpired());
            Assert.True(api.StartBackup());
            _agent.WaitForTransfer();
            LogEvent refused = _agent.LastEvent("Backup");
            api.SetAccountExpired(false);
            Assert.True(api.StartBackup());
            _agent.WaitForTransfer();

            Assert.Equal((LogEvent.OutcomeImageType.Fail, "Backup failed: the account has expired."), (refused.ImageType, refused.Outcome));
            Assert.False(api.IsAccountExpired());
            Assert.Equal("Backup completed successfully.", _agent.LastEvent("Backup").Outcome);
        }

        [Fact]
        public void TheScheduleIsSavedAndReadBackAndGivesTheNextBackupTime()
        {
            var api = _agent.Api;
            Assert.False(api.GetBackupSchedule().bEnabled);
            Assert.Equal(0U, api.GetNextBackupTime());

            Assert.True(api.SetBackupSchedule(new CNSBackupSchedule { bEnabled = true, daysOfWeek = (1 << 1) | (1 << 3), hour = 23, minute = 30 }));

            CNSBackupSchedule schedule = api.GetBackupSchedule();
            Assert.Equal((true, 10U, 23U, 30U), (schedule.bEnabled, schedule.daysOfWeek, schedule.hour, schedule.minute));
            DateTime next = TdateConverter.FromTdate(api.GetNextBackupTime()).ToLocalTime();
            Assert.Contains(next.DayOfWeek, new[] { DayOfWeek.Monday, DayOfWeek.Wednesday });
            Assert.Equal((23, 30), (next.Hour, next.Minute));
            Assert.InRange(next, DateTime.Now, DateTime.Now.AddDays(7));
        }

        [Theory]
        [InlineData(true, 1U, 24U, 0U)]
        [InlineData(true, 1U, 10U, 60U)]
        [InlineData(true, 0U, 10U, 0U)]
        public void AnInvalidScheduleIsRefusedAndTheOldOneKept(bool enabled, uint days, uint hour, uint minute)
        {
            var api = _agent.Api;
            Assert.True(api.SetBackupSchedule(new CNSBackupSchedule { bEnabled = true, daysOfWeek = 127, hour = 8, minute = 0 }));

            Assert.False(api.SetBackupSchedule(new CNSBackupSchedule { bEnabled = enabled, daysOfWeek = days, hour = hour, minute = minute }));

            Assert.Equal(8U, api.GetBackupSchedule().hour);
        }

        [Fact]
        public void NotificationSettingsAreSavedAndReadBack()
        {
            var api = _agent.Api;
            CNSNotificationSettings defaults = api.GetNotificationSettings();

            api.SetNotificationSettings(new CNSNotificationSettings { bUploadInProgressPopup = false, bWarnOnNoBackupFor7Days = false });
            CNSNotificationSettings saved = api.GetNotificationSettings();

            Assert.True(defaults.bUploadInProgressPopup && defaults.bUploadCompletePopup && defaults.bUploadFailedPopup && defaults.bWarnOnNoBackupFor7Days);
            Assert.Equal((false, true, true, false), (saved.bUploadInProgressPopup, saved.bUploadCompletePopup, saved.bUploadFailedPopup, saved.bWarnOnNoBackupFor7Days));
        }
    }
}
