using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// Users and libraries in the catalog: a folder in a folder named Users (below a root) is a
    /// user's profile; its Documents, Music, Pictures and Videos folders are the user's libraries.
    /// </summary>
    public static class ExplorerServiceHelper
    {
        private static readonly string[] Libraries = { "Documents", "Music", "Pictures", "Videos" };

        /// <summary>The type of a catalog folder: user, library or plain folder.</summary>
        public static uint FolderType(string path)
        {
            string parent = Path.GetDirectoryName(path.TrimEnd('\\', '/'));
            if (parent != null && IsUser(parent) && Libraries.Contains(Path.GetFileName(path.TrimEnd('\\', '/')), StringComparer.OrdinalIgnoreCase))
            {
                return DirInfo.Library;
            }
            return IsUser(path) ? DirInfo.User : DirInfo.Folder;
        }

        /// <summary>What selecting a library selects: its folders and the latest version of each of its files.</summary>
        public static ObservableCollection<DirInfo> GetUserLibraryFolder(IExplorerService service, string libraryPath)
        {
            return new ObservableCollection<DirInfo>(service.GetDirectory(libraryPath).GroupBy(entry => entry.Path).Select(versions => versions.First()));
        }

        /// <summary>What selecting a user selects: the contents of each of the user's libraries.</summary>
        public static ObservableCollection<DirInfo> GetUserLibrariesAndContents(IExplorerService service, string userPath)
        {
            return new ObservableCollection<DirInfo>(service.GetDirectory(userPath).Where(entry => entry.DirType == DirInfo.Library)
                .SelectMany(library => GetUserLibraryFolder(service, library.Path)));
        }

        private static bool IsUser(string path)
        {
            string parent = Path.GetDirectoryName(path.TrimEnd('\\', '/'));
            return parent != null && string.Equals(Path.GetFileName(parent), "Users", StringComparison.OrdinalIgnoreCase)
                && Path.GetDirectoryName(parent) == Path.GetPathRoot(parent);
        }
    }
}
