// STAND-IN for AgentService.exe: the operations it answers (see Program.cs).
using System.Collections.Generic;
using System.IO;
using IxnoLia.UI.Source.UserLogs;

namespace AgentServiceStandIn
{
    /// <summary>
    /// The agent service's operations; each public method is the SOAP operation of its name.
    /// </summary>
    public partial class AgentServiceHost
    {
        private readonly object _lock = new object();
        private readonly string _dataFolder;

        public AgentServiceHost(string dataFolder)
        {
            _dataFolder = dataFolder;
            StartScheduler();
        }

        private string UserLogsPath => Path.Combine(_dataFolder, "UserLogs.xml");

        public void KeepAlive()
        {
        }

        /// <summary>
        /// The event log, oldest first: the UserLogs.xml file of the data folder.
        /// </summary>
        public string GetLogs()
        {
            lock (_lock)
            {
                return File.Exists(UserLogsPath) ? File.ReadAllText(UserLogsPath) : "<UserLogs />";
            }
        }

        /// <summary>
        /// Adds an event to the log and returns its number.
        /// </summary>
        private ulong AppendEvent(LogEvent logEvent)
        {
            lock (_lock)
            {
                List<LogEvent> events = UserLogsFactory.DeserializeUserLogs(GetLogs());
                ulong number = (ulong)events.Count + 1;
                logEvent.TrueName = number.ToString();
                events.Add(logEvent);
                using (var writer = new StreamWriter(UserLogsPath))
                {
                    UserLogsFactory.UserLogsSerializer.Serialize(writer, events);
                }
                return number;
            }
        }
    }
}
