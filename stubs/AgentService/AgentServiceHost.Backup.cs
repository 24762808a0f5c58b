// STAND-IN for AgentService.exe: the backup set (BackupSet.xml) and backing it up into the catalog:
// Catalog.xml lists each backed-up file with its versions and the backup dates, and
// Catalog/<file id>/<tdate> holds the copy of each version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.SOAP.Protocol;
using IxnoLia.UI.Source.UserLogs;
using IxnoLia.UI.Source.UserLogs.Adv;

namespace AgentServiceStandIn
{
    /// <summary>The backed-up catalog: its files and the backups, oldest first.</summary>
    public class Catalog
    {
        public uint NextFileId = 1;
        public List<CatalogFile> Files = new List<CatalogFile>();
        public List<CNSBackupDateStatus> Dates = new List<CNSBackupDateStatus>();
    }

    /// <summary>A backed-up file: its id, its original path and its versions, oldest first.</summary>
    public class CatalogFile
    {
        public uint Id;
        public string Path;
        public List<CatalogVersion> Versions = new List<CatalogVersion>();
    }

    /// <summary>A version of a file: the tdate of its backup, its size and its modified tdate.</summary>
    public class CatalogVersion
    {
        public uint TDate;
        public ulong Size;
        public uint MDate;
    }

    public partial class AgentServiceHost
    {
        private const string BackupSetFile = "BackupSet.xml";
        private const string CatalogFileName = "Catalog.xml";

        public void IncludeBackupFile(string path) => SetBackupRule(path, false, true);

        public void ExcludeBackupFile(string path) => SetBackupRule(path, false, false);

        public void IncludeBackupFolder(string path) => SetBackupRule(path, true, true);

        public void ExcludeBackupFolder(string path) => SetBackupRule(path, true, false);

        public CNSBackupRule[] GetBackupRules()
        {
            lock (_lock)
            {
                return Load<List<CNSBackupRule>>(BackupSetFile).ToArray();
            }
        }

        public CNSBackupDates GetBackupDates()
        {
            lock (_lock)
            {
                return new CNSBackupDates { dateArray = Load<Catalog>(CatalogFileName).Dates.ToArray() };
            }
        }

        public bool StartBackup() => StartTransfer(SOAPLOGINTYPE.UPLOAD, Backup);

        private void SetBackupRule(string path, bool folder, bool include)
        {
            Update<List<CNSBackupRule>>(BackupSetFile, rules =>
            {
                rules.RemoveAll(rule => rule.path == path);
                rules.Add(new CNSBackupRule { path = path, bFolder = folder, bInclude = include });
            });
        }

        private string VersionPath(uint fileId, uint tDate) => Path.Combine(_dataFolder, "Catalog", fileId.ToString(), tDate.ToString());

        /// <summary>
        /// The files of the backup set: those the included rules name or hold, less those whose
        /// nearest rule excludes them. An included path that is gone is warned about.
        /// </summary>
        private static List<FileInfo> BackupSetFiles(List<CNSBackupRule> rules, LogEventWarningsTag warnings)
        {
            var files = new List<FileInfo>();
            foreach (CNSBackupRule rule in rules.Where(rule => rule.bInclude))
            {
                if (rule.bFolder ? !Directory.Exists(rule.path) : !File.Exists(rule.path))
                {
                    warnings.Warnings.Add(new LogEventWarningTag { WarningDate = DateTime.Now, Description = rule.path + " was not found and was skipped." });
                }
                else if (rule.bFolder)
                {
                    files.AddRange(new DirectoryInfo(rule.path).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }));
                }
                else
                {
                    files.Add(new FileInfo(rule.path));
                }
            }
            return files.GroupBy(file => file.FullName).Select(same => same.First())
                .Where(file => rules.Where(rule => rule.path == file.FullName || (rule.bFolder && file.FullName.StartsWith(WithSeparator(rule.path), StringComparison.Ordinal)))
                    .OrderByDescending(rule => rule.path.Length).First().bInclude)
                .ToList();
        }

        /// <summary>
        /// Copies each file of the set that is new or changed since its last version into the
        /// catalog as a version of this backup's tdate, then logs a Backup event (a failed one when
        /// the account has expired).
        /// </summary>
        private void Backup()
        {
            DateTime start = DateTime.Now;
            LogEventDetails details = NewDetails();
            if (RefusedAsExpired("Backup", start, details))
            {
                return;
            }
            List<CNSBackupRule> rules;
            Catalog catalog;
            lock (_lock)
            {
                rules = Load<List<CNSBackupRule>>(BackupSetFile);
                catalog = Load<Catalog>(CatalogFileName);
            }
            List<FileInfo> set = BackupSetFiles(rules, details.Warnings);
            var needed = set.Where(file =>
            {
                CatalogVersion last = catalog.Files.FirstOrDefault(known => known.Path == file.FullName)?.Versions.LastOrDefault();
                return last == null || last.Size != (ulong)file.Length || last.MDate != (uint)TdateConverter.ToTdate(file.LastWriteTimeUtc);
            }).ToList();
            uint tDate = Math.Max((uint)TdateConverter.ToTdate(start), catalog.Dates.Select(date => date.date + 1).LastOrDefault());
            CountToTransfer((ulong)needed.Count, (ulong)needed.Sum(file => file.Length));

            long sentBytes = 0;
            bool cancelled = false;
            foreach (FileInfo file in needed)
            {
                CatalogFile entry = catalog.Files.FirstOrDefault(known => known.Path == file.FullName);
                if (entry == null)
                {
                    entry = new CatalogFile { Id = catalog.NextFileId++, Path = file.FullName };
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(VersionPath(entry.Id, tDate)));
                    var version = new CatalogVersion { TDate = tDate, Size = (ulong)file.Length, MDate = (uint)TdateConverter.ToTdate(file.LastWriteTimeUtc) };
                    Transfer(file.FullName, VersionPath(entry.Id, tDate), file.FullName);
                    entry.Versions.Add(version);
                    if (!catalog.Files.Contains(entry))
                    {
                        catalog.Files.Add(entry);
                    }
                    sentBytes += file.Length;
                    details.AdditionalDetails.Files.Add(Handled(file.FullName, file.Length));
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    break;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    details.Errors.Errors.Add(new LogEventErrorTag { ErrorDate = DateTime.Now, Description = "Could not back up " + file.FullName + ": " + e.Message });
                }
            }

            int sent = details.AdditionalDetails.Files.Count;
            int failed = details.Errors.Errors.Count;
            string outcome = "Backup completed successfully.";
            var image = LogEvent.OutcomeImageType.Pass;
            BACKUPSTATUS status = BACKUPSTATUS.CBS_COMPLETE;
            if (cancelled)
            {
                outcome = "Backup was cancelled.";
                image = LogEvent.OutcomeImageType.Warning;
                status = BACKUPSTATUS.CBS_FAILED_WITH_FILES;
            }
            else if (failed > 0)
            {
                outcome = sent > 0 ? "Backup completed with errors: " + failed + " files were not backed up." : "Backup failed: no file could be backed up.";
                image = sent > 0 ? LogEvent.OutcomeImageType.Warning : LogEvent.OutcomeImageType.Fail;
                status = sent > 0 ? BACKUPSTATUS.CBS_FAILED_WITH_FILES : BACKUPSTATUS.CBS_FAILED;
            }
            if (!cancelled || sent > 0)
            {
                catalog.Dates.Add(new CNSBackupDateStatus { date = tDate, status = status });
            }
            TimeSpan time = DateTime.Now - start;
            details.Summary.Items.AddRange(new[]
            {
                Line("1216499284", "Total time: {0} hours {1} minutes {2} seconds", (int)time.TotalHours, time.Minutes, time.Seconds),
                Line("1216499512", "Files in the backup set: {0} ({1} bytes)", set.Count, set.Sum(file => file.Length)),
                Line("1216499252", "Files that needed backing up: {0}", needed.Count),
                Line("1216499505", "Files backed up: {0}", sent),
                Line("1216499506", "Files not backed up: {0}", needed.Count - sent),
                Line("1216499254", "Size of files backed up: {0} bytes", sentBytes),
                Line("1216499510", "Size after optimization: {0} bytes", sentBytes),
                Line("1216499256", "Size of data sent: {0} bytes", sentBytes),
            });
            lock (_lock)
            {
                Save(CatalogFileName, catalog);
                Update<RestoreState>(RestoreStateFile, state => state.CacheValid = false);
                LogTransfer("Backup", start, outcome, image, details);
            }
        }
    }
}
