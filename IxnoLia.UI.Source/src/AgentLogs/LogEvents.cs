using System.IO;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Source.AgentLogs
{
    /// <summary>
    /// Writes the heading lines of a log dump: the agent version and the account.
    /// </summary>
    public class LogEvents
    {
        private readonly TextWriter _writer;

        public LogEvents(TextWriter writer)
        {
            _writer = writer;
        }

        /// <summary>
        /// The agent version from UserPrefs.xml, "unknown" when it is absent.
        /// </summary>
        public void ShowVersion()
        {
            _writer.WriteLine("Agent version: " + (XmlSettingsUtil.GetVersion() ?? "unknown"));
        }

        public void ShowAccount(string accountNumber)
        {
            _writer.WriteLine("Account number: " + accountNumber);
        }
    }
}
