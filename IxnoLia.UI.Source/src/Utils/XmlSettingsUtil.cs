using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// Reads values from the agent's XML settings files in ApplicationInfo.ApplicationDataPath.
    /// </summary>
    public static class XmlSettingsUtil
    {
        public const string ConnectionInfoFileName = "ConnectionInfo.xml";
        public const string UserPrefsFileName = "UserPrefs.xml";
        public const string UnknownAccountNumber = "00000-00000";

        /// <summary>
        /// The account number from ConnectionInfo.xml, or "00000-00000" when it is absent.
        /// </summary>
        public static string GetAccountNumber()
        {
            return ReadValue(ConnectionInfoFileName, "AccountNumber") ?? UnknownAccountNumber;
        }

        /// <summary>
        /// The agent version from UserPrefs.xml, or null when it is absent.
        /// </summary>
        public static string GetVersion()
        {
            return ReadValue(UserPrefsFileName, "Version");
        }

        /// <summary>
        /// The text of the first element of that name in a settings file, or null when the file
        /// or the element is missing or the file cannot be read.
        /// </summary>
        private static string ReadValue(string fileName, string elementName)
        {
            string path = Path.Combine(ApplicationInfo.ApplicationDataPath, fileName);
            try
            {
                var element = XDocument.Load(path).Descendants(elementName).FirstOrDefault();
                return string.IsNullOrEmpty(element?.Value) ? null : element.Value.Trim();
            }
            catch (System.Exception e) when (e is IOException || e is System.Xml.XmlException || e is System.UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
