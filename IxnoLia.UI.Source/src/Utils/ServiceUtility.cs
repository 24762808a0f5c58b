using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using log4net;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// The agent's Windows service and the programs' running instances.
    /// </summary>
    public static partial class ServiceUtility
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ServiceUtility));

        /// <summary>
        /// The name of the agent's Windows service (AgentService.exe).
        /// </summary>
        public const string AgentServiceName = "AgentService";

        /// <summary>
        /// How long a program's instance may take to close before it is ended.
        /// </summary>
        private const int ExitTimeoutMilliseconds = 5000;

        public static bool IsAgentServiceInstalled()
        {
            return ServiceController.GetServices().Any(service =>
                string.Equals(service.ServiceName, AgentServiceName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsAgentServiceRunning()
        {
            if (!HasServiceControlManager)
            {
                return IsSpecifiedAppRunning(AgentServiceName);
            }
            using (var service = new ServiceController(AgentServiceName))
            {
                try
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
                catch (InvalidOperationException)
                {
                    // Not installed.
                    return false;
                }
            }
        }

        /// <summary>
        /// Whether another process of this name runs beside the current one.
        /// </summary>
        public static bool AreTwoOrMoreInstancesRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length >= 2;
        }

        /// <summary>
        /// Whether a process of this name runs.
        /// </summary>
        public static bool IsSpecifiedAppRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }

        /// <summary>
        /// Ends every other process of this name.
        /// </summary>
        public static void KillProcess(string processName)
        {
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName(processName).Where(p => p.Id != currentId))
            {
                using (process)
                {
                    Log.InfoFormat("Ending {0} (process {1})", processName, process.Id);
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// The session of the other (first started) process of this name; the current one's when it is alone.
        /// </summary>
        public static int GetProcessSession(string processName)
        {
            Process current = Process.GetCurrentProcess();
            Process other = Process.GetProcessesByName(processName).Where(p => p.Id != current.Id).OrderBy(p => p.StartTime).FirstOrDefault();
            return (other ?? current).SessionId;
        }

        /// <summary>
        /// Closes every other instance of the program: asks its main window to close, and ends the
        /// process when it has not exited in time.
        /// </summary>
        public static void ExitUIApp(string processName)
        {
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName(processName).Where(p => p.Id != currentId))
            {
                using (process)
                {
                    Log.InfoFormat("Closing {0} (process {1})", processName, process.Id);
                    if (!process.CloseMainWindow() || !process.WaitForExit(ExitTimeoutMilliseconds))
                    {
                        process.Kill();
                    }
                }
            }
        }
    }
}
