using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace IxnoLia.UI.Source.Utils
{
    public static partial class ServiceUtility
    {
        /// <summary>How long the agent service may take to start or stop.</summary>
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Whether Windows' service control manager holds the agent service. Where it does not (this
        /// machine, or Windows with the stand-in), the agent service is the process of its name: the stand-in.
        /// </summary>
        private static bool HasServiceControlManager
        {
            get { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && IsAgentServiceInstalled(); }
        }

        /// <summary>Starts the agent service and waits until it runs; false when it does not.</summary>
        public static bool StartService()
        {
            return ChangeServiceStatus(service => service.Start(), ServiceControllerStatus.Running);
        }

        /// <summary>Stops the agent service and waits until it has stopped; false when it has not.</summary>
        public static bool StopService()
        {
            return ChangeServiceStatus(service => service.Stop(), ServiceControllerStatus.Stopped);
        }

        private static bool ChangeServiceStatus(Action<ServiceController> change, ServiceControllerStatus wanted)
        {
            if (!HasServiceControlManager)
            {
                // The stand-in's process is not ours to start or stop.
                return IsAgentServiceRunning() == (wanted == ServiceControllerStatus.Running);
            }
            using (var service = new ServiceController(AgentServiceName))
            {
                try
                {
                    if (service.Status != wanted)
                    {
                        change(service);
                        service.WaitForStatus(wanted, ServiceTimeout);
                    }
                    return true;
                }
                catch (Exception e) when (e is InvalidOperationException || e is System.ServiceProcess.TimeoutException)
                {
                    Log.Error("The agent service did not reach the state " + wanted, e);
                    return false;
                }
            }
        }
    }
}
