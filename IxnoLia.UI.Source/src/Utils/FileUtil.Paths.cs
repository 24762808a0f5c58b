using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// Path helpers of the explorer and the restore.
    /// </summary>
    public static partial class FileUtil
    {
        /// <summary>The longest path Windows programs accept (MAX_PATH less its terminating null).</summary>
        private const int MaxPathLength = 259;

        private static readonly char[] Separators = { '\\', '/' };

        /// <summary>The roots of this computer's local (not network) drives.</summary>
        public static IList<string> GetDrives()
        {
            return DriveInfo.GetDrives().Where(drive => drive.DriveType != DriveType.Network).Select(drive => drive.Name).ToList();
        }

        /// <summary>Whether the drive (root) of a path is one of the drives.</summary>
        public static bool DriveExist(string path, IList<string> drives)
        {
            string root = Path.GetPathRoot(path);
            return !string.IsNullOrEmpty(root) && drives.Any(drive => string.Equals(drive, root, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsPathTooLong(string path)
        {
            return path.Length > MaxPathLength;
        }

        /// <summary>The key of one version of a file: "path|tdate".</summary>
        public static string PathAppendTDate(string path, uint tDate)
        {
            return string.Format("{0}|{1}", path, tDate);
        }

        /// <summary>A file's full path from its folder and its name (with or without a leading separator).</summary>
        public static string Combine(string path, string name)
        {
            return path.TrimEnd(Separators) + Path.DirectorySeparatorChar + name.TrimStart(Separators);
        }

        /// <summary>The full path of a version of a file; the version (tDate) is kept apart from it.</summary>
        public static string Combine(string path, string name, uint tDate)
        {
            return Combine(path, name);
        }

        /// <summary>Whether path is folder itself or lies below it.</summary>
        public static bool IsSameOrBelow(string path, string folder)
        {
            string trimmed = folder.TrimEnd(Separators);
            return path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)
                && (path.Length == trimmed.Length || Array.IndexOf(Separators, path[trimmed.Length]) >= 0);
        }
    }
}
