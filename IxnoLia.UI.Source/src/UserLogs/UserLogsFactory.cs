using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace IxnoLia.UI.Source.UserLogs
{
    /// <summary>
    /// Reads the XML documents in which the agent service answers its logs.
    /// </summary>
    public static class UserLogsFactory
    {
        public const string UserLogsRoot = "UserLogs";

        public static readonly XmlSerializer UserLogsSerializer = new XmlSerializer(typeof(List<LogEvent>), new XmlRootAttribute(UserLogsRoot));

        public static readonly XmlSerializer AdvLogsSerializer = new XmlSerializer(typeof(LogEventDetails));

        /// <summary>
        /// The events of a UserLogs document, oldest first.
        /// </summary>
        public static List<LogEvent> DeserializeUserLogs(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (List<LogEvent>)UserLogsSerializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// The details of one event, from the LogEventDetails document GetLogEventDetails answers.
        /// </summary>
        public static LogEventDetails DeserializeAdvLogs(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (LogEventDetails)AdvLogsSerializer.Deserialize(reader);
            }
        }
    }
}
