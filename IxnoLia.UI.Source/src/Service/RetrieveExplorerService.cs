using System.Collections.Generic;
using System.Linq;
using IxnoLia.UI.Source.Selection;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// Browses the backed-up catalog: folders and every version of each file.
    /// </summary>
    public class RetrieveExplorerService : IExplorerService
    {
        public IList<DirInfo> GetDirectory(string path)
        {
            CNSDirEntry[] entries = SoapAgentServiceApi.GetInstance().GetRetrieveDirectory(path ?? string.Empty) ?? new CNSDirEntry[0];
            return entries.Select(entry => new DirInfo
            {
                Path = entry.path,
                Name = entry.name,
                DirType = entry.dirType == CNSDirEntry.File ? DirInfo.File : ExplorerServiceHelper.FolderType(entry.path),
                Size = entry.size,
                MDate = entry.mDate,
                TDate = entry.tDate,
                IsOlderVersion = entries.Any(other => other.path == entry.path && other.tDate > entry.tDate)
            }).ToList();
        }

        /// <summary>The restore selections start empty: the agent clears them when a retrieve is prepared.</summary>
        public void LoadSelections(FileSelectionList selections)
        {
        }
    }
}
