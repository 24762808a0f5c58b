using System;
using System.Collections.Generic;
using System.Linq;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Source.Selection
{
    /// <summary>
    /// What the user has picked in an explorer: files (by version), folders, libraries and users,
    /// each included or excluded. Each change raises its event, which the explorer's owner hands on
    /// to the agent service; an entry is selected when its nearest rule includes it.
    /// </summary>
    public class FileSelectionList
    {
        private readonly Dictionary<string, bool> _files = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _folders = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public event Action<string, uint> FileAdded;
        public event Action<string, uint> FileRemoved;
        public event Action<string> FolderAdded;
        public event Action<string> FolderRemoved;
        public event Action<string> LibraryAdded;
        public event Action<string> LibraryRemoved;
        public event Action<string> UserAdded;
        public event Action<string> UserRemoved;

        public void AddFile(string path, uint tDate)
        {
            _files[FileUtil.PathAppendTDate(path, tDate)] = true;
            Raise(FileAdded, path, tDate);
        }

        public void RemoveFile(string path, uint tDate)
        {
            _files[FileUtil.PathAppendTDate(path, tDate)] = false;
            Raise(FileRemoved, path, tDate);
        }

        public void AddFolder(string path)
        {
            _folders[path] = true;
            Raise(FolderAdded, path);
        }

        public void RemoveFolder(string path)
        {
            _folders[path] = false;
            Raise(FolderRemoved, path);
        }

        public void AddLibrary(string path)
        {
            _folders[path] = true;
            Raise(LibraryAdded, path);
        }

        public void RemoveLibrary(string path)
        {
            _folders[path] = false;
            Raise(LibraryRemoved, path);
        }

        public void AddUser(string path)
        {
            _folders[path] = true;
            Raise(UserAdded, path);
        }

        public void RemoveUser(string path)
        {
            _folders[path] = false;
            Raise(UserRemoved, path);
        }

        /// <summary>Takes in a rule the agent already holds, without raising an event.</summary>
        public void Load(string path, bool folder, bool include)
        {
            (folder ? _folders : _files)[folder ? path : FileUtil.PathAppendTDate(path, 0)] = include;
        }

        /// <summary>Forgets every rule, without raising an event.</summary>
        public void Clear()
        {
            _files.Clear();
            _folders.Clear();
        }

        /// <summary>Whether an entry is selected: its own file rule, else the nearest folder rule at or above it (a file's newest version only).</summary>
        public bool IsSelected(DirInfo entry)
        {
            bool include;
            if (entry.IsFile && _files.TryGetValue(FileUtil.PathAppendTDate(entry.Path, entry.TDate), out include))
            {
                return include;
            }
            return !entry.IsOlderVersion && _folders.Where(rule => FileUtil.IsSameOrBelow(entry.Path, rule.Key))
                .OrderByDescending(rule => rule.Key.Length).Select(rule => rule.Value).FirstOrDefault();
        }

        private static void Raise(Action<string> handler, string path)
        {
            if (handler != null)
            {
                handler(path);
            }
        }

        private static void Raise(Action<string, uint> handler, string path, uint tDate)
        {
            if (handler != null)
            {
                handler(path, tDate);
            }
        }
    }
}
