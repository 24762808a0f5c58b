using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.AsyncHelpers;
using IxnoLia.UI.Source.Model.Service;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.SoapAgentServiceWebReference;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>
    /// R3, R5, R6, A8 (payment tab), A9: the billing client as the programs call it, against the
    /// billing stand-in (which answers unpaid).
    /// </summary>
    public class BillingTests : IClassFixture<BillingStandIn>
    {
        private const string Password = "pa ss\\\"1";
        private readonly BillingStandIn _billing;
        private IBillingServiceApi Api => ZuoraBillingService.GetInstance();

        public BillingTests(BillingStandIn billing) => _billing = billing;

        /// <summary>Plays the caller's WPF Dispatcher: runs what its BeginInvoke(Delegate, object[]) is given.</summary>
        private class Dispatcher
        {
            public void BeginInvoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }

        private static DeviceStatus SignIn(string email, string password, string deviceId)
        {
            var done = new TaskCompletionSource<AsyncEventArgsGeneric<DeviceStatus>>();
            ZuoraBillingService.GetInstance().IsDeviceRegisteredAsync(email, password, deviceId, new Dispatcher(), (sender, e) => done.SetResult(e));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
            Assert.Null(done.Task.Result.Error);
            return done.Task.Result.ResultData;
        }

        /// <summary>A new user, as the sign-up creates one.</summary>
        private string NewUser()
        {
            string email = Guid.NewGuid().ToString("N") + "@example.com";
            Assert.True(Api.CreateAccount(email, Password, "Ann", "Smith"));
            return email;
        }

        /// <summary>A new backup account of the user on the device, on the cluster the service assigns, with its free trial.</summary>
        private AgentConfiguration Register(string email, string deviceId, string machineName = "PC")
        {
            AgentConfiguration config = Api.AssignToCluster(null);
            Assert.True(Api.CreateDCAccount(deviceId, machineName, email, "Ann", "Smith", config.CommunityID, config.ConfigurationID,
                config.PrimaryIPaddress, config.SecondaryIPaddress));
            Assert.True(Api.SubscribeUserToFreePlan(email, Password, deviceId));
            return config;
        }

        private static SubscriptionPreview Preview(string email, string password, string plan, string country, string state, int year = 2099) => new SubscriptionPreview
        {
            Email = email, PasswordHash = PreRegistrationHelper.GetPasswordHash(password), DeviceId = "dev-" + email,
            CreditCardType = "Visa", CreditCardHolderName = "Ann Smith", CreditCardNumber = "4111 1111 1111 1111",
            CreditCardExpirationMonth = 12, CreditCardExpirationYear = year, CreditCardSecurityCode = "123",
            CreditCardAddress1 = "1 Main St", CreditCardCity = "Town", CreditCardState = state, CreditCardPostalCode = "90001",
            CreditCardCountry = country, AutoRenew = true, ProductRatePlanId = plan, ProductRatePlanChargeId = plan + "-charge"
        };

        private static UserSubscription Purchase(string email, string plan) => new UserSubscription
        {
            Email = email, PasswordHash = PreRegistrationHelper.GetPasswordHash(Password), DeviceId = "dev-" + email,
            AutoRenew = true, ProductRatePlanId = plan, ProductRatePlanChargeId = plan + "-charge"
        };

        [Fact]
        public void NewAccountGetsATrialClusterAnAccountAndAnUnpaidFreeTrial()
        {
            string email = Guid.NewGuid().ToString("N") + "@example.com";
            Assert.False(Api.EmailExists(email));
            Assert.True(Api.CreateAccount(email, Password, "Ann", "Smith"));
            Assert.True(Api.EmailExists(email.ToUpperInvariant()));
            Assert.False(Api.CreateAccount(email, "other", "Bob", "Jones"));

            AgentConfiguration config = Register(email, "dev-new");

            Assert.Equal(100, config.CommunityID);
            Assert.Equal(new[] { 16384 }, config.PrimaryPorts);
            Assert.Equal(200, Api.AssignToCluster(new PreregistrationInfo { SubscriptionPlanType = PlanType.Standard }).CommunityID);
            Assert.Equal(DeviceStatus.Registered, SignIn(email, Password, "dev-new"));
            Assert.Equal("Smith", Api.GetContactInfo(email, Password).LastName);
            Assert.False(string.IsNullOrEmpty(Api.GetUserAccountID(email, Password).ID));
            SubscriptionPlan plan = Api.GetUserSubscriptionPlan(email, Password, "dev-new");
            Assert.Equal(0m, plan.ListPrice);
            Assert.Equal(plan.SubscriptionStartDate.Value.AddMonths(1), plan.SubscriptionEndDate);
            ConnectedAccountStatus status = Api.GetConnectedAccountStatus("dev-new");
            Assert.True(status.Success);
            Assert.Equal('A', status.Status);
            Assert.False(status.IsDeletionEligible);
        }

        [Theory]
        [InlineData("dev", Password, false, DeviceStatus.StatusOk)]
        [InlineData("another-dev", Password, false, DeviceStatus.NotRegistered)]
        [InlineData("dev", "wrong", false, DeviceStatus.InvalidCredentials)]
        [InlineData("dev", Password, true, DeviceStatus.UserAccountMigration)]
        public void SignInAnswersFromTheAccounts(string device, string password, bool activationFailed, DeviceStatus expected)
        {
            string email = NewUser();
            Register(email, "dev-" + email);
            if (activationFailed)
            {
                Assert.True(Api.UpdateAccount("dev-" + email, null, null, "ActivationFailed"));
            }

            Assert.Equal(expected, SignIn(email, password, device + "-" + email));
            Assert.Equal(DeviceStatus.Invalid, SignIn("nobody-" + email, Password, "dev-" + email));
            Assert.Null(Api.GetUserAccountID(email, "wrong"));
        }

        [Fact]
        public void ExistingAccountsAreTheUsersNewestFirstAndAMovedDeviceLeavesItsOldAccount()
        {
            string email = NewUser();
            Register(email, "old-" + email, "HOME");
            Register(email, "other-" + email, "OFFICE");
            Register(NewUser(), "stranger-" + email);
            // Reactivation: a new account for the same device.
            Register(email, "old-" + email, "HOME");

            List<UserAccount> accounts = Api.FindExistingAccounts(email, Password);

            Assert.Equal(new[] { "old-" + email, "other-" + email, "" }, accounts.Select(a => a.DeviceSerialNumber));
            Assert.Equal(new[] { "HOME", "OFFICE", "HOME" }, accounts.Select(a => a.AccountName));
            Assert.All(accounts, a => Assert.Equal("TRIAL-CLUSTER-CERTIFICATE", a.Certificate));
            Assert.Throws<SoapFaultException>(() => Api.FindExistingAccounts(email, "wrong"));
        }

        [Fact]
        public void MigrationMovesTheAccountToThisDeviceAndKeepsItsSubscription()
        {
            string email = NewUser();
            Register(email, "old-" + email, "HOME");
            UserAccount account = Api.FindExistingAccounts(email, Password).Single();
            string subscription = Api.GetUserSubscriptionPlan(email, Password, "old-" + email).SubscriptionPlanId;

            ConnectedAccountNumStatus moved = Api.MigrateAccount(account.DeviceSerialNumber, "new-" + email, account.ID,
                account.PrimaryClusterServer, account.SecondaryClusterServer, "LAPTOP");

            Assert.True(moved.Success);
            Assert.Equal('A', moved.Status);
            Assert.True(moved.AccountNumber > 0);
            Assert.Equal("LAPTOP", Api.FindExistingAccounts(email, Password).Single().AccountName);
            Assert.Equal(DeviceStatus.Registered, SignIn(email, Password, "new-" + email));
            Assert.Equal(DeviceStatus.Unregistered, SignIn(email, Password, "old-" + email));
            Assert.True(Api.SubscribeUserToFreePlan(email, Password, "new-" + email));
            Assert.Equal(subscription, Api.GetUserSubscriptionPlan(email, Password, "new-" + email).SubscriptionPlanId);
            Assert.False(Api.MigrateAccount("old-" + email, "third-" + email, account.ID, null, null, "X").Success);
        }

        [Theory]
        [InlineData("SAVE20", "monthly:1.20:4.79 yearly:12.00:47.99")]
        [InlineData(" year50 ", "yearly:30.00:29.99")]
        [InlineData("SPRING10", "")]
        [InlineData("UNKNOWN", "")]
        [InlineData(null, "")]
        public void PlanListWithThePromotionalDiscount(string code, string expected)
        {
            Assert.Equal(new[] { "monthly:5.99", "yearly:59.99" }, Api.GetAvailablePlans().Select(p => p.ProductRatePlanId + ":" + p.ListPrice));
            string folder = Repo.TempFolder();
            UI.Source.Properties.Settings.Default["ApplicationDataPath"] = folder;
            if (code != null)
            {
                File.WriteAllText(Path.Combine(folder, "PromotionalCode.txt"), code + "\n");
            }

            List<UserPrice> prices = Api.GetPriceByPromoCode(PromotionalCode.Read());

            Assert.Equal(expected, string.Join(" ", prices.Select(p => p.ProductRatePlanId + ":" + p.Discount + ":" + p.NetAmount)));
        }

        [Theory]
        [InlineData("US", "CA", Password, 2099, true, "4.35")]
        [InlineData("US", "OR", Password, 2099, true, "0.00")]
        [InlineData("GB", null, Password, 2099, true, "12.00")]
        [InlineData("US", "CA", "wrong", 2099, false, null)]
        [InlineData("US", "CA", Password, 2020, false, null)]
        public void InvoiceTaxComesFromTheBillingAddress(string country, string state, string password, int cardYear, bool success, string tax)
        {
            string email = NewUser();
            Register(email, "dev-" + email);

            InvoiceInfo invoice = Api.GetInvoiceData(Preview(email, password, "yearly", country, state, cardYear), "dev-" + email);

            Assert.Equal(success, invoice.Success);
            Assert.Equal(tax, invoice.Tax?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void PurchaseIsRefusedUnpaidAndAcceptedOnceTheTestSetsPaid()
        {
            string email = NewUser();
            Register(email, "dev-" + email);
            Assert.Equal("No card on file", Api.UpgradeToPaidPlan(Purchase(email, "monthly")).TransactionStatus);
            Assert.True(Api.GetInvoiceData(Preview(email, Password, "monthly", "US", "CA"), "dev-" + email).Success);
            Assert.Equal("************1111", Api.GetPaymentInfo(email, Password, "dev-" + email).CreditCardNumber);

            PurchaseStatus refused = Api.UpgradeToPaidPlan(Purchase(email, "monthly"));

            Assert.False(refused.Success);
            Assert.Equal("Declined", refused.TransactionStatus);
            Assert.Equal(0m, Api.GetUserSubscriptionPlan(email, Password, "dev-" + email).ListPrice);

            _billing.SetPaid(email);
            PurchaseStatus accepted = Api.UpgradeToPaidPlan(Purchase(email, "monthly"));

            Assert.True(accepted.Success);
            Assert.False(string.IsNullOrEmpty(accepted.PaymentNumber));
            SubscriptionPlan plan = Api.GetUserSubscriptionPlan(email, Password, "dev-" + email);
            Assert.Equal(5.99m, plan.ListPrice);
            Assert.True(plan.AutoRenew);
        }

        [Fact]
        public void RenewCancelAndAutoRenewChangeTheSubscription()
        {
            string email = NewUser();
            string device = "dev-" + email;
            Register(email, device);
            Assert.False(Api.RenewSubscription(email, Password, device));
            _billing.SetPaid(email);
            Api.GetInvoiceData(Preview(email, Password, "yearly", "US", "CA"), device);
            Assert.True(Api.UpgradeToPaidPlan(Purchase(email, "yearly")).Success);
            SubscriptionPlan plan = Api.GetUserSubscriptionPlan(email, Password, device);

            Assert.False(Api.SetAutoRenew(email, Password, device, "S0", false));
            Assert.True(Api.SetAutoRenew(email, Password, device, plan.SubscriptionPlanId, false));
            Assert.False(Api.GetUserSubscriptionPlan(email, Password, device).AutoRenew);

            Assert.True(Api.RenewSubscription(email, Password, device));
            Assert.Equal(plan.SubscriptionEndDate.Value.AddMonths(12), Api.GetUserSubscriptionPlan(email, Password, device).SubscriptionEndDate);

            Assert.False(Api.SetPaymentInfo(email, Password, device, Preview(email, Password, "yearly", "US", "CA", 2020)));
            PaymentInfo card = Preview(email, Password, "yearly", "US", "NY");
            card.CreditCardNumber = "5500000000000004";
            Assert.True(Api.SetPaymentInfo(email, Password, device, card));
            Assert.Equal("NY", Api.GetPaymentInfo(email, Password, device).CreditCardState);

            Assert.True(Api.CancelSubscription(email, Password, device));
            Assert.True(Api.GetUserSubscriptionPlan(email, Password, device).SubscriptionEndDate <= DateTime.Now);
            Assert.True(Api.GetConnectedAccountStatus(device).IsDeletionEligible);
            Assert.False(Api.GetConnectedAccountStatus("unknown-" + device).Success);
        }

        [Fact]
        public void MockModeSendsTheCallsToTheStandInOnThisMachine()
        {
            BillingServiceSettings.Default["AssignmentServiceMachineName"] = "http://unreachable.invalid/AssignmentService.svc";
            try
            {
                ZuoraBillingService.SetUnitTestMode();

                Assert.True(Api.EmailExists("user@example.com"));
            }
            finally
            {
                BillingServiceSettings.Default["AssignmentServiceMachineName"] = _billing.Url;
            }
        }
    }
}
