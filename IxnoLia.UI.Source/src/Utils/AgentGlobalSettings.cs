using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// State the programs share about this computer's agent (registration, migration, first start,
    /// free trial offer), kept in AgentGlobalSettings.xml of the agent's data folder: each value is
    /// read from the file and written to it at once.
    /// </summary>
    public static class AgentGlobalSettings
    {
        public const string FileName = "AgentGlobalSettings.xml";

        private static readonly object FileLock = new object();

        /// <summary>The registration program activated the agent.</summary>
        public static bool IsRegistrationComplete
        {
            get { return Get("IsRegistrationComplete", false); }
            set { Set("IsRegistrationComplete", value); }
        }

        /// <summary>The agent's window has not yet been shown after registration.</summary>
        public static bool FirstTimeLoadingUI
        {
            get { return Get("FirstTimeLoadingUI", true); }
            set { Set("FirstTimeLoadingUI", value); }
        }

        public static bool MigrationStatusDisplayed
        {
            get { return Get("MigrationStatusDisplayed", false); }
            set { Set("MigrationStatusDisplayed", value); }
        }

        /// <summary>The account moved to another computer; this one no longer backs it up.</summary>
        public static bool IsAccountMigratedAway
        {
            get { return Get("IsAccountMigratedAway", false); }
            set { Set("IsAccountMigratedAway", value); }
        }

        public static string AccountMigratedNewMachineName
        {
            get { return Get("AccountMigratedNewMachineName", string.Empty); }
            set { Set("AccountMigratedNewMachineName", value); }
        }

        public static bool ShowOfferHeader
        {
            get { return Get("ShowOfferHeader", true); }
            set { Set("ShowOfferHeader", value); }
        }

        public static bool RemoveOfferHeaderBecauseSubscriptionActive
        {
            get { return Get("RemoveOfferHeaderBecauseSubscriptionActive", false); }
            set { Set("RemoveOfferHeaderBecauseSubscriptionActive", value); }
        }

        /// <summary>When the free trial was last asked for; DateTime.MinValue when never.</summary>
        public static DateTime LastTrialCheck
        {
            get { return Get("LastTrialCheck", DateTime.MinValue); }
            set { Set("LastTrialCheck", value); }
        }

        public static DateTime TrialStartDate
        {
            get { return Get("TrialStartDate", DateTime.MinValue); }
            set { Set("TrialStartDate", value); }
        }

        public static DateTime TrialEndDate
        {
            get { return Get("TrialEndDate", DateTime.MinValue); }
            set { Set("TrialEndDate", value); }
        }

        private static string FilePath
        {
            get { return Path.Combine(ApplicationInfo.ApplicationDataPath, FileName); }
        }

        private static T Get<T>(string name, T defaultValue)
        {
            lock (FileLock)
            {
                XElement element = File.Exists(FilePath) ? XDocument.Load(FilePath).Root.Element(name) : null;
                return element == null ? defaultValue : typeof(T) == typeof(DateTime) ? (T)(object)(DateTime)element : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        private static void Set<T>(string name, T value)
        {
            lock (FileLock)
            {
                XDocument document = File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("AgentGlobalSettings"));
                document.Root.SetElementValue(name, value);
                Directory.CreateDirectory(ApplicationInfo.ApplicationDataPath);
                document.Save(FilePath);
            }
        }
    }
}
