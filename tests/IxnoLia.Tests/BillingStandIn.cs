using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.Service;
using Xunit;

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

        /// <summary>A new user whose backup account is on the device, on its free trial, as registration leaves it.</summary>
        public string NewUserOn(string deviceId, string password)
        {
            string email = Guid.NewGuid().ToString("N") + "@example.com";
            Assert.True(Api.CreateAccount(email, password, "Ann", "Smith"));
            AgentConfiguration cluster = Api.AssignToCluster(null);
            Assert.True(Api.CreateDCAccount(deviceId, "HOME", email, "Ann", "Smith", cluster.CommunityID, cluster.ConfigurationID,
                cluster.PrimaryIPaddress, cluster.SecondaryIPaddress));
            Assert.True(Api.SubscribeUserToFreePlan(email, password, deviceId));
            return email;
        }

        /// <summary>Ends the subscription of the account on the device yesterday, in the stand-in's saved state.</summary>
        public void EndSubscriptionOn(string deviceId)
        {
            string path = Path.Combine(DataFolder, "billing.json");
            JsonNode state = JsonNode.Parse(File.ReadAllText(path));
            JsonNode device = state["Devices"].AsArray().Single(d => (string)d["Account"]["DeviceSerialNumber"] == deviceId);
            device["Subscription"]["SubscriptionEndDate"] = DateTime.Now.AddDays(-1);
            File.WriteAllText(path, state.ToJsonString());
        }

        /// <summary>
        /// Lets the account's payments clear, by listing its email in the stand-in's
        /// paid-accounts.txt: the only way anything is paid through the stand-in.
        /// </summary>
        public void SetPaid(string email) => File.AppendAllText(Path.Combine(DataFolder, "paid-accounts.txt"), email + Environment.NewLine);

        public void Dispose() => Repo.Stop(_process);
    }
}
