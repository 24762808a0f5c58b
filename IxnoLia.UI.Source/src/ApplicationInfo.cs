using System;
using System.IO;

namespace IxnoLia.UI.Source
{
    /// <summary>
    /// Where the agent keeps its data.
    /// </summary>
    public static class ApplicationInfo
    {
        /// <summary>
        /// The agent's data folder (ConnectionInfo.xml, UserPrefs.xml, the registration files).
        /// </summary>
        public static string ApplicationDataPath
        {
            get
            {
                string path = Properties.Settings.Default.ApplicationDataPath;
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autonomy", "Connected Backup")
                    : path;
            }
        }
    }
}
