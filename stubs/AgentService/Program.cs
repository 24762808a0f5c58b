// STAND-IN for AgentService.exe, the agent's Windows service, which no registry serves: a SOAP
// server on this machine that answers the operations the client sends from the state it keeps in
// its data folder (the event log UserLogs.xml...). Its process is named AgentService. It learns
// whether its account has expired from the billing service stand-in at --billing.
//   AgentService [--data folder] [--url http://127.0.0.1:port/AgentService/] [--billing http://localhost:port/AssignmentService.svc/]
// The defaults are the client's own settings (ApplicationDataPath, AgentServiceUrl, UnitTestAssignmentServiceUrl).
using System.IO;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Service;
using StandIns;

namespace AgentServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = ApplicationInfo.ApplicationDataPath;
            string url = IxnoLia.UI.Source.Properties.Settings.Default.AgentServiceUrl;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--url") url = args[i + 1];
                else if (args[i] == "--billing") BillingServiceSettings.Default["UnitTestAssignmentServiceUrl"] = args[i + 1];
            }
            Directory.CreateDirectory(data);
            IxnoLia.UI.Source.Properties.Settings.Default["ApplicationDataPath"] = data;
            SoapHost.Serve(new AgentServiceHost(data), url);
        }
    }
}
