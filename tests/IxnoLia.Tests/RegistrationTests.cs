/*
 * Exercises the registration program's non-WPF classes, reached through the ConnectedRegistration
 * extern alias because they share namespaces with the client's own classes. Covered are startup
 * option parsing, the credential cache, sign-in, account creation, migration, reactivation and the
 * agent launch. Every test runs against its own BillingStandIn and AgentStandIn. The constructor
 * points AgentActivateApp at the program under the repo's bin/stubs folder and clears cached
 * credentials, so each test starts signed out. Worker and Reported capture a page's progress
 * reports, and Purchased checks that a flow has not left the account paid.
 */
extern alias ConnectedRegistration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Xml.Linq;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Controls.CredentialControls.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Model.Service;
using IxnoLia.UI.Source.Profile;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using Xunit;
using Registration = ConnectedRegistration::IxnoLia.UI;
using RegistrationViewModel = ConnectedRegistration::IxnoLia.UI.Pages.ViewModel;

namespace IxnoLia.Tests
{
    /// <summary>
    /// ConnectedRegistration (002), R1–R6: its own classes where they are not WPF, against the
    /// billing and agent stand-ins, with the agent's activation program played by its stand-in.
    /// </summary>
    public class RegistrationTests : IDisposable
    {
        /// <summary>
        /// Holds a space, a backslash and a double quote, so every path that carries the password,
        /// from command lines to standard input, must keep it in one piece.
        /// </summary>
        private const string Password = "pa ss\\\"1";
        private readonly BillingStandIn _billing = new BillingStandIn();
        private readonly AgentStandIn _agent = new AgentStandIn();
        private readonly string _device = HardwareIdentifier.ReadLocal().Id;

        public RegistrationTests()
        {
            // The setting is global to the process. ActivationFailsWhenTheProgramFailsOrIsMissing
            // repoints it, and this constructor resets it before each test.
            ConnectedRegistration::IxnoLia.UI.Properties.Settings.Default["AgentActivateApp"] =
                Path.Combine(Repo.Root, "bin", "stubs", "AgentActivate", "AgentActivate");
            // Several tests check which credentials a flow caches, so none may linger from an
            // earlier test.
            ApplicationContext.Instance.RemoveCredentials();
        }

        public void Dispose()
        {
            _agent.Dispose();
            _billing.Dispose();
        }

        private IBillingServiceApi Billing => _billing.Api;

        /// <summary>
        /// Reloads the agent's ConnectionInfo.xml on every read, so assertions see the file as the
        /// last activation left it. A missing file throws.
        /// </summary>
        private XElement ConnectionInfo => XDocument.Load(Path.Combine(_agent.DataFolder, "ConnectionInfo.xml")).Root;

        /// <summary>The progress a page's worker is given, as the percentages reported.</summary>
        private static (BackgroundWorker Worker, ConcurrentBag<int> Percentages) Worker()
        {
            var percentages = new ConcurrentBag<int>();
            // Without a synchronization context, as under xUnit, BackgroundWorker raises
            // ProgressChanged on thread-pool threads. Reports can therefore arrive concurrently
            // and out of order, which is why a ConcurrentBag is used and Reported sorts them.
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (sender, e) => percentages.Add(e.ProgressPercentage);
            return (worker, percentages);
        }

        private static int[] Reported(ConcurrentBag<int> percentages, int count)
        {
            // The wait's result is ignored: after ten seconds, whatever reports have arrived are
            // returned, and a short array then fails the caller's equality check. Sorting makes
            // the check independent of order, so reports of 90, 60 and 70 compare as 60, 70, 90.
            SpinWait.SpinUntil(() => percentages.Count >= count, TimeSpan.FromSeconds(10));
            return percentages.OrderBy(p => p).ToArray();
        }

        /// <summary>
        /// Returns only the upgrade's Success flag for a monthly plan on this device, using the
        /// password's hash. Callers assert false to show that a registration leaves the account
        /// unpaid.
        /// </summary>
        private bool Purchased(string email) => Billing.UpgradeToPaidPlan(new UserSubscription
        {
            Email = email, PasswordHash = PreRegistrationHelper.GetPasswordHash(Password), DeviceId = _device,
            ProductRatePlanId = "monthly", ProductRatePlanChargeId = "monthly-charge"
        }).Success;

        /// <summary>R1: the names fall back on each other and on the full name.</summary>
        [Theory]
        [InlineData("-fullname=Ada Byron King", "Ada", "Byron King")]
        [InlineData("-fullname=Cher", "Cher", "")]
        [InlineData("-firstname=Ann|-fullname=Ada Byron", "Ann", "")]
        [InlineData("-lastname=Lee|-fullname=Ada Byron", "", "Lee")]
        [InlineData("-firstname=Ann|-lastname=Lee|-fullname=Ada Byron", "Ann", "Lee")]
        [InlineData("", "", "")]
        public void NamesComeFromTheirOptionsOrTheFullName(string arguments, string first, string last)
        {
            // RemoveEmptyEntries turns the empty row into no arguments at all, which must still
            // give empty names rather than null. A full name splits at its first space, so a
            // three-word name gives one word of first name and two of last. Once a first or last
            // option is given, the full name fills neither.
            var parameters = new Registration.RegistrationStartupParameters(arguments.Split('|', StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal(first, parameters.FirstName);
            Assert.Equal(last, parameters.LastName);
        }

        /// <summary>
        /// R1, R2: the flags the start gate reads, through the program's context; a refused value reads as
        /// absent. A -pwd with no value is the line on standard input (as the agent client hands it over),
        /// read once and left off the command line that hands the options on.
        /// </summary>
        [Theory]
        [InlineData("-reactivate|-email=ann@example.com|-pwd=p w\\", "reactivate")]
        [InlineData("-reactivate|-email=ann@example.com|-pwd", "reactivate")]
        [InlineData("-reactivate=now", "")]
        [InlineData("-relaunchedafterupgrade=TRUE", "relaunched")]
        [InlineData("-relaunchedafterupgrade=false", "")]
        [InlineData("-relaunchedafterupgrade=yes", "")]
        [InlineData("-mock|/SILENT|-kill", "mock silent kill")]
        public void FlagsOfTheStartGate(string arguments, string flags)
        {
            // Standard input is set before the context is built, so a bare -pwd finds the same
            // line that the -pwd= row passes inline, and both rows expect one password.
            Console.SetIn(new StringReader("p w\\" + Environment.NewLine));
            var context = new ConnectedRegistration::IxnoLia.UI.Source.RegistrationApplicationContext(arguments.Split('|'));

            var set = new List<string>();
            if (context.ReactivatingDevice) set.Add("reactivate");
            if (context.RelaunchedAfterUpgrade) set.Add("relaunched");
            if (context.IsMockUI) set.Add("mock");
            if (context.IsSilentRequest) set.Add("silent");
            if (context.IsKillUIRequest) set.Add("kill");
            Assert.Equal(flags, string.Join(" ", set));
            if (context.ReactivatingDevice)
            {
                Assert.Equal("ann@example.com", context.EmailAddress);
                // The tuple reads Password twice, and both reads must give the line from standard
                // input.
                Assert.Equal(("p w\\", "p w\\"), (context.Password, context.Password));
                // The handed-on command line keeps an inline -pwd= value, but for a bare -pwd the
                // password must not appear in it.
                Assert.Equal(arguments.Contains("-pwd="), context.GetCommandArgumentsAsCallableString(false).Contains("p w"));
            }
        }

        /// <summary>
        /// The credential cache: credentials last CommonSettings.CredentialTimeoutInMinutes unless the
        /// user stays logged in; removal and expiry are told, replacement is not.
        /// </summary>
        [Theory]
        [InlineData(false, 20, null)]
        [InlineData(false, 0, CacheEntryRemovedReason.Expired)]
        [InlineData(true, 0, null)]
        public void CachedCredentialsLastUntilTheTimeoutUnlessKept(bool keepLoggedIn, int timeoutMinutes, CacheEntryRemovedReason? removed)
        {
            // A zero timeout makes entries expire at once. The finally block restores 20 because
            // the setting is shared by every test in the process.
            ConnectedRegistration::IxnoLia.Properties.CommonSettings.Default["CredentialTimeoutInMinutes"] = timeoutMinutes;
            var context = new ConnectedRegistration::IxnoLia.UI.Source.RegistrationApplicationContext(new string[0]);
            var events = new List<string>();
            context.OnUserLoggedIn += c => events.Add("in " + c.ID);
            context.OnCredentialsRemoved += e => events.Add(e.RemovedReason + " " + e.Credentials.ID);
            try
            {
                context.CacheCredentials(new Credentials { ID = "old" }, keepLoggedIn);
                // Take the zero-timeout, not-kept row as an example: caching old and then ann
                // gives two login events, ann's entry expires and is reported as Expired, and the
                // later RemoveCredentials adds no event. In the other rows, that single removal is
                // RemoveCredentials' own Removed.
                context.CacheCredentials(new Credentials { ID = "ann" }, keepLoggedIn);

                Credentials cached = context.GetCredentials();

                Assert.Equal(removed == null ? "ann" : null, cached?.ID);
                context.RemoveCredentials();
                Assert.Equal(new[] { "in old", "in ann", (removed ?? CacheEntryRemovedReason.Removed) + " ann" }, events);
                Assert.Null(context.GetCredentials());
            }
            finally
            {
                ConnectedRegistration::IxnoLia.Properties.CommonSettings.Default["CredentialTimeoutInMinutes"] = 20;
            }
        }

        /// <summary>With none cached, a request that may show the login window asks the window and caches its answer.</summary>
        [Theory]
        [InlineData(true, false, "ann")]
        [InlineData(true, true, null)]
        [InlineData(false, false, null)]
        public void MissingCredentialsAreAskedForWhenTheLoginWindowMayShow(bool requestVisibility, bool userCancels, string expected)
        {
            var context = new ConnectedRegistration::IxnoLia.UI.Source.RegistrationApplicationContext(new string[0]);
            context.OnRetrieveCredentials += e =>
            {
                Assert.Equal("Heading", e.WindowHeading);
                // Setting both Credentials and Canceled reproduces the window's two outcomes; on
                // cancel the request returns null.
                e.Credentials = userCancels ? null : new Credentials { ID = "ann" };
                e.Canceled = userCancels;
            };

            Assert.Equal(expected, context.GetCredentials(requestVisibility, "Heading", null, true)?.ID);
            // Asking again without the window shows whether the first answer was cached. It is
            // cached only for the accepted row, and not when the window may not show and the
            // handler's answer goes unused.
            Assert.Equal(expected, context.GetCredentials()?.ID);
        }

        /// <summary>R3: the login window accepts what its mode allows of the service's answer for this computer.</summary>
        [Theory]
        [InlineData(AuthenticationMode.UnAuthenticated, "other computer", true)]
        [InlineData(AuthenticationMode.UnAuthenticated, "this computer", false)]
        [InlineData(AuthenticationMode.UnAuthenticated, "unfinished here", true)]
        [InlineData(AuthenticationMode.UnAuthenticated, "wrong password", false)]
        [InlineData(AuthenticationMode.HttpBasic, "this computer", true)]
        [InlineData(AuthenticationMode.HttpBasic, "other computer", false)]
        [InlineData(AuthenticationMode.HttpBasic, "unfinished here", false)]
        [InlineData(AuthenticationMode.Local, "this computer", true)]
        public void SignInIsAuthenticWhenTheModeAcceptsTheDevicesStatus(AuthenticationMode mode, string state, bool authentic)
        {
            // The state decides where the account is created: on another device, or on this one.
            // For "unfinished here", the device is then marked ActivationFailed.
            string email = _billing.NewUserOn(state == "other computer" ? "other-device" : _device, Password);
            if (state == "unfinished here")
            {
                Assert.True(Billing.UpdateAccount(_device, null, null, "ActivationFailed"));
            }
            CredentialsLoginViewModel login = SignIn(mode, email, state == "wrong password" ? "wrong" : Password);

            Assert.Equal(authentic, login.IsUserAuthentic);
            Assert.Equal(authentic, string.IsNullOrEmpty(login.ErrorMessage));
            // Whatever the outcome, the credentials name this device and carry the status the
            // login read.
            Assert.Equal(_device, login.ToCredentials().DeviceId);
            Assert.Equal(login.Status, login.ToCredentials().UserDeviceAssociationStatus);
        }

        private static CredentialsLoginViewModel SignIn(AuthenticationMode mode, string email, string password)
        {
            var login = new CredentialsLoginViewModel(mode) { ID = email, Password = password };
            var done = new ManualResetEventSlim();
            // Authenticate finishes asynchronously and calls done.Set when it does. Asserting the
            // wait's result makes a hang fail the test instead of reading a half-finished login.
            login.Authenticate(null, done.Set);
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            return login;
        }

        /// <summary>
        /// R5: a new account, or this computer added to the account the user logged in to, as
        /// RegistrationProgressPage runs it: created, on a trial cluster with its free trial,
        /// the agent activated for it, and unpaid. Added again once its trial has ended, this
        /// computer gets no new trial and its account stays expired.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RegistrationCreatesTheAccountActivatesTheAgentAndIsUnpaid(bool existingAccount)
        {
            RegistrationViewModel.SignUpVM signUp;
            if (existingAccount)
            {
                string existing = _billing.NewUserOn("other-device", Password);
                var credentials = new Credentials { ID = existing, Password = Password, DeviceId = _device };
                // Builds the sign-up from the existing account's ID and from credentials whose
                // DeviceId is this computer, while the account itself was created on other-device.
                signUp = new RegistrationViewModel.SignUpVM(Billing.GetUserAccountID(existing, Password).ID, "LAPTOP", credentials);
            }
            else
            {
                // A Guid in N format makes the email new on every run, so EmailExists must be
                // false for it.
                signUp = new RegistrationViewModel.SignUpVM
                {
                    Email = Guid.NewGuid().ToString("N") + "@example.com", Password = Password, FirstName = "Ann", LastName = "Lee",
                    ComputerName = "LAPTOP", AcceptedEula = true
                };
            }
            var (worker, percentages) = Worker();

            Assert.Equal(existingAccount, Billing.EmailExists(signUp.Email));
            // The steps run in the page's order: cluster, account, free trial, then agent
            // activation with that cluster's configuration, reporting its progress to the worker.
            AgentConfiguration config = Billing.AssignToCluster(null);
            Assert.True(signUp.CreateAccount(config));
            Assert.True(signUp.RegisterForFreeTrial());
            var profile = new AltUserProfile { Email = signUp.Email, FirstName = signUp.FirstName, LastName = signUp.LastName };
            Assert.True(new Registration.AccountActivator(config).ActivateAccount(profile, signUp.Password, worker, ""));

            // The flow itself caches the new credentials, which is why the constructor cleared
            // them first.
            Assert.Equal(signUp.Email, ApplicationContext.Instance.GetCredentials().ID);
            Assert.Equal("LAPTOP", Billing.FindExistingAccounts(signUp.Email, Password).First().AccountName);
            Assert.Equal(0m, Billing.GetUserSubscriptionPlan(signUp.Email, Password, _device).ListPrice);
            Assert.True(_agent.Api.IsRegistered());
            Assert.Equal(signUp.Email, _agent.Api.GetUserProfile().email);
            Assert.Equal(config.PrimaryIPaddress, ConnectionInfo.Element("PrimaryServer").Value);
            // For an existing account, the agent gets the last name NewUserOn stored on the
            // account, not the sign-up's, which was never set.
            Assert.Equal(existingAccount ? "Smith" : "Lee", ConnectionInfo.Element("LastName").Value);
            Assert.Equal(new[] { 60, 70, 90 }, Reported(percentages, 3));
            Assert.False(Purchased(signUp.Email));

            _billing.EndSubscriptionOn(_device);
            // A sign-up with no account ID for the same email after EndSubscriptionOn: the account
            // is created again, but the trial is refused and the agent reports the account
            // expired.
            var again = new RegistrationViewModel.SignUpVM(null, "LAPTOP", new Credentials { ID = signUp.Email, Password = Password });
            Assert.True(again.CreateAccount(Billing.AssignToCluster(null)));
            Assert.False(again.RegisterForFreeTrial());
            Assert.True(_agent.Api.IsAccountExpired());
        }

        /// <summary>
        /// R6: the account of another computer moved here, as MigrationProgressPage runs it: the
        /// billing service moves it, the agent is activated for its number and put in migration mode.
        /// </summary>
        [Fact]
        public void MigrationMovesTheAccountHereAndTheAgentRecoversIt()
        {
            string email = _billing.NewUserOn("other-device", Password);
            var migration = new RegistrationViewModel.MigrateAccountVM { ComputerName = "LAPTOP" };
            // Single with a non-empty DeviceSerialNumber picks, among the user's accounts, the one
            // bound to other-device.
            migration.UpdateFromUserAccount(Billing.FindExistingAccounts(email, Password).Single(a => a.DeviceSerialNumber != ""));
            // Kept logged in, so the cached credentials cannot time out while the migration runs.
            ApplicationContext.Instance.CacheCredentials(new Credentials { ID = email, Password = Password, DeviceId = _device }, true);
            var (worker, percentages) = Worker();

            ConnectedAccountNumStatus moved = migration.MigrateAccount(Billing);
            Assert.True(moved.Success);
            Assert.True(migration.RegisterForFreeTrial(Billing));
            var profile = new AltUserProfile { Email = email, FirstName = "Ann", LastName = "Smith" };
            // The migrator is activated on the cluster rebuilt from the migration's selections and
            // is given the moved account number as a string.
            Assert.True(new Registration.AccountMigrator(ClusterOf(migration)).ActivateAccount(profile, Password, worker, moved.AccountNumber.ToString()));
            // MigrationProgressPage.StartDataMigration
            _agent.Api.SetTechIdAndPassword("", Password);
            // The empty tech id followed by the recovery request is what leaves the agent in
            // migration mode for the moved number, as the flags checked below show.
            _agent.Api.RecoverAccount(moved.AccountNumber.ToString());

            UserAccount account = Billing.FindExistingAccounts(email, Password).Single();
            Assert.Equal(_device, account.DeviceSerialNumber);
            Assert.Equal("LAPTOP", account.AccountName);
            Assert.Equal(moved.AccountNumber.ToString(), XmlSettingsUtil.GetAccountNumber());
            Assert.Equal(email, _agent.Api.GetUserProfile().email);
            Assert.True(_agent.Api.WasMigrationAlreadyRequested);
            Assert.False(_agent.Api.HasMigrationFailed);
            // Activation for a migration writes no Email element to ConnectionInfo.xml.
            Assert.Null(ConnectionInfo.Element("Email"));
            // The migrator reports four percentages, 60, 75, 90 and 95, where the registration
            // activator reports three.
            Assert.Equal(new[] { 60, 75, 90, 95 }, Reported(percentages, 4));
            Assert.False(Purchased(email));
        }

        /// <summary>The cluster MigrationProgressPage activates the agent on, from the migration selections.</summary>
        private static AgentConfiguration ClusterOf(RegistrationViewModel.MigrateAccountVM migration) => new AgentConfiguration
        {
            PrimaryIPaddress = migration.PrimaryClusterServer, PrimaryPorts = new[] { 16384 }, SecondaryIPaddress = migration.SecondaryClusterServer,
            SecondaryPorts = new[] { 16384 }, CommunityID = migration.CommunityID, ConfigurationID = migration.ConfigurationID, Certificate = migration.Certificate
        };

        /// <summary>
        /// R6: this computer's device whose activation failed earlier (status T), recovered as
        /// MigrationProgressPage runs it: moved, then activated afresh; the sign-in then accepts it.
        /// </summary>
        [Fact]
        public void RecoveryOfAFailedActivationLeavesTheDeviceRegistered()
        {
            string email = _billing.NewUserOn(_device, Password);
            Assert.True(Billing.UpdateAccount(_device, null, null, "ActivationFailed"));
            var migration = new RegistrationViewModel.MigrateAccountVM();
            migration.UpdateFromUserAccount(Billing.FindExistingAccounts(email, Password).Single(a => a.DeviceSerialNumber != ""));

            ConnectedAccountNumStatus moved = migration.MigrateAccount(Billing);
            // Migrating a device marked ActivationFailed reports status T, so the page activates
            // it afresh with AccountActivator rather than AccountMigrator, and without a worker.
            Assert.Equal('T', moved.Status);
            Assert.True(new Registration.AccountActivator(ClusterOf(migration)).ActivateAccount(new AltUserProfile { Email = email }, Password));

            // Per the R3 rows, HttpBasic sign-in accepts only a device registered to this
            // computer, so success shows that the recovery completed the registration.
            Assert.True(SignIn(AuthenticationMode.HttpBasic, email, Password).IsUserAuthentic);
            Assert.True(_agent.Api.IsRegistered());
        }

        /// <summary>
        /// R2: -reactivate, as DeviceReactivation.Reactivate runs it (whose logger is named after the
        /// WPF App, so it cannot load here): a new account for the device on a paid cluster, the
        /// agent's old registration removed and the agent activated for the new account.
        /// </summary>
        [Fact]
        public void ReactivationMovesTheDeviceToANewAccountOnAPaidCluster()
        {
            string email = _billing.NewUserOn(_device, Password);
            // A Standard plan type makes AssignToCluster return the paid configuration, which then
            // goes to the new account, the reactivator and the final UpdateAccount.
            var paid = Billing.AssignToCluster(new PreregistrationInfo { SubscriptionPlanType = PlanType.Standard });
            Assert.True(Billing.CreateDCAccount(_device, "HOME", email, "Ann", "Smith", paid.CommunityID, paid.ConfigurationID,
                paid.PrimaryIPaddress, paid.SecondaryIPaddress));
            // A file from an earlier registration, with an old account number and server, so the
            // asserts below can show that both were replaced.
            _agent.WriteFile("ConnectionInfo.xml", "<ConnectionInfo><AccountNumber>11111-11111</AccountNumber><PrimaryServer>old</PrimaryServer></ConnectionInfo>");
            var reactivator = new Registration.DeviceReactivator(paid);

            // Removing the agent's configuration files must leave it unregistered before
            // activation starts.
            reactivator.RemoveAgentServiceConfigurationFiles();
            Assert.False(_agent.Api.IsRegistered());
            Assert.True(reactivator.ActivateAccount(new AltUserProfile { Email = email, FirstName = "Ann", LastName = "Smith" }, Password));
            // Updates the device's account with the paid cluster's ids and servers; the connected
            // status then reads A.
            Assert.True(Billing.UpdateAccount(_device, paid.CommunityID, paid.ConfigurationID, "FALSE", paid.PrimaryIPaddress, paid.SecondaryIPaddress));

            List<UserAccount> accounts = Billing.FindExistingAccounts(email, Password);
            // The user ends with two accounts, the device's first and one with an empty
            // DeviceSerialNumber second, so accounts[0] is the device's.
            Assert.Equal(new[] { _device, "" }, accounts.Select(a => a.DeviceSerialNumber));
            Assert.Equal(200, accounts[0].CommunityID);
            Assert.Equal('A', Billing.GetConnectedAccountStatus(_device).Status);
            Assert.Equal("paid1.backup.example", ConnectionInfo.Element("PrimaryServer").Value);
            Assert.NotEqual("11111-11111", XmlSettingsUtil.GetAccountNumber());
            // The paid cluster's certificate is written under AccountActivator.CertificateFileName
            // in the agent's data folder.
            Assert.Equal("PAID-CLUSTER-CERTIFICATE", File.ReadAllText(Path.Combine(_agent.DataFolder, Registration.AccountActivator.CertificateFileName)));
            Assert.Equal(email, _agent.Api.GetUserProfile().email);
        }

        /// <summary>
        /// R7, A1: the agent's window is started with the credentials as RegistrationProgressPage starts it,
        /// the password on its standard input and not on its command line; the client reads it there.
        /// </summary>
        [Fact]
        public void TheAgentWindowGetsThePasswordOnItsStandardInput()
        {
            string folder = Repo.TempFolder();
            string program = Path.Combine(folder, "IxnoLia");
            // The script records each argument on its own line, copies standard input to
            // input.part and then renames it to input. As a result, input appears only once
            // standard input has closed and been written in full.
            File.WriteAllText(program, "#!/bin/sh\ncd \"$(dirname \"$0\")\"\nprintf '%s\\n' \"$@\" > arguments\ncat > input.part\nmv input.part input\n");
            // A script needs the execute bit to run as a program, and chmod must exit with 0.
            Assert.Equal(0, Repo.Run(new System.Diagnostics.ProcessStartInfo("chmod") { ArgumentList = { "+x", program } }).ExitCode);
            var settings = ConnectedRegistration::IxnoLia.Properties.CommonSettings.Default;
            object app = settings["IxnoLiaApp"];
            // IxnoLiaApp is process-wide, so the old value is restored in finally even if the
            // launch throws.
            settings["IxnoLiaApp"] = program;
            try
            {
                Registration.AccountActivator.LaunchAgentUI(null, "-welcome -id=ann@example.com -password -silent", Password);
                // Waits up to ten seconds for input; asserting the result turns a program that
                // never finished into a test failure.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "input")), TimeSpan.FromSeconds(10)));
            }
            finally
            {
                settings["IxnoLiaApp"] = app;
            }

            string[] arguments = File.ReadAllLines(Path.Combine(folder, "arguments"));
            // The bare -password option carries no value, and the password appears nowhere among
            // the arguments.
            Assert.Equal(new[] { "-welcome", "-id=ann@example.com", "-password", "-silent" }, arguments);
            // Feeding the captured input back in as standard input lets the client's own parser
            // read the password where the launch put it.
            Console.SetIn(new StringReader(File.ReadAllText(Path.Combine(folder, "input"))));
            var parameters = new IxnoLia.UI.AgentStartupParameters(arguments);
            Assert.True(parameters.CommandLineCredentialsProvided);
            Assert.Equal(Password, parameters.Password);
        }

        /// <summary>An activation whose program refuses (no cluster, no program) fails.</summary>
        [Theory]
        [InlineData("AgentActivate")]
        [InlineData("NoSuchProgram")]
        public void ActivationFailsWhenTheProgramFailsOrIsMissing(string program)
        {
            ConnectedRegistration::IxnoLia.UI.Properties.Settings.Default["AgentActivateApp"] =
                Path.Combine(Repo.Root, "bin", "stubs", "AgentActivate", program);
            var profile = new AltUserProfile { Email = "ann@example.com" };

            // Uses an empty AgentConfiguration and a null worker; in both rows the agent must stay
            // unregistered.
            Assert.False(new Registration.AccountActivator(new AgentConfiguration()).ActivateAccount(profile, "pw", null, ""));
            Assert.False(_agent.Api.IsRegistered());
        }

        /// <summary>
        /// Subclasses AccountMigrator only to reach GetRegistrationCmdLine from the test, with a
        /// fixed account number and a profile holding just the email.
        /// </summary>
        private class Migrator : Registration.AccountMigrator
        {
            public Migrator() : base(new AgentConfiguration())
            {
            }

            public string CommandLine(string email, string password) => GetRegistrationCmdLine(new UserProfile { Email = email }, password, "12345-67890");
        }

        /// <summary>The activation command line of a migration: the credentials come through Windows' argument splitting intact.</summary>
        [Theory]
        [InlineData("ann@example.com", "plain")]
        [InlineData("ann lee@example.com", "pa ss\"1")]
        [InlineData("ann@example.com", "C:\\dir\\")]
        [InlineData("ann@example.com", "a\\\"b\\\\")]
        [InlineData("ann@example.com", "")]
        public void MigrationCommandLineKeepsEachCredentialOneArgument(string email, string password)
        {
            string commandLine = new Migrator().CommandLine(email, password);

            // WindowsShell.Arguments splits the line as a Windows program would, with the program
            // name dropped. Under those rules, backslashes are literal except before a quote, so a
            // quoted C:\dir\ needs its trailing backslash doubled, or the closing quote is read as
            // text. An empty password must still come out as its own empty argument.
            Assert.Equal(new[] { "-account", "12345-67890", "-techid", email, "-password", password },
                WindowsShell.Arguments("AgentActivate.exe " + commandLine));
        }
    }
}
