/*
 * Gives the backup explorer its view of this computer's drives, folders and files, and fills a
 * FileSelectionList with the backup rules the agent already holds, so the tree shows what is in
 * the set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxnoLia.UI.Source.Selection;
using IxnoLia.UI.Source.SOAP.Protocol;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// Browses this computer's drives, folders and files, with the backup set the agent holds.
    /// </summary>
    public class BackupExplorerService : IExplorerService
    {
        public IList<DirInfo> GetDirectory(string path)
        {
            // A null or empty path is the top level: one folder entry per logical drive, named by
            // its root.
            if (string.IsNullOrEmpty(path))
            {
                return Environment.GetLogicalDrives().Select(drive => new DirInfo { Path = drive, Name = drive, DirType = DirInfo.Folder }).ToList();
            }
            try
            {
                var folder = new DirectoryInfo(path);
                // Folders come first, then files, each sorted by name ignoring case; a file's
                // MDate is its last write time as a tdate.
                return folder.GetDirectories().OrderBy(sub => sub.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(sub => new DirInfo { Path = sub.FullName, Name = sub.Name, DirType = DirInfo.Folder })
                    .Concat(folder.GetFiles().OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(file => new DirInfo
                        {
                            Path = file.FullName, Name = file.Name, DirType = DirInfo.File, Size = (ulong)file.Length,
                            MDate = (uint)TdateConverter.ToTdate(file.LastWriteTimeUtc)
                        })).ToList();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A folder that cannot be read or is gone shows as empty instead of failing.
                return new List<DirInfo>();
            }
        }

        public void LoadSelections(FileSelectionList selections)
        {
            // No rule array from the agent counts as no rules; Load raises no event, so nothing is
            // sent back to the agent.
            foreach (CNSBackupRule rule in SoapAgentServiceApi.GetInstance().GetBackupRules() ?? new CNSBackupRule[0])
            {
                selections.Load(rule.path, rule.bFolder, rule.bInclude);
            }
        }
    }
}
