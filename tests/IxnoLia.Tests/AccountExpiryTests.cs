using System;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Utils;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>
    /// A1, A3, A9: the account's expiry as the client reads it (SoapAgentServiceApi.IsAccountExpired,
    /// which opens the purchase wizard), from the agent stand-in activated for a user of the billing
    /// stand-in, in normal and in mock mode.
    /// </summary>
    public class AccountExpiryTests : IDisposable
    {
        private const string Password = "pa ss 3";
        private static readonly string ThisComputer = HardwareIdentifier.ReadLocal().Id;
        private readonly BillingStandIn _billing = new BillingStandIn();
        private readonly AgentStandIn _agent = new AgentStandIn();

        public void Dispose()
        {
            _agent.Dispose();
            _billing.Dispose();
        }

        /// <summary>The client's context as IxnoLia joins it at start (App.OnStartup) with its command line.</summary>
        private sealed class ClientContext : AgentApplicationContext
        {
            public ClientContext(params string[] commandLine) : base("none.xml") => CreateStartupParametersObject(commandLine);
        }

        [Fact]
        public void AnAccountWhoseTrialEndedReadsExpiredAlsoInMockMode()
        {
            string email = _billing.NewUserOn(ThisComputer, Password);
            _agent.Api.SetTechIdAndPassword(email, Password);
            Assert.False(SoapAgentServiceApi.GetInstance().IsAccountExpired());

            _billing.EndSubscriptionOn(ThisComputer);

            Assert.True(SoapAgentServiceApi.GetInstance().IsAccountExpired());
            Assert.True(new ClientContext("-mock").IsMockUI);
            Assert.True(SoapAgentServiceApi.GetInstance().IsAccountExpired());
        }
    }
}
