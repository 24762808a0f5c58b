using System;
using System.IO;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// File and version helpers.
    /// </summary>
    public static partial class FileUtil
    {
        /// <summary>
        /// Whether a file can be created (and deleted) in the folder.
        /// </summary>
        public static bool HasWriteAccessToFolder(string folder)
        {
            string probe = Path.Combine(folder, Path.GetRandomFileName());
            try
            {
                using (File.Create(probe, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Less than 0 when first is older than second, 0 when they are the same, more than 0 when it
        /// is newer; null counts as older than any version.
        /// </summary>
        public static int CompareVersions(Version first, Version second)
        {
            if (first == null)
            {
                return second == null ? 0 : -1;
            }
            return first.CompareTo(second);
        }
    }
}
