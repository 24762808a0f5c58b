// STAND-IN for AgentService.exe: the account (Account.xml; the account number in ConnectionInfo.xml)
// and its expiry (learnt from the billing service stand-in), migration (recover) mode, and the
// backup schedule (Schedule.xml, on which it starts backups by itself) and notification settings
// (Notifications.xml).
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.SoapAgentServiceWebReference;
using IxnoLia.UI.Source.SOAP.Protocol;
using IxnoLia.UI.Source.Utils;

namespace AgentServiceStandIn
{
    /// <summary>What the agent knows of its account. The password itself is not kept, only that one was given.</summary>
    public class AccountState
    {
        public string TechId;
        public bool HasPassword;
        public bool Expired;
        public bool MigrationRequested;
        public bool MigrationFailed;
        public string MigratedToComputerName;
    }

    public partial class AgentServiceHost
    {
        private const string AccountFile = "Account.xml";
        private const string ScheduleFile = "Schedule.xml";
        private const string NotificationsFile = "Notifications.xml";

        private Timer _scheduler;
        private DateTime? _nextScheduledBackup;

        public bool IsRegistered() => XmlSettingsUtil.GetAccountNumber() != XmlSettingsUtil.UnknownAccountNumber;

        /// <summary>
        /// Expired by the flag the client sets (Cancel subscription), or once the subscription of the
        /// account the agent was activated with (its tech id, on this computer) has ended in the
        /// billing service's state: its end date has passed (cancelling sets it to that moment), or
        /// the account holds none here. The billing service is its stand-in at the client's setting
        /// UnitTestAssignmentServiceUrl; while that cannot be asked, the account reads expired.
        /// </summary>
        public bool IsAccountExpired()
        {
            AccountState account = Account();
            if (account.Expired || string.IsNullOrEmpty(account.TechId))
            {
                return account.Expired;
            }
            try
            {
                SubscriptionPlan subscription = new AgentService(BillingServiceSettings.Default.UnitTestAssignmentServiceUrl)
                    .Invoke<SubscriptionPlan>("GetDeviceSubscription", "email", account.TechId, "deviceId", HardwareIdentifier.ReadLocal().Id);
                return !(subscription?.SubscriptionEndDate > DateTime.Now);
            }
            catch (Exception e) when (e is WebException || e is SoapFaultException)
            {
                return true;
            }
        }

        public void SetAccountExpired(bool expired) => Update<AccountState>(AccountFile, account => account.Expired = expired);

        public CNSUserProfile GetUserProfile() => new CNSUserProfile { email = Account().TechId };

        public void SetTechIdAndPassword(string techId, string password)
        {
            Update<AccountState>(AccountFile, account =>
            {
                account.TechId = string.IsNullOrEmpty(techId) ? account.TechId : techId;
                account.HasPassword = !string.IsNullOrEmpty(password);
            });
        }

        /// <summary>
        /// Migration mode: the agent takes over the account of that number, which it can only reach
        /// with a password; the retrieve file cache then needs preparing again.
        /// </summary>
        public void RecoverAccount(string accountNumber)
        {
            lock (_lock)
            {
                AccountState account = Account();
                account.MigrationRequested = true;
                account.MigrationFailed = !account.HasPassword;
                Save(AccountFile, account);
                if (account.MigrationFailed)
                {
                    return;
                }
                string path = Path.Combine(_dataFolder, XmlSettingsUtil.ConnectionInfoFileName);
                XDocument connectionInfo = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("ConnectionInfo"));
                connectionInfo.Root.SetElementValue("AccountNumber", accountNumber);
                connectionInfo.Save(path);
                Update<RestoreState>(RestoreStateFile, state => state.CacheValid = false);
            }
        }

        public bool WasMigrationAlreadyRequested() => Account().MigrationRequested;

        public bool HasMigrationFailed() => Account().MigrationFailed;

        /// <summary>The computer that took the account over (set in Account.xml); empty while none has.</summary>
        public string AccountMigratedToComputerName() => Account().MigratedToComputerName ?? string.Empty;

        public CNSBackupSchedule GetBackupSchedule()
        {
            lock (_lock)
            {
                return Load<CNSBackupSchedule>(ScheduleFile);
            }
        }

        /// <summary>Saves a schedule with a valid time and, when enabled, at least one day.</summary>
        public bool SetBackupSchedule(CNSBackupSchedule schedule)
        {
            if (schedule.hour > 23 || schedule.minute > 59 || (schedule.bEnabled && (schedule.daysOfWeek & 0x7F) == 0))
            {
                return false;
            }
            lock (_lock)
            {
                Save(ScheduleFile, schedule);
                _nextScheduledBackup = NextBackup(schedule, DateTime.Now);
            }
            return true;
        }

        public uint GetNextBackupTime()
        {
            lock (_lock)
            {
                return _nextScheduledBackup == null ? 0 : (uint)TdateConverter.ToTdate(_nextScheduledBackup.Value);
            }
        }

        public CNSNotificationSettings GetNotificationSettings()
        {
            lock (_lock)
            {
                return Load<CNSNotificationSettings>(NotificationsFile);
            }
        }

        public void SetNotificationSettings(CNSNotificationSettings settings)
        {
            lock (_lock)
            {
                Save(NotificationsFile, settings);
            }
        }

        private AccountState Account()
        {
            lock (_lock)
            {
                return Load<AccountState>(AccountFile);
            }
        }

        /// <summary>Checks every ten seconds whether the scheduled time has come, and backs up then.</summary>
        private void StartScheduler()
        {
            _nextScheduledBackup = NextBackup(Load<CNSBackupSchedule>(ScheduleFile), DateTime.Now);
            _scheduler = new Timer(_ =>
            {
                lock (_lock)
                {
                    if (_nextScheduledBackup == null || DateTime.Now < _nextScheduledBackup)
                    {
                        return;
                    }
                    _nextScheduledBackup = NextBackup(Load<CNSBackupSchedule>(ScheduleFile), DateTime.Now);
                }
                StartBackup();
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        /// <summary>The first scheduled time after a time; none when the schedule is off.</summary>
        private static DateTime? NextBackup(CNSBackupSchedule schedule, DateTime after)
        {
            for (int day = 0; schedule.bEnabled && day <= 7; day++)
            {
                DateTime time = after.Date.AddDays(day).AddHours(schedule.hour).AddMinutes(schedule.minute);
                if (time > after && (schedule.daysOfWeek & (1u << (int)time.DayOfWeek)) != 0)
                {
                    return time;
                }
            }
            return null;
        }
    }
}
