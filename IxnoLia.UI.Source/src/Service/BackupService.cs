using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxnoLia.UI.Source.Selection;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// The client's side of a backup: scanning this computer for the files of the backup set the
    /// agent holds (their number and size), and cancelling a running backup.
    /// </summary>
    public class BackupService
    {
        private const int FilesPerProgress = 500;

        private static readonly BackupService _instance = new BackupService();

        private readonly object _lock = new object();

        /// <summary>A scan has started.</summary>
        public event Action OnStart;

        /// <summary>A scan goes on (raised every few hundred files).</summary>
        public event Action OnProgress;

        /// <summary>A scan has ended; true when the explorer should go back to its base view.</summary>
        public event Action<bool> OnScanComplete;

        public static BackupService Instance
        {
            get { return _instance; }
        }

        public bool IsScanning { get; private set; }

        /// <summary>The number of files of the backup set at the last scan.</summary>
        public ulong SetFileCount { get; private set; }

        /// <summary>The size of the backup set in bytes at the last scan.</summary>
        public ulong SetSize { get; private set; }

        /// <summary>Starts a scan of the backup set on a thread of its own, unless one runs.</summary>
        public void StartScan(bool refreshToBase)
        {
            lock (_lock)
            {
                if (IsScanning)
                {
                    return;
                }
                IsScanning = true;
            }
            ThreadPool.QueueUserWorkItem(state => Scan(refreshToBase));
        }

        /// <summary>Scans the backup set: the files the agent's rules include.</summary>
        private void Scan(bool refreshToBase)
        {
            try
            {
                Raise(OnStart);
                var rules = new FileSelectionList();
                CNSBackupRule[] agentRules = SoapAgentServiceApi.GetInstance().GetBackupRules() ?? new CNSBackupRule[0];
                foreach (CNSBackupRule rule in agentRules)
                {
                    rules.Load(rule.path, rule.bFolder, rule.bInclude);
                }
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ulong size = 0;
                foreach (CNSBackupRule rule in agentRules)
                {
                    if (!rule.bInclude)
                    {
                        continue;
                    }
                    IEnumerable<string> files = rule.bFolder
                        ? (Directory.Exists(rule.path) ? Directory.EnumerateFiles(rule.path, "*", SearchOption.AllDirectories) : new string[0])
                        : (File.Exists(rule.path) ? new[] { rule.path } : new string[0]);
                    foreach (string file in files)
                    {
                        if (rules.IsSelected(new DirInfo { Path = file, DirType = DirInfo.File }) && seen.Add(file))
                        {
                            size += (ulong)new FileInfo(file).Length;
                            if (seen.Count % FilesPerProgress == 0)
                            {
                                Raise(OnProgress);
                            }
                        }
                    }
                }
                SetFileCount = (ulong)seen.Count;
                SetSize = size;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                log4net.LogManager.GetLogger(typeof(BackupService)).Warn("The backup set scan stopped: " + e.Message);
            }
            finally
            {
                IsScanning = false;
                Action<bool> complete = OnScanComplete;
                if (complete != null)
                {
                    complete(refreshToBase);
                }
            }
        }

        /// <summary>Cancels the backup the agent is running.</summary>
        public void CancelBackup()
        {
            SoapAgentServiceApi.GetInstance().CancelTransfer();
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
            {
                handler();
            }
        }
    }
}
