// STAND-IN for the billing / cluster-assignment / sign-in service: the operations it answers (see
// Program.cs). It answers unpaid: only emails listed in paid-accounts.txt, written by tests alone,
// get a purchase or renewal through.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.CreditCard;

namespace BillingServiceStandIn
{
    /// <summary>
    /// The service's operations; each public method is the SOAP operation of its name.
    /// </summary>
    public class BillingServiceHost
    {
        public const string StateFileName = "billing.json";
        public const string PaidFileName = "paid-accounts.txt";

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        private readonly object _lock = new object();
        private readonly string _dataFolder;

        public BillingServiceHost(string dataFolder)
        {
            _dataFolder = dataFolder;
        }

        /// <summary>Runs an operation on the state read from billing.json, then saves it.</summary>
        private T Use<T>(Func<BillingState, T> operation)
        {
            lock (_lock)
            {
                string path = Path.Combine(_dataFolder, StateFileName);
                var state = JsonSerializer.Deserialize<BillingState>(File.ReadAllText(path), Json);
                T result = operation(state);
                File.WriteAllText(path, JsonSerializer.Serialize(state, Json));
                return result;
            }
        }

        /// <summary>Whether a payment by the account clears: only for an email that a test listed.</summary>
        private bool PaymentClears(Account account)
        {
            string path = Path.Combine(_dataFolder, PaidFileName);
            return File.Exists(path) && File.ReadAllLines(path).Any(l => string.Equals(l.Trim(), account.Email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Keeps the card on file, its number masked; false for a card that cannot pay.</summary>
        private static bool KeepCard(Account account, PaymentInfo card)
        {
            string digits = CreditCardType.Digits(card.CreditCardNumber);
            if (digits.Length < 12 || new DateTime(Math.Max(card.CreditCardExpirationYear, 1), Math.Clamp(card.CreditCardExpirationMonth, 1, 12), 1).AddMonths(1) <= DateTime.Now)
            {
                return false;
            }
            account.Card = JsonSerializer.Deserialize<PaymentInfo>(JsonSerializer.Serialize<PaymentInfo>(card));
            account.Card.CreditCardNumber = new string('*', digits.Length - 4) + digits.Substring(digits.Length - 4);
            account.Card.CreditCardSecurityCode = null;
            return true;
        }

        private static Account SignedIn(BillingState s, string email, string password) =>
            s.SignIn(email, password) ?? throw new UnauthorizedAccessException("Invalid email or password.");

        public int IsDeviceRegistered(string email, string password, string deviceId) => Use(s =>
        {
            Account account = s.SignIn(email, password);
            Device device = s.DeviceOf(account, deviceId);
            DeviceStatus status =
                account == null ? DeviceStatus.Invalid
                : account.Locked ? DeviceStatus.LockedAccount
                : device == null ? DeviceStatus.Unregistered
                : !s.Clusters.Any(c => c.Configuration.CommunityID == device.Account.CommunityID) ? DeviceStatus.ConnectionFailure
                : device.Status == 'A' ? DeviceStatus.Registered
                : DeviceStatus.UserAccountMigration;
            return (int)status;
        });

        public List<UserAccount> FindExistingAccounts(string email, string password) => Use(s =>
        {
            Account account = SignedIn(s, email, password);
            return s.Devices.Where(d => d.Owner == account.Id).OrderByDescending(d => d.Updated).Select(d => d.Account).ToList();
        });

        public UserAccountID GetUserAccountID(string email, string password) => Use(s =>
        {
            Account account = s.SignIn(email, password);
            return account == null ? null : new UserAccountID { ID = account.Id };
        });

        public bool EmailExists(string email) => Use(s => s.AccountOf(email) != null);

        public bool CreateAccount(string email, string password, string firstName, string lastName) => Use(s =>
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password) || s.AccountOf(email) != null)
            {
                return false;
            }
            s.Accounts.Add(new Account
            {
                Id = "A" + s.Next(), Email = email, PasswordHash = IxnoLia.UI.Source.Model.Service.PreRegistrationHelper.GetPasswordHash(password),
                FirstName = firstName, LastName = lastName
            });
            return true;
        });

        public ContactInfo GetContactInfo(string email, string password) => Use(s =>
        {
            Account account = SignedIn(s, email, password);
            return new ContactInfo { FirstName = account.FirstName, LastName = account.LastName };
        });

        /// <summary>Mails the account a reset code: the mail is outbox/&lt;email&gt;.txt of the data folder.</summary>
        public bool RequestPasswordReset(string email) => Use(s =>
        {
            Account account = s.AccountOf(email);
            if (account == null)
            {
                return false;
            }
            account.ResetCode = Random.Shared.Next(100000, 1000000).ToString();
            string outbox = Directory.CreateDirectory(Path.Combine(_dataFolder, "outbox")).FullName;
            File.WriteAllText(Path.Combine(outbox, account.Email + ".txt"),
                "To: " + account.Email + "\nSubject: Your password reset code\n\nEnter this code to set a new password: " + account.ResetCode + "\n");
            return true;
        });

        public bool ResetPassword(string email, string resetCode, string newPassword) => Use(s =>
        {
            Account account = s.AccountOf(email);
            if (account?.ResetCode == null || account.ResetCode != resetCode?.Trim() || string.IsNullOrEmpty(newPassword))
            {
                return false;
            }
            account.PasswordHash = IxnoLia.UI.Source.Model.Service.PreRegistrationHelper.GetPasswordHash(newPassword);
            account.ResetCode = null;
            return true;
        });

        /// <summary>The cluster of the plan type (trial when not given) that holds the fewest accounts.</summary>
        public AgentConfiguration AssignToCluster(PreregistrationInfo info) => Use(s =>
        {
            PlanType type = info == null ? PlanType.Trial : info.SubscriptionPlanType;
            return s.Clusters.Where(c => c.PlanType == type)
                .OrderBy(c => s.Devices.Count(d => d.Account.CommunityID == c.Configuration.CommunityID))
                .Select(c => c.Configuration).FirstOrDefault()
                ?? throw new InvalidOperationException("No cluster serves " + type + " accounts.");
        });

        public bool CreateDCAccount(string deviceId, string machineName, string email, string firstName, string lastName,
            int communityId, int configurationId, string primaryServer, string secondaryServer) => Use(s =>
        {
            Account account = s.AccountOf(email);
            Cluster cluster = s.Clusters.FirstOrDefault(c => c.Configuration.CommunityID == communityId && c.Configuration.ConfigurationID == configurationId);
            if (account == null || cluster == null || string.IsNullOrEmpty(deviceId))
            {
                return false;
            }
            long number = s.Next();
            var device = new Device
            {
                Owner = account.Id, AccountNumber = number, Status = 'A', Updated = DateTime.Now,
                Account = new UserAccount
                {
                    ID = "M" + number, AccountName = machineName, DeviceSerialNumber = deviceId,
                    PrimaryClusterServer = primaryServer, SecondaryClusterServer = secondaryServer,
                    CommunityID = communityId, ConfigurationID = configurationId, Certificate = cluster.Configuration.Certificate
                }
            };
            s.FreeDevice(deviceId, device);
            s.Devices.Add(device);
            return true;
        });

        public bool UpdateAccount(string deviceId, int? communityId, int? configurationId, string deletionRequested,
            string primaryServer, string secondaryServer) => Use(s =>
        {
            Device device = s.DeviceOf(deviceId);
            if (device == null)
            {
                return false;
            }
            switch ((deletionRequested ?? "").ToUpperInvariant())
            {
                case "TRUE":
                    device.DeletionRequested = true;
                    break;
                case "FALSE":
                    device.DeletionRequested = false;
                    device.Status = 'A';
                    break;
                case "ACTIVATIONFAILED":
                    device.Status = 'T';
                    break;
                default:
                    return false;
            }
            device.Account.CommunityID = communityId ?? device.Account.CommunityID;
            device.Account.ConfigurationID = configurationId ?? device.Account.ConfigurationID;
            device.Account.PrimaryClusterServer = primaryServer ?? device.Account.PrimaryClusterServer;
            device.Account.SecondaryClusterServer = secondaryServer ?? device.Account.SecondaryClusterServer;
            device.Updated = DateTime.Now;
            return true;
        });

        public ConnectedAccountNumStatus MigrateAccount(string deviceSerialNumber, string deviceId, string accountMigrationId,
            string primaryServer, string secondaryServer, string computerName) => Use(s =>
        {
            Device device = s.Devices.FirstOrDefault(d => d.Account.ID == accountMigrationId && d.Account.DeviceSerialNumber == (deviceSerialNumber ?? ""));
            if (device == null || string.IsNullOrEmpty(deviceId))
            {
                return new ConnectedAccountNumStatus { Success = false };
            }
            s.FreeDevice(deviceId, device);
            device.Account.DeviceSerialNumber = deviceId;
            device.Account.AccountName = computerName;
            device.Account.PrimaryClusterServer = primaryServer ?? device.Account.PrimaryClusterServer;
            device.Account.SecondaryClusterServer = secondaryServer ?? device.Account.SecondaryClusterServer;
            device.Updated = DateTime.Now;
            // The reply gives the status the device had (T: its activation never finished, so the wizard
            // activates it afresh); moved here and activated by the wizard, it is registered.
            var moved = new ConnectedAccountNumStatus { Success = true, Status = device.Status, AccountNumber = device.AccountNumber };
            device.Status = 'A';
            return moved;
        });

        public bool SubscribeUserToFreePlan(string email, string password, string deviceId) => Use(s =>
        {
            Device device = s.DeviceOf(s.SignIn(email, password), deviceId);
            if (device == null || device.Subscription == null && s.TrialDevices.Contains(deviceId))
            {
                return false;
            }
            if (device.Subscription == null)
            {
                s.TrialDevices.Add(deviceId);
                device.Subscription = s.Subscribe(s.Plans.First(p => p.ListPrice == 0), DateTime.Now, false);
            }
            return true;
        });

        public SubscriptionPlan GetUserSubscriptionPlan(string email, string password, string deviceId) =>
            Use(s => s.DeviceOf(s.SignIn(email, password), deviceId)?.Subscription);

        /// <summary>
        /// Asked by the agent service stand-in, not the client: the subscription of the account of
        /// that email on the device, as GetUserSubscriptionPlan gives it (the agent keeps no password).
        /// </summary>
        public SubscriptionPlan GetDeviceSubscription(string email, string deviceId) => Use(s => s.DeviceOf(s.AccountOf(email), deviceId)?.Subscription);

        public List<SubscriptionPlan> GetAvailablePlans() => Use(s => s.Plans.Where(p => p.ListPrice > 0).OrderBy(p => p.ListPrice).ToList());

        public PaymentInfo GetPaymentInfo(string email, string password, string deviceId) => Use(s => s.SignIn(email, password)?.Card);

        public bool SetPaymentInfo(string email, string password, string deviceId, PaymentInfo paymentInfo) => Use(s =>
        {
            Account account = s.SignIn(email, password);
            return account != null && paymentInfo != null && KeepCard(account, paymentInfo);
        });

        public List<UserPrice> GetPriceByPromoCode(string promoCode) => Use(s =>
            (from promotion in s.PromotionalCodes
             where string.Equals(promotion.Code, promoCode?.Trim(), StringComparison.OrdinalIgnoreCase)
                   && (promotion.Expires == null || promotion.Expires > DateTime.Now)
             from plan in s.Plans
             where plan.ListPrice > 0 && (promotion.ProductRatePlanId == null || promotion.ProductRatePlanId == plan.ProductRatePlanId)
             let discount = Math.Round(plan.ListPrice.Value * promotion.Percent / 100m, 2)
             select new UserPrice { ProductRatePlanId = plan.ProductRatePlanId, Discount = discount, NetAmount = plan.ListPrice - discount }).ToList());

        /// <summary>The tax on the plan's price at the card's billing address; the card is kept on file.</summary>
        public InvoiceInfo GetInvoiceData(SubscriptionPreview preview, string deviceId) => Use(s =>
        {
            Account account = s.SignInHashed(preview.Email, preview.PasswordHash);
            SubscriptionPlan plan = s.PaidPlan(preview.ProductRatePlanId);
            if (s.DeviceOf(account, deviceId) == null || plan == null || !KeepCard(account, preview))
            {
                return new InvoiceInfo { Success = false };
            }
            decimal tax = Math.Round(plan.ListPrice.Value * s.TaxRate(preview.CreditCardCountry, preview.CreditCardState) / 100m, 2);
            return new InvoiceInfo { Success = true, Tax = tax };
        });

        public PurchaseStatus UpgradeToPaidPlan(UserSubscription subscription) => Use(s =>
        {
            Account account = s.SignInHashed(subscription.Email, subscription.PasswordHash);
            Device device = s.DeviceOf(account, subscription.DeviceId);
            SubscriptionPlan plan = s.PaidPlan(subscription.ProductRatePlanId);
            string refused =
                device == null || plan == null ? "Unknown account, device or plan"
                : account.Card == null ? "No card on file"
                : !PaymentClears(account) ? "Declined"
                : null;
            if (refused != null)
            {
                return new PurchaseStatus { Success = false, TransactionStatus = refused };
            }
            device.Subscription = s.Subscribe(plan, DateTime.Now, subscription.AutoRenew);
            device.DeletionRequested = false;
            return new PurchaseStatus { Success = true, TransactionStatus = "Approved", PaymentNumber = "P" + s.Next() };
        });

        public bool SetAutoRenew(string email, string password, string deviceId, string subscriptionPlanId, bool autoRenew) => Use(s =>
        {
            SubscriptionPlan subscription = s.DeviceOf(s.SignIn(email, password), deviceId)?.Subscription;
            if (subscription == null || subscription.SubscriptionPlanId != subscriptionPlanId)
            {
                return false;
            }
            subscription.AutoRenew = autoRenew;
            return true;
        });

        /// <summary>Charges the card on file for one more period of the paid plan.</summary>
        public bool RenewSubscription(string email, string password, string deviceId) => Use(s =>
        {
            Account account = s.SignIn(email, password);
            Device device = s.DeviceOf(account, deviceId);
            SubscriptionPlan subscription = device?.Subscription;
            if (subscription == null || !(subscription.ListPrice > 0) || account.Card == null || !PaymentClears(account))
            {
                return false;
            }
            DateTime from = subscription.SubscriptionEndDate > DateTime.Now ? subscription.SubscriptionEndDate.Value : DateTime.Now;
            subscription.SubscriptionEndDate = from.AddMonths(subscription.BillingPeriodMonths);
            device.DeletionRequested = false;
            return true;
        });

        public bool CancelSubscription(string email, string password, string deviceId) => Use(s =>
        {
            Device device = s.DeviceOf(s.SignIn(email, password), deviceId);
            if (device?.Subscription == null)
            {
                return false;
            }
            device.Subscription.SubscriptionEndDate = DateTime.Now;
            device.Subscription.AutoRenew = false;
            device.DeletionRequested = true;
            return true;
        });

        public ConnectedAccountStatus GetConnectedAccountStatus(string deviceId) => Use(s =>
        {
            Device device = s.DeviceOf(deviceId);
            return device == null
                ? new ConnectedAccountStatus { Success = false }
                : new ConnectedAccountStatus
                {
                    Success = true, Status = device.Status,
                    IsDeletionEligible = device.DeletionRequested || device.Subscription?.SubscriptionEndDate <= DateTime.Now
                };
        });
    }
}
