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
    }
}
