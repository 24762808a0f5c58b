/*
 * Exposes the agent's operations as blocking SOAP calls on one shared proxy. Each method passes
 * its operation name and alternating parameter names and values to Invoke, which hands them to the
 * AgentService built for the address fixed when the instance was created. GetInstance creates the
 * instance lazily under a lock and checks that the service answers before publishing it.
 * DestroyInstance and SetUnitTestMode drop the instance so the next GetInstance rebuilds it
 * against the current mode's address. Operations with no result are invoked as object and their
 * answer is ignored.
 */
using IxnoLia.UI.Source.SoapAgentServiceWebReference;

namespace IxnoLia.UI.Source
{
    /// <summary>
    /// The agent service client over SOAP. One instance is shared; its address is the setting
    /// AgentServiceUrl (UnitTestAgentServiceUrl in mock mode).
    /// </summary>
    public class SoapAgentServiceApi : IAgentServiceApi
    {
        /// <summary>
        /// Guards _instance for both GetInstance and DestroyInstance.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static IAgentServiceApi _instance;
        /// <summary>
        /// Read only by the constructor, so setting it has no effect on an instance that already
        /// exists; SetUnitTestMode therefore also clears the instance.
        /// </summary>
        private static bool _unitTestMode;

        /// <summary>
        /// The address is taken once, at construction; a changed setting takes effect only after
        /// DestroyInstance and a new GetInstance.
        /// </summary>
        private readonly AgentService _service;

        protected SoapAgentServiceApi()
        {
            Properties.Settings settings = Properties.Settings.Default;
            _service = new AgentService(_unitTestMode ? settings.UnitTestAgentServiceUrl : settings.AgentServiceUrl);
        }

        /// <summary>
        /// The shared instance; a new one first checks that the service answers.
        /// </summary>
        public static IAgentServiceApi GetInstance()
        {
            lock (InstanceLock)
            {
                if (_instance == null)
                {
                    // If KeepAlive throws, _instance stays null and the exception reaches the
                    // caller; the next GetInstance tries again with a fresh instance. Other
                    // callers wait on the lock until the service answers or the proxy's 100000 ms
                    // timeout passes.
                    var api = new SoapAgentServiceApi();
                    api.KeepAlive();
                    _instance = api;
                }
                return _instance;
            }
        }

        /// <summary>
        /// Releases the shared instance; the next GetInstance opens a new one.
        /// </summary>
        public static void DestroyInstance()
        {
            lock (InstanceLock)
            {
                // References already handed out keep working against the old proxy; only later
                // GetInstance calls get a new one.
                _instance = null;
            }
        }

        /// <summary>
        /// The programs' mock-UI mode: from now on the calls go to the service's stand-in on this
        /// machine (setting UnitTestAgentServiceUrl), which answers from its own state.
        /// </summary>
        public static void SetUnitTestMode()
        {
            // The flag is set before DestroyInstance so that the rebuilt instance reads the mock
            // address.
            _unitTestMode = true;
            DestroyInstance();
        }

        /// <summary>
        /// Each call opens its own HTTP request; between calls the proxy keeps only its URL and
        /// timeout.
        /// </summary>
        private T Invoke<T>(string operation, params object[] namesAndValues)
        {
            return _service.Invoke<T>(operation, namesAndValues);
        }

        public void KeepAlive()
        {
            // The result is discarded; only a thrown fault or network error shows that the service
            // did not answer.
            Invoke<object>("KeepAlive");
        }

        public string GetLogs()
        {
            return Invoke<string>("GetLogs");
        }

        public string GetLogEventDetails(ulong eventId)
        {
            return Invoke<string>("GetLogEventDetails", "eventId", eventId);
        }

        public bool IsRegistered()
        {
            // A missing IsRegisteredResult element reads as false, the same as a real false
            // answer.
            return Invoke<bool>("IsRegistered");
        }

        public bool IsAccountExpired()
        {
            return Invoke<bool>("IsAccountExpired");
        }

        public void SetAccountExpired(bool expired)
        {
            Invoke<object>("SetAccountExpired", "expired", expired);
        }

        public CNSUserProfile GetUserProfile()
        {
            return Invoke<CNSUserProfile>("GetUserProfile");
        }

        public void SetTechIdAndPassword(string techId, string password)
        {
            Invoke<object>("SetTechIdAndPassword", "techId", techId, "password", password);
        }

        public void RecoverAccount(string accountNumber)
        {
            Invoke<object>("RecoverAccount", "accountNumber", accountNumber);
        }

        /// <summary>
        /// Each read of these properties is a full round trip to the agent, not a cached value.
        /// </summary>
        public bool WasMigrationAlreadyRequested
        {
            get { return Invoke<bool>("WasMigrationAlreadyRequested"); }
        }

        public bool HasMigrationFailed
        {
            get { return Invoke<bool>("HasMigrationFailed"); }
        }

        public string AccountMigratedToComputerName
        {
            get { return Invoke<string>("AccountMigratedToComputerName"); }
        }

        public bool isAnyProtocolActivityInProgress()
        {
            return Invoke<bool>("isAnyProtocolActivityInProgress");
        }

        public CNSTransferStatus GetTransferStatus()
        {
            return Invoke<CNSTransferStatus>("GetTransferStatus");
        }

        public void CancelTransfer()
        {
            Invoke<object>("CancelTransfer");
        }

        public void IncludeBackupFile(string path)
        {
            Invoke<object>("IncludeBackupFile", "path", path);
        }

        public void ExcludeBackupFile(string path)
        {
            Invoke<object>("ExcludeBackupFile", "path", path);
        }

        public void IncludeBackupFolder(string path)
        {
            Invoke<object>("IncludeBackupFolder", "path", path);
        }

        public void ExcludeBackupFolder(string path)
        {
            Invoke<object>("ExcludeBackupFolder", "path", path);
        }

        public CNSBackupRule[] GetBackupRules()
        {
            return Invoke<CNSBackupRule[]>("GetBackupRules");
        }

        public bool StartBackup()
        {
            return Invoke<bool>("StartBackup");
        }

        public CNSBackupDates GetBackupDates()
        {
            return Invoke<CNSBackupDates>("GetBackupDates");
        }

        public CNSDirEntry[] GetRetrieveDirectory(string path)
        {
            // RetrieveExplorerService passes an empty string for a null path and treats a null
            // array as no entries; a missing result reads as null here.
            return Invoke<CNSDirEntry[]>("GetRetrieveDirectory", "path", path);
        }

        public void IncludeRestoreFile(string fileName, uint tDate)
        {
            Invoke<object>("IncludeRestoreFile", "fileName", fileName, "tDate", tDate);
        }

        public void ExcludeRestoreFile(string fileName, uint tDate)
        {
            Invoke<object>("ExcludeRestoreFile", "fileName", fileName, "tDate", tDate);
        }

        public void IncludeRestoreFolder(string folderName, uint tDate)
        {
            Invoke<object>("IncludeRestoreFolder", "folderName", folderName, "tDate", tDate);
        }

        /// <summary>
        /// Unlike the other three restore rule calls, this one sends no tDate.
        /// </summary>
        public void ExcludeRestoreFolder(string folderName)
        {
            Invoke<object>("ExcludeRestoreFolder", "folderName", folderName);
        }

        public void ClearRestoreSelections()
        {
            Invoke<object>("ClearRestoreSelections");
        }

        /// <summary>
        /// RetrieveService.SelectionCount reads nFilesSelected from this summary.
        /// </summary>
        public CNSSelectionStatus GetRestoreFileSelectionSummary()
        {
            return Invoke<CNSSelectionStatus>("GetRestoreFileSelectionSummary");
        }

        public void SetReplaceExisting(bool replaceExisting)
        {
            Invoke<object>("SetReplaceExisting", "replaceExisting", replaceExisting);
        }

        public void SetAlternateRestorePath(string path, bool preserveFolders)
        {
            Invoke<object>("SetAlternateRestorePath", "path", path, "preserveFolders", preserveFolders);
        }

        public void PrepareRetrieve()
        {
            // RetrieveService.ForcePrepareRetrieve wraps this call between its start and complete
            // events, and raises complete even when this call throws.
            Invoke<object>("PrepareRetrieve");
        }

        public bool IsRetrieveFileCacheValid()
        {
            return Invoke<bool>("IsRetrieveFileCacheValid");
        }

        public bool StartRetrieve()
        {
            return Invoke<bool>("StartRetrieve");
        }

        public CNSStrings GetCategories()
        {
            return Invoke<CNSStrings>("GetCategories");
        }

        public CNSFileSearchResults FindMatchingFiles(CNSFileSearchParams searchParams)
        {
            return Invoke<CNSFileSearchResults>("FindMatchingFiles", "searchParams", searchParams);
        }

        public CNSBackupSchedule GetBackupSchedule()
        {
            return Invoke<CNSBackupSchedule>("GetBackupSchedule");
        }

        public bool SetBackupSchedule(CNSBackupSchedule schedule)
        {
            return Invoke<bool>("SetBackupSchedule", "schedule", schedule);
        }

        public uint GetNextBackupTime()
        {
            // A missing result reads as 0.
            return Invoke<uint>("GetNextBackupTime");
        }

        public CNSNotificationSettings GetNotificationSettings()
        {
            return Invoke<CNSNotificationSettings>("GetNotificationSettings");
        }

        public void SetNotificationSettings(CNSNotificationSettings settings)
        {
            Invoke<object>("SetNotificationSettings", "settings", settings);
        }
    }
}
