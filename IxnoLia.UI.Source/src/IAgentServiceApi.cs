namespace IxnoLia.UI.Source
{
    /// <summary>
    /// The operations of the agent service (AgentService.exe) that the programs call.
    /// </summary>
    public interface IAgentServiceApi
    {
        /// <summary>Tells the service that a client is still there.</summary>
        void KeepAlive();

        /// <summary>The agent's event log, as a UserLogs XML document.</summary>
        string GetLogs();

        /// <summary>The details of one event of the log, as a LogEventDetails XML document.</summary>
        string GetLogEventDetails(ulong eventId);

        #region Account

        /// <summary>Whether the agent holds an account number (ConnectionInfo.xml).</summary>
        bool IsRegistered();

        bool IsAccountExpired();

        void SetAccountExpired(bool expired);

        CNSUserProfile GetUserProfile();

        /// <summary>The credentials the agent uses for its account; an empty tech id keeps the one it has.</summary>
        void SetTechIdAndPassword(string techId, string password);

        /// <summary>Puts the agent in migration (recover) mode for the account of that number.</summary>
        void RecoverAccount(string accountNumber);

        bool WasMigrationAlreadyRequested { get; }

        bool HasMigrationFailed { get; }

        /// <summary>The computer that has taken over this computer's account; empty while none has.</summary>
        string AccountMigratedToComputerName { get; }

        #endregion

        #region Transfers

        /// <summary>Whether a backup, retrieve or migration is running.</summary>
        bool isAnyProtocolActivityInProgress();

        CNSTransferStatus GetTransferStatus();

        /// <summary>Cancels the running backup or retrieve.</summary>
        void CancelTransfer();

        #endregion

        #region Backup

        void IncludeBackupFile(string path);

        void ExcludeBackupFile(string path);

        void IncludeBackupFolder(string path);

        void ExcludeBackupFolder(string path);

        /// <summary>The rules of the backup set.</summary>
        CNSBackupRule[] GetBackupRules();

        /// <summary>Starts a backup of the backup set; false when another transfer runs.</summary>
        bool StartBackup();

        /// <summary>The backups of the account, oldest first.</summary>
        CNSBackupDates GetBackupDates();

        #endregion

        #region Retrieve

        /// <summary>The folders and file versions of a folder of the catalog; the roots for an empty path.</summary>
        CNSDirEntry[] GetRetrieveDirectory(string path);

        void IncludeRestoreFile(string fileName, uint tDate);

        void ExcludeRestoreFile(string fileName, uint tDate);

        /// <summary>Selects the latest version of each file below the folder backed up at tDate or later.</summary>
        void IncludeRestoreFolder(string folderName, uint tDate);

        void ExcludeRestoreFolder(string folderName);

        void ClearRestoreSelections();

        CNSSelectionStatus GetRestoreFileSelectionSummary();

        /// <summary>Whether existing files are overwritten (else the restored file gets a new name beside it).</summary>
        void SetReplaceExisting(bool replaceExisting);

        /// <summary>Restores into this folder, below it along each file's original folders when preserveFolders.</summary>
        void SetAlternateRestorePath(string path, bool preserveFolders);

        /// <summary>Starts a new retrieve: clears the selections and options and refreshes the file cache.</summary>
        void PrepareRetrieve();

        /// <summary>False once a backup or migration has changed the catalog since PrepareRetrieve.</summary>
        bool IsRetrieveFileCacheValid();

        /// <summary>Starts restoring the selected files; false when another transfer runs or nothing is selected.</summary>
        bool StartRetrieve();

        #endregion

        #region Search

        CNSStrings GetCategories();

        CNSFileSearchResults FindMatchingFiles(CNSFileSearchParams searchParams);

        #endregion

        #region Schedule and notifications

        CNSBackupSchedule GetBackupSchedule();

        /// <summary>Saves the schedule; false when it is not valid.</summary>
        bool SetBackupSchedule(CNSBackupSchedule schedule);

        /// <summary>The tdate of the next scheduled backup; 0 when none is scheduled.</summary>
        uint GetNextBackupTime();

        CNSNotificationSettings GetNotificationSettings();

        void SetNotificationSettings(CNSNotificationSettings settings);

        #endregion
    }
}
