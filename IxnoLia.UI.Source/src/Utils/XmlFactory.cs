using System.Xml.Serialization;
using IxnoLia.UI.Source.UserLogs;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// The XML serializers of the agent's answers, made once: GetInstance at start makes them, so
    /// that the first answer read is not slowed down.
    /// </summary>
    public sealed class XmlFactory
    {
        private static readonly object InstanceLock = new object();
        private static XmlFactory _instance;

        private XmlFactory()
        {
            UserLogsSerializer = UserLogsFactory.UserLogsSerializer;
            AdvLogsSerializer = UserLogsFactory.AdvLogsSerializer;
        }

        public XmlSerializer UserLogsSerializer { get; private set; }

        public XmlSerializer AdvLogsSerializer { get; private set; }

        public static XmlFactory GetInstance()
        {
            lock (InstanceLock)
            {
                return _instance ?? (_instance = new XmlFactory());
            }
        }
    }
}
