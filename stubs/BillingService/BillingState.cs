// STAND-IN for the billing / cluster-assignment / sign-in service: the state it keeps (see Program.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.Model.Service;

namespace BillingServiceStandIn
{
    /// <summary>Everything the service holds; saved as billing.json.</summary>
    public class BillingState
    {
        /// <summary>The last number given to an account, subscription or payment.</summary>
        public long LastNumber;
        public List<Account> Accounts = new List<Account>();
        public List<Device> Devices = new List<Device>();
        /// <summary>The plans; the one priced 0 is the free trial.</summary>
        public List<SubscriptionPlan> Plans = new List<SubscriptionPlan>();
        public List<Promotion> PromotionalCodes = new List<Promotion>();
        public List<Cluster> Clusters = new List<Cluster>();
        /// <summary>Tax in percent by "country-state", or by country.</summary>
        public Dictionary<string, decimal> TaxRates = new Dictionary<string, decimal>();
        /// <summary>The computers (device IDs) that have had the free trial: each has it once.</summary>
        public List<string> TrialDevices = new List<string>();

        public long Next() => ++LastNumber;

        /// <summary>The billing account of the email (in any case), or null.</summary>
        public Account AccountOf(string email) => Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

        /// <summary>The billing account of the email whose password hashes to passwordHash, or null.</summary>
        public Account SignInHashed(string email, string passwordHash)
        {
            Account account = AccountOf(email);
            return account?.PasswordHash == passwordHash ? account : null;
        }

        public Account SignIn(string email, string password) => SignInHashed(email, PreRegistrationHelper.GetPasswordHash(password));

        /// <summary>The account of the user on the device, or null.</summary>
        public Device DeviceOf(Account account, string deviceId) =>
            account == null ? null : Devices.FirstOrDefault(d => d.Owner == account.Id && d.Account.DeviceSerialNumber == deviceId);

        public Device DeviceOf(string deviceId) => Devices.FirstOrDefault(d => d.Account.DeviceSerialNumber == deviceId);

        /// <summary>A paid plan by its rate plan ID, or null.</summary>
        public SubscriptionPlan PaidPlan(string productRatePlanId) => Plans.FirstOrDefault(p => p.ProductRatePlanId == productRatePlanId && p.ListPrice > 0);

        /// <summary>The device gives itself up from every account but the one kept.</summary>
        public void FreeDevice(string deviceId, Device kept)
        {
            foreach (Device device in Devices.Where(d => d != kept && d.Account.DeviceSerialNumber == deviceId))
            {
                device.Account.DeviceSerialNumber = string.Empty;
            }
        }

        /// <summary>A subscription to the plan from start, for one billing period.</summary>
        public SubscriptionPlan Subscribe(SubscriptionPlan plan, DateTime start, bool autoRenew) => new SubscriptionPlan
        {
            SubscriptionPlanId = "S" + Next(),
            ProductRatePlanId = plan.ProductRatePlanId,
            ProductRatePlanChargeId = plan.ProductRatePlanChargeId,
            Name = plan.Name,
            ListPrice = plan.ListPrice,
            BillingPeriodMonths = plan.BillingPeriodMonths,
            AutoRenew = autoRenew,
            SubscriptionStartDate = start,
            SubscriptionEndDate = start.AddMonths(plan.BillingPeriodMonths)
        };

        public decimal TaxRate(string country, string state) =>
            TaxRates.TryGetValue(country + "-" + state, out decimal rate) || TaxRates.TryGetValue(country ?? "", out rate) ? rate : 0m;
    }

    /// <summary>A user's billing account.</summary>
    public class Account
    {
        public string Id;
        public string Email;
        public string PasswordHash;
        public string FirstName;
        public string LastName;
        public bool Locked;
        /// <summary>The code of the last password reset it asked for, until used.</summary>
        public string ResetCode;
        /// <summary>The card on file, its number masked.</summary>
        public PaymentInfo Card;
    }

    /// <summary>The backup account of one device in the data center.</summary>
    public class Device
    {
        /// <summary>The ID of the billing account it belongs to.</summary>
        public string Owner;
        public long AccountNumber;
        public UserAccount Account;
        /// <summary>'A' active, 'T' registration not finished.</summary>
        public char Status;
        public bool DeletionRequested;
        public DateTime Updated;
        public SubscriptionPlan Subscription;
    }

    /// <summary>A promotional code: a percentage off one plan, or off every plan when ProductRatePlanId is null.</summary>
    public class Promotion
    {
        public string Code;
        public string ProductRatePlanId;
        public decimal Percent;
        public DateTime? Expires;
    }

    /// <summary>A cluster of backup servers and the community it serves.</summary>
    public class Cluster
    {
        public PlanType PlanType;
        public AgentConfiguration Configuration;
    }
}
