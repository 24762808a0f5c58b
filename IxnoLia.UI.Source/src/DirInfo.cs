namespace IxnoLia.UI.Source
{
    /// <summary>
    /// An entry the explorer shows: a folder, a file (backup), a version of a file (restore: one
    /// entry per version), or in the restore catalog a user's profile folder or one of its libraries.
    /// </summary>
    public class DirInfo
    {
        public const uint Folder = CNSDirEntry.Folder;
        public const uint File = CNSDirEntry.File;
        public const uint User = 3;
        public const uint Library = 4;

        /// <summary>The full path; empty for the computer (the roots).</summary>
        public string Path { get; set; }

        public string Name { get; set; }

        public uint DirType { get; set; }

        public ulong Size { get; set; }

        /// <summary>The tdate the file was modified.</summary>
        public uint MDate { get; set; }

        /// <summary>The tdate of the backup of this version; 0 for a file on this computer.</summary>
        public uint TDate { get; set; }

        /// <summary>Whether the same listing holds a newer version of this file (restore).</summary>
        public bool IsOlderVersion { get; set; }

        public bool IsFile
        {
            get { return DirType == File; }
        }
    }
}
