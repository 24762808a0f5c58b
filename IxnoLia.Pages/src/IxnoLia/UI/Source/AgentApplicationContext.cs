/*
 * The agent client's context: its command line (AgentStartupParameters), what it is doing
 * (CurrentState), and the events its windows subscribe to. StartServices starts a poll of the
 * agent service that raises them where the service reports them: a transfer that starts or ends
 * (scheduled backup, backup success or failure, the backup file cache to refresh), the account
 * expiring, notification settings changed, the daily missed-backup check, and the service going
 * away and coming back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using IxnoLia.Properties;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.UserLogs;
using IxnoLia.UI.Source.Utils;
using log4net;

namespace IxnoLia.UI.Source
{
    public class AgentApplicationContext : ApplicationContext
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AgentApplicationContext));
        private const string AgentLogSettingsFile = "AgentLogSettings.xml";
        private const int StatusPollIntervalMilliseconds = 2000;
        private static readonly TimeSpan MissedBackupCheckInterval = TimeSpan.FromDays(1);
        private static readonly TimeSpan FirstMissedBackupCheckDelay = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan ServiceDownShutdownTime = TimeSpan.FromMinutes(5);

        private readonly object _stateLock = new object();
        private Timer _statusPoll;
        private SOAPLOGINTYPE _lastTransferType = SOAPLOGINTYPE.NONE;
        private CNSNotificationSettings _lastNotificationSettings;
        private DateTime _nextMissedBackupCheck;
        private DateTime? _serviceDownSince;
        private bool _shutdownRaised;

        /// <summary>Another computer has taken over the account (name of that computer).</summary>
        public event Action<string> OnAccountMigrated;
        /// <summary>The agent service stayed away: the client cannot go on.</summary>
        public event Action OnShutdown;
        public event Action OnBackupSuccess;
        public event Action OnBackupFailed;
        public event Action OnBackupCanceled;
        public event Action OnAccountCanceledOrExpired;
        /// <summary>The agent service went away (raised on the UI thread).</summary>
        public event Action OnStartWaiting;
        /// <summary>The agent service is back (raised on the UI thread).</summary>
        public event Action OnStopWaiting;
        /// <summary>Time to check whether the last backup is more than 7 days old.</summary>
        public event Action OnBackupMissed;
        public event Action OnNotificationSettingsChanged;
        /// <summary>The agent started a backup by itself (on its schedule).</summary>
        public event Action OnScheduledBackupStart;
        /// <summary>The backed-up state of local files changed (an empty path: all of them).</summary>
        public event Action<string> OnUiFileCacheUpdated;

        protected AgentApplicationContext(string logSettingsFile)
            : base(logSettingsFile)
        {
            CurrentState = ApplicationState.Idle;
        }

        public new static AgentApplicationContext Instance
        {
            get
            {
                if (ProtectedInstance == null)
                {
                    lock (LockObject)
                    {
                        if (ProtectedInstance == null)
                        {
                            ProtectedInstance = new AgentApplicationContext(AgentLogSettingsFile);
                        }
                    }
                }
                return (AgentApplicationContext)ProtectedInstance;
            }
        }

        public ApplicationState CurrentState { get; set; }

        protected override int CredentialTimeoutInMinutes
        {
            get { return CommonSettings.Default.CredentialTimeoutInMinutes; }
        }

        #region Command line

        private AgentStartupParameters AgentParameters
        {
            get { return (AgentStartupParameters)StartupParameters; }
        }

        /// <summary>
        /// Parses the command line; -culture sets the UI culture, and -mock keeps every call away from
        /// the agent and billing services.
        /// </summary>
        protected override void CreateStartupParametersObject(IEnumerable<string> commandLineArguments)
        {
            StartupParameters = new AgentStartupParameters(commandLineArguments);
            if (!string.IsNullOrWhiteSpace(CultureOverrideValue))
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(CultureOverrideValue);
                }
                catch (CultureNotFoundException e)
                {
                    Log.Error("Culture given on the command line not found: " + CultureOverrideValue, e);
                }
            }
            if (IsMockUI)
            {
                SoapAgentServiceApi.SetUnitTestMode();
                ZuoraBillingService.SetUnitTestMode();
            }
        }

        public override void DisplayCommandLineArgumentHelp()
        {
            base.DisplayCommandLineArgumentHelp();
            foreach (string help in AgentParameters.AgentArgumentsHelp)
            {
                Console.WriteLine(help);
            }
        }

        public bool DisplayWelcome
        {
            get { return AgentParameters.DisplayWelcome; }
        }

        public bool StartBackupNow
        {
            get { return AgentParameters.StartBackupNow; }
        }

        public bool StartRecoverNow
        {
            get { return AgentParameters.StartRecoverNow; }
        }

        public string RecoverAccountNumber
        {
            get { return AgentParameters.RecoverAccountNumber; }
        }

        public bool CommandLineCredentialsProvided
        {
            get { return AgentParameters.CommandLineCredentialsProvided; }
        }

        /// <summary>
        /// The credentials given with -id and -password, for this computer.
        /// </summary>
        public Credentials GetCredentialsFromCommandLine()
        {
            return new Credentials
            {
                ID = AgentParameters.Id,
                Password = AgentParameters.Password,
                DeviceId = HardwareIdentifier.ReadLocal().Id
            };
        }

        /// <summary>
        /// The culture numbers are shown in: the one given with -culture, else the user's.
        /// </summary>
        public CultureInfo CurrentCulture
        {
            get
            {
                try
                {
                    return string.IsNullOrWhiteSpace(CultureOverrideValue) ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(CultureOverrideValue);
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.CurrentCulture;
                }
            }
        }

        #endregion

        #region Agent service

        /// <summary>
        /// Starts the poll of the agent service's status; the first missed-backup check comes a
        /// minute later, once the windows are there.
        /// </summary>
        public void StartServices()
        {
            if (_statusPoll == null)
            {
                _nextMissedBackupCheck = DateTime.Now + FirstMissedBackupCheckDelay;
                _statusPoll = new Timer(PollAgentStatus, null, 0, StatusPollIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Lets go of the connection to the agent service (the window went to the tray); the next
        /// call opens a new one.
        /// </summary>
        public void Goodbye()
        {
            SoapAgentServiceApi.DestroyInstance();
        }

        private void PollAgentStatus(object state)
        {
            if (!Monitor.TryEnter(_stateLock))
            {
                return;
            }
            try
            {
                IAgentServiceApi agent = SoapAgentServiceApi.GetInstance();
                UpdateTransferState(agent);
                bool expired = agent.IsAccountExpired();
                string migratedTo = agent.AccountMigratedToComputerName;
                CNSNotificationSettings notifications = agent.GetNotificationSettings();
                ServiceAvailable();

                // Until the client listens (it subscribes once its main window is made), polling goes on.
                if (!string.IsNullOrEmpty(migratedTo) && OnAccountMigrated != null)
                {
                    Raise(OnAccountMigrated, migratedTo);
                    _statusPoll.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }
                if (expired && NothingRuns)
                {
                    CancelAccount();
                }
                if (notifications != null)
                {
                    if (_lastNotificationSettings != null && !SameNotificationSettings(_lastNotificationSettings, notifications))
                    {
                        Raise(OnNotificationSettingsChanged);
                    }
                    _lastNotificationSettings = notifications;
                }
                if (DateTime.Now >= _nextMissedBackupCheck)
                {
                    _nextMissedBackupCheck = DateTime.Now + MissedBackupCheckInterval;
                    Raise(OnBackupMissed);
                }
            }
            catch (Exception e)
            {
                ServiceUnavailable(e);
            }
            finally
            {
                Monitor.Exit(_stateLock);
            }
        }

        /// <summary>
        /// Follows the agent's transfers: one that starts sets the state (a backup the client did
        /// not start is a scheduled one), one that ends sets it back and tells how it ended.
        /// </summary>
        private void UpdateTransferState(IAgentServiceApi agent)
        {
            CNSTransferStatus status = agent.GetTransferStatus();
            SOAPLOGINTYPE type = status == null ? SOAPLOGINTYPE.NONE : status.eTransferType;
            SOAPLOGINTYPE previous = _lastTransferType;
            _lastTransferType = type;

            if (type == SOAPLOGINTYPE.NONE && CurrentState == ApplicationState.Backup)
            {
                BackupEnded(agent);
            }
            else if (type == SOAPLOGINTYPE.NONE && CurrentState == ApplicationState.Restore)
            {
                CurrentState = ApplicationState.Idle;
            }
            else if (type == SOAPLOGINTYPE.UPLOAD && previous != SOAPLOGINTYPE.UPLOAD && CurrentState != ApplicationState.Backup)
            {
                CurrentState = ApplicationState.Backup;
                // Apart from the lock held here: its listener waits for the UI thread, which may wait for the lock.
                ThreadPool.QueueUserWorkItem(state => Raise(OnScheduledBackupStart));
            }
            else if (type == SOAPLOGINTYPE.RECOVER_FILE)
            {
                CurrentState = ApplicationState.Restore;
            }
            else if (type == SOAPLOGINTYPE.MIGRATION)
            {
                CurrentState = ApplicationState.Recover;
            }
        }

        /// <summary>
        /// A backup ended: success when the agent logged it as passed.
        /// </summary>
        private void BackupEnded(IAgentServiceApi agent)
        {
            CurrentState = ApplicationState.Idle;
            LogEvent last = UserLogsFactory.DeserializeUserLogs(agent.GetLogs()).LastOrDefault(logEvent => logEvent.EventName == "Backup");
            Raise(OnUiFileCacheUpdated, string.Empty);
            Raise(last != null && last.ImageType == LogEvent.OutcomeImageType.Pass ? OnBackupSuccess : OnBackupFailed);
        }

        private void ServiceAvailable()
        {
            if (_serviceDownSince != null)
            {
                Log.Info("The agent service answers again.");
                _serviceDownSince = null;
                RaiseOnUiThread(OnStopWaiting);
            }
        }

        private void ServiceUnavailable(Exception e)
        {
            SoapAgentServiceApi.DestroyInstance();
            if (_serviceDownSince == null)
            {
                Log.Warn("The agent service does not answer.", e);
                _serviceDownSince = DateTime.Now;
                RaiseOnUiThread(OnStartWaiting);
            }
            else if (!_shutdownRaised && DateTime.Now - _serviceDownSince.Value > ServiceDownShutdownTime)
            {
                Log.Error("The agent service did not come back.", e);
                _shutdownRaised = true;
                Raise(OnShutdown);
            }
        }

        private static bool SameNotificationSettings(CNSNotificationSettings first, CNSNotificationSettings second)
        {
            return first.bUploadInProgressPopup == second.bUploadInProgressPopup
                   && first.bUploadCompletePopup == second.bUploadCompletePopup
                   && first.bUploadFailedPopup == second.bUploadFailedPopup
                   && first.bWarnOnNoBackupFor7Days == second.bWarnOnNoBackupFor7Days;
        }

        #endregion

        #region Backup and restore

        /// <summary>
        /// No transfer runs (also after a migration that succeeded), and the account has not expired.
        /// </summary>
        private bool NothingRuns
        {
            get { return CurrentState == ApplicationState.Idle || CurrentState == ApplicationState.MigrationNewSiteReady; }
        }

        /// <summary>
        /// Whether nothing runs, so that a backup may start (not while the account has expired).
        /// </summary>
        public bool CanBackup()
        {
            lock (_stateLock)
            {
                UpdateTransferState(SoapAgentServiceApi.GetInstance());
                return NothingRuns;
            }
        }

        /// <summary>
        /// Asks the agent to back up its backup set; false when it did not start.
        /// </summary>
        public bool Backup()
        {
            lock (_stateLock)
            {
                CurrentState = ApplicationState.Backup;
                bool started = SoapAgentServiceApi.GetInstance().StartBackup();
                _lastTransferType = started ? SOAPLOGINTYPE.UPLOAD : _lastTransferType;
                return started;
            }
        }

        /// <summary>
        /// The backup the client asked for did not start.
        /// </summary>
        public void BackupFailed()
        {
            lock (_stateLock)
            {
                if (CurrentState == ApplicationState.Backup && _lastTransferType != SOAPLOGINTYPE.UPLOAD)
                {
                    CurrentState = ApplicationState.Idle;
                }
            }
            Raise(OnBackupFailed);
        }

        /// <summary>
        /// The backup was cancelled (the agent has stopped it).
        /// </summary>
        public void CancelBackup()
        {
            bool wasRunning;
            lock (_stateLock)
            {
                wasRunning = CurrentState == ApplicationState.Backup;
                if (wasRunning)
                {
                    CurrentState = ApplicationState.Idle;
                }
            }
            if (wasRunning)
            {
                Raise(OnUiFileCacheUpdated, string.Empty);
                Raise(OnBackupCanceled);
            }
        }

        public bool CanRetrieve()
        {
            lock (_stateLock)
            {
                UpdateTransferState(SoapAgentServiceApi.GetInstance());
                return NothingRuns;
            }
        }

        /// <summary>
        /// Asks the agent to restore the selected files; false when it did not start.
        /// </summary>
        public bool Restore()
        {
            lock (_stateLock)
            {
                CurrentState = ApplicationState.Restore;
                bool started = SoapAgentServiceApi.GetInstance().StartRetrieve();
                _lastTransferType = started ? SOAPLOGINTYPE.RECOVER_FILE : _lastTransferType;
                return started;
            }
        }

        public void RestoreComplete()
        {
            EndRestore();
        }

        public void RestoreFailed()
        {
            EndRestore();
        }

        public void CancelRestore()
        {
            SoapAgentServiceApi.GetInstance().CancelTransfer();
            EndRestore();
        }

        private void EndRestore()
        {
            lock (_stateLock)
            {
                if (CurrentState == ApplicationState.Restore)
                {
                    CurrentState = ApplicationState.Idle;
                }
            }
        }

        #endregion

        #region Account and migration

        /// <summary>
        /// The subscription was cancelled or has expired: backups stop until it is renewed.
        /// </summary>
        public void CancelAccount()
        {
            CurrentState = ApplicationState.AccountExpired;
            Raise(OnAccountCanceledOrExpired);
        }

        /// <summary>
        /// A subscription was bought (its caller has cleared the agent's expired flag): the account
        /// is active again.
        /// </summary>
        public void ActivateAccount()
        {
            if (CurrentState == ApplicationState.AccountExpired)
            {
                CurrentState = ApplicationState.Idle;
            }
        }

        /// <summary>
        /// Gives the agent the account's credentials and puts it in migration (recover) mode for the
        /// account of that number.
        /// </summary>
        public void PutAgentInMigrationMode(Credentials credentials, string accountNumber)
        {
            CurrentState = ApplicationState.Recover;
            IAgentServiceApi agent = SoapAgentServiceApi.GetInstance();
            agent.SetTechIdAndPassword(credentials.ID, credentials.Password);
            agent.RecoverAccount(accountNumber);
        }

        public void MigrationSucceeded()
        {
            CurrentState = ApplicationState.MigrationNewSiteReady;
        }

        public void MigrationFailed()
        {
            CurrentState = ApplicationState.MigrationComplete;
        }

        #endregion

        private static void Raise(Action handler)
        {
            if (handler != null)
            {
                handler();
            }
        }

        private static void Raise<T>(Action<T> handler, T argument)
        {
            if (handler != null)
            {
                handler(argument);
            }
        }

        private static void RaiseOnUiThread(Action handler)
        {
            if (handler != null && Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(handler);
            }
        }
    }
}
