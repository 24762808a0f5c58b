// STAND-IN for AgentService.exe: browsing the catalog, the restore selections and options
// (RestoreState.xml), and restoring the selected versions from the catalog.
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
    /// <summary>The restore selections and options, and whether the retrieve file cache is current.</summary>
    public class RestoreState
    {
        public List<RestoreRule> Rules = new List<RestoreRule>();
        public bool ReplaceExisting;
        public string AlternatePath;
        public bool PreserveFolders;
        public bool CacheValid;
    }

    /// <summary>A file version, or a folder as of a tdate, included or excluded.</summary>
    public class RestoreRule
    {
        public string Path;
        public uint TDate;
        public bool Folder;
        public bool Include;
    }

    public partial class AgentServiceHost
    {
        private const string RestoreStateFile = "RestoreState.xml";

        public CNSDirEntry[] GetRetrieveDirectory(string path)
        {
            Catalog catalog;
            lock (_lock)
            {
                catalog = Load<Catalog>(CatalogFileName);
            }
            if (string.IsNullOrEmpty(path))
            {
                return catalog.Files.Select(file => Path.GetPathRoot(file.Path)).Distinct()
                    .Select(root => new CNSDirEntry { path = root, name = root, dirType = CNSDirEntry.Folder }).ToArray();
            }
            string prefix = WithSeparator(path);
            var folders = new SortedSet<string>(StringComparer.Ordinal);
            var files = new List<CNSDirEntry>();
            foreach (CatalogFile file in catalog.Files.Where(file => file.Path.StartsWith(prefix, StringComparison.Ordinal)))
            {
                string rest = file.Path.Substring(prefix.Length);
                int separator = rest.IndexOf(Path.DirectorySeparatorChar);
                if (separator >= 0)
                {
                    folders.Add(rest.Substring(0, separator));
                    continue;
                }
                files.AddRange(Enumerable.Reverse(file.Versions).Select(version => new CNSDirEntry
                {
                    path = file.Path, name = rest, dirType = CNSDirEntry.File, size = version.Size, mDate = version.MDate, tDate = version.TDate, fileId = file.Id
                }));
            }
            return folders.Select(folder => new CNSDirEntry { path = prefix + folder, name = folder, dirType = CNSDirEntry.Folder })
                .Concat(files.OrderBy(file => file.name, StringComparer.Ordinal)).ToArray();
        }

        public void IncludeRestoreFile(string fileName, uint tDate) => SetRestoreRule(fileName, tDate, false, true);

        public void ExcludeRestoreFile(string fileName, uint tDate) => SetRestoreRule(fileName, tDate, false, false);

        public void IncludeRestoreFolder(string folderName, uint tDate) => SetRestoreRule(folderName, tDate, true, true);

        public void ExcludeRestoreFolder(string folderName) => SetRestoreRule(folderName, 0, true, false);

        public void ClearRestoreSelections() => Update<RestoreState>(RestoreStateFile, state => state.Rules.Clear());

        public CNSSelectionStatus GetRestoreFileSelectionSummary()
        {
            lock (_lock)
            {
                var selected = SelectedVersions(Load<Catalog>(CatalogFileName), Load<RestoreState>(RestoreStateFile));
                return new CNSSelectionStatus
                {
                    nFilesSelected = (ulong)selected.Count,
                    nSizeSelected = (ulong)selected.Sum(pick => (decimal)pick.Version.Size)
                };
            }
        }

        public void SetReplaceExisting(bool replaceExisting) => Update<RestoreState>(RestoreStateFile, state => state.ReplaceExisting = replaceExisting);

        public void SetAlternateRestorePath(string path, bool preserveFolders)
        {
            Update<RestoreState>(RestoreStateFile, state =>
            {
                state.AlternatePath = path;
                state.PreserveFolders = preserveFolders;
            });
        }

        /// <summary>Clears the selections, resets the restore options to the original place, without overwriting, and marks the cache current.</summary>
        public void PrepareRetrieve()
        {
            Update<RestoreState>(RestoreStateFile, state =>
            {
                state.Rules.Clear();
                state.ReplaceExisting = false;
                state.AlternatePath = null;
                state.CacheValid = true;
            });
        }

        public bool IsRetrieveFileCacheValid()
        {
            lock (_lock)
            {
                return Load<RestoreState>(RestoreStateFile).CacheValid;
            }
        }

        public bool StartRetrieve()
        {
            lock (_lock)
            {
                if (SelectedVersions(Load<Catalog>(CatalogFileName), Load<RestoreState>(RestoreStateFile)).Count == 0)
                {
                    return false;
                }
                return StartTransfer(SOAPLOGINTYPE.RECOVER_FILE, Retrieve);
            }
        }

        private void SetRestoreRule(string path, uint tDate, bool folder, bool include)
        {
            Update<RestoreState>(RestoreStateFile, state =>
            {
                state.Rules.RemoveAll(rule => rule.Path == path && rule.Folder == folder && (folder || rule.TDate == tDate));
                state.Rules.Add(new RestoreRule { Path = path, TDate = tDate, Folder = folder, Include = include });
            });
        }

        /// <summary>
        /// The versions selected: those included by name and date, and the latest version of each
        /// file whose nearest folder rule includes it as of a tdate it was backed up at or after;
        /// less the versions excluded by name and date.
        /// </summary>
        private static List<(CatalogFile File, CatalogVersion Version)> SelectedVersions(Catalog catalog, RestoreState state)
        {
            var selected = new List<(CatalogFile, CatalogVersion)>();
            foreach (CatalogFile file in catalog.Files)
            {
                bool Ruled(CatalogVersion version, bool include) =>
                    state.Rules.Any(rule => !rule.Folder && rule.Include == include && rule.Path == file.Path && rule.TDate == version.TDate);
                List<CatalogVersion> versions = file.Versions.Where(version => Ruled(version, true)).ToList();
                RestoreRule folder = state.Rules.Where(rule => rule.Folder && file.Path.StartsWith(WithSeparator(rule.Path), StringComparison.Ordinal))
                    .OrderByDescending(rule => rule.Path.Length).FirstOrDefault();
                CatalogVersion latest = file.Versions.LastOrDefault();
                if (folder != null && folder.Include && latest != null && latest.TDate >= folder.TDate && !versions.Contains(latest))
                {
                    versions.Add(latest);
                }
                selected.AddRange(versions.Where(version => !Ruled(version, false)).Select(version => (file, version)));
            }
            return selected;
        }

        /// <summary>
        /// Where a file is restored: its own path, or the alternate folder, below it along the
        /// file's folders (less its root) when they are preserved.
        /// </summary>
        private static string RestoreTarget(RestoreState state, string original)
        {
            if (string.IsNullOrEmpty(state.AlternatePath))
            {
                return original;
            }
            return state.PreserveFolders
                ? Path.Combine(state.AlternatePath, original.Substring(Path.GetPathRoot(original).Length))
                : Path.Combine(state.AlternatePath, Path.GetFileName(original));
        }

        /// <summary>The first free name of the form "name (n).ext" beside a file.</summary>
        private static string DuplicateName(string path)
        {
            for (int n = 1; ; n++)
            {
                string candidate = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + " (" + n + ")" + Path.GetExtension(path));
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Copies each selected version from the catalog to its target, overwriting an existing file
        /// or restoring beside it under a new name, with its modified time; then logs a Retrieve event
        /// (a failed one when the account has expired).
        /// </summary>
        private void Retrieve()
        {
            DateTime start = DateTime.Now;
            LogEventDetails details = NewDetails();
            if (RefusedAsExpired("Retrieve", start, details))
            {
                return;
            }
            RestoreState state;
            List<(CatalogFile File, CatalogVersion Version)> selected;
            lock (_lock)
            {
                state = Load<RestoreState>(RestoreStateFile);
                selected = SelectedVersions(Load<Catalog>(CatalogFileName), state);
            }
            CountToTransfer((ulong)selected.Count, (ulong)selected.Sum(pick => (decimal)pick.Version.Size));
            long bytes = 0;
            bool cancelled = false;
            foreach (var (file, version) in selected)
            {
                string target = RestoreTarget(state, file.Path);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target) && !state.ReplaceExisting)
                    {
                        target = DuplicateName(target);
                    }
                    Transfer(VersionPath(file.Id, version.TDate), target, target);
                    File.SetLastWriteTimeUtc(target, TdateConverter.FromTdate(version.MDate));
                    bytes += (long)version.Size;
                    details.AdditionalDetails.Files.Add(Handled(target, (long)version.Size));
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    break;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    details.Errors.Errors.Add(new LogEventErrorTag { ErrorDate = DateTime.Now, Description = "Could not retrieve " + target + ": " + e.Message });
                }
            }

            int restored = details.AdditionalDetails.Files.Count;
            int failed = details.Errors.Errors.Count;
            string outcome = "Retrieve completed successfully.";
            var image = LogEvent.OutcomeImageType.Pass;
            if (cancelled)
            {
                outcome = "Retrieve was cancelled.";
                image = LogEvent.OutcomeImageType.Warning;
            }
            else if (failed > 0)
            {
                outcome = restored > 0 ? "Retrieve completed with errors: " + failed + " files were not retrieved." : "Retrieve failed: no file could be retrieved.";
                image = restored > 0 ? LogEvent.OutcomeImageType.Warning : LogEvent.OutcomeImageType.Fail;
            }
            details.Summary.Items.Add(Line("1195514512", "Files retrieved: {0} of {1}", restored, selected.Count));
            details.Summary.Items.Add(Line("1195514514", "Size of files transmitted: {0} bytes ({1} bytes expanded)", bytes, bytes));
            LogTransfer("Retrieve", start, outcome, image, details);
        }
    }
}
