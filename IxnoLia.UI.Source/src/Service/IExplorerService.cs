using System.Collections.Generic;
using IxnoLia.UI.Source.Selection;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// What an explorer browses: this computer (backup) or the backed-up catalog (restore).
    /// </summary>
    public interface IExplorerService
    {
        /// <summary>The folders and files (or file versions) of a folder; the roots for an empty path.</summary>
        IList<DirInfo> GetDirectory(string path);

        /// <summary>Takes into the list the selections the agent already holds.</summary>
        void LoadSelections(FileSelectionList selections);
    }
}
