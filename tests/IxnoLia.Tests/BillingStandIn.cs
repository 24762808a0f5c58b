using System;
using System.Diagnostics;
using System.IO;
using IxnoLia.UI.Source.Service;

namespace IxnoLia.Tests
{
    /// <summary>
    /// The billing service stand-in, started on a free port of this machine with a data folder of
    /// its own (a copy of its example data); the billing client in this process is pointed at it.
    /// </summary>
    public sealed class BillingStandIn : IDisposable
    {
        private readonly Process _process;

        public string DataFolder { get; }
        public string Url { get; }

        public BillingStandIn()
        {
            DataFolder = Repo.TempFolder();
            Url = "http://127.0.0.1:" + Repo.FreePort() + "/AssignmentService.svc/";
            _process = Repo.StartStandIn("BillingService", "--data", DataFolder, "--url", Url);
            BillingServiceSettings.Default["AssignmentServiceMachineName"] = Url;
            BillingServiceSettings.Default["UnitTestAssignmentServiceUrl"] = Url;
        }

        public IBillingServiceApi Api => ZuoraBillingService.GetInstance();

        /// <summary>
        /// Lets the account's payments clear, by listing its email in the stand-in's
        /// paid-accounts.txt: the only way anything is paid through the stand-in.
        /// </summary>
        public void SetPaid(string email) => File.AppendAllText(Path.Combine(DataFolder, "paid-accounts.txt"), email + Environment.NewLine);

        public void Dispose() => Repo.Stop(_process);
    }
}
