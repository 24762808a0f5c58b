// STAND-IN for the billing / cluster-assignment / sign-in service (AssignmentService.svc, in front
// of Zuora), which cannot be had here: a SOAP server on this machine that holds accounts, devices,
// subscriptions, cards, plans, promotional codes, clusters and tax rates in billing.json of its data
// folder, and answers the client's operations from them. It answers UNPAID: a purchase or renewal
// through it is declined, unless the email is listed in paid-accounts.txt of its data folder, a
// file it never writes and that only the tests write.
//   BillingService [--data folder] [--url http://localhost:8732/AssignmentService.svc/]
// A data folder without billing.json gets a copy of example/billing.json. The default address is
// the client's setting UnitTestAssignmentServiceUrl (the programs' mock mode).
using System;
using System.IO;
using IxnoLia.UI.Source.Service;
using StandIns;

namespace BillingServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = Path.Combine(AppContext.BaseDirectory, "data");
            string url = BillingServiceSettings.Default.UnitTestAssignmentServiceUrl;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--url") url = args[i + 1];
            }
            Directory.CreateDirectory(data);
            string state = Path.Combine(data, BillingServiceHost.StateFileName);
            if (!File.Exists(state))
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, "example", BillingServiceHost.StateFileName), state);
            }
            SoapHost.Serve(new BillingServiceHost(data), url);
        }
    }
}
