// STAND-IN for the agent's activation program (AgentActivate.exe), which is the agent's own and not
// in this repository. ConnectedRegistration's AccountActivator starts it in the agent's data folder,
// after writing there the cluster's connection settings (ConnectionInfo.xml) and certificate
// (ClusterCertificate.cer):
//   AgentActivate [-account NUMBER] -techid EMAIL -password PASSWORD
// It registers the agent with that cluster: with -account, for the existing account of that number;
// without, for a new account whose number the cluster gives (played here: a new number). It writes
// the account number into ConnectionInfo.xml and gives the agent its tech id and password (the
// agent service stand-in's own account state, Account.xml). Exit code 0 when done, 1 for missing
// arguments, 2 when no cluster is set up.
using System;
using System.IO;
using System.Xml.Linq;
using AgentServiceStandIn;

namespace AgentActivateStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string account = null, techId = null, password = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "-account": account = args[i + 1]; break;
                    case "-techid": techId = args[i + 1]; break;
                    case "-password": password = args[i + 1]; break;
                }
            }
            if (string.IsNullOrEmpty(techId) || string.IsNullOrEmpty(password))
            {
                Console.Error.WriteLine("AgentActivate: -techid and -password are needed");
                return 1;
            }
            string data = Directory.GetCurrentDirectory();
            string connectionInfoPath = Path.Combine(data, "ConnectionInfo.xml");
            XDocument connectionInfo = File.Exists(connectionInfoPath) ? XDocument.Load(connectionInfoPath) : null;
            if (connectionInfo?.Root.Element("PrimaryServer") == null || !File.Exists(Path.Combine(data, "ClusterCertificate.cer")))
            {
                Console.Error.WriteLine("AgentActivate: no cluster to register with in " + data);
                return 2;
            }
            if (string.IsNullOrEmpty(account))
            {
                account = Random.Shared.Next(10000, 100000) + "-" + Random.Shared.Next(10000, 100000);
            }
            connectionInfo.Root.SetElementValue("AccountNumber", account);
            connectionInfo.Save(connectionInfoPath);
            new AgentServiceHost(data).SetTechIdAndPassword(techId, password);
            Console.WriteLine("AgentActivate: registered account " + account + " for " + techId);
            return 0;
        }
    }
}
