using System;

namespace Connected.ClusterAssignmentService.Datacontracts
{
    /// <summary>
    /// How the billing service sees this device for an email and password. The registration
    /// program and the agent client name the same answers differently: both names
    /// stand.
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>Unknown email or wrong password.</summary>
        Invalid,
        LockedAccount,
        /// <summary>The device is the active device of one of the user's accounts.</summary>
        Registered,
        /// <summary>None of the user's accounts is on this device.</summary>
        Unregistered,
        /// <summary>One of the user's accounts names this device but its registration did not finish: it is to be recovered.</summary>
        UserAccountMigration,
        /// <summary>The account's cluster is not one the service knows.</summary>
        ConnectionFailure,

        InvalidCredentials = Invalid,
        AccountLocked = LockedAccount,
        StatusOk = Registered,
        NotRegistered = Unregistered,
        Unknown = UserAccountMigration,
        InvalidServersGroup = ConnectionFailure
    }

    /// <summary>The kind of community a cluster serves.</summary>
    public enum PlanType
    {
        Trial,
        Standard
    }

    /// <summary>What a cluster assignment asks for.</summary>
    public class PreregistrationInfo
    {
        public PlanType SubscriptionPlanType { get; set; }
    }

    /// <summary>The cluster an account is assigned to: what the agent needs to reach it.</summary>
    public class AgentConfiguration
    {
        public string PrimaryIPaddress { get; set; }
        public int[] PrimaryPorts { get; set; }
        public string SecondaryIPaddress { get; set; }
        public int[] SecondaryPorts { get; set; }
        public int CommunityID { get; set; }
        public int ConfigurationID { get; set; }
        public string Certificate { get; set; }
    }

    /// <summary>One backup account of a user: one device's account on a cluster.</summary>
    public class UserAccount
    {
        /// <summary>The account's migration ID.</summary>
        public string ID { get; set; }
        /// <summary>The name of the computer the account backs up.</summary>
        public string AccountName { get; set; }
        /// <summary>The hardware ID of the device the account was last on; empty when the device moved to another account.</summary>
        public string DeviceSerialNumber { get; set; }
        public string PrimaryClusterServer { get; set; }
        public string SecondaryClusterServer { get; set; }
        public int CommunityID { get; set; }
        public int ConfigurationID { get; set; }
        public string Certificate { get; set; }
    }

    /// <summary>The ID of a user's billing account.</summary>
    public class UserAccountID
    {
        public string ID { get; set; }
    }

    public class ContactInfo
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    /// <summary>The outcome of moving an account to a device.</summary>
    public class ConnectedAccountNumStatus
    {
        public bool Success { get; set; }
        /// <summary>The account's status: 'A' active, 'T' registration not finished.</summary>
        public char Status { get; set; }
        public long AccountNumber { get; set; }
    }

    /// <summary>The state of the account of a device.</summary>
    public class ConnectedAccountStatus
    {
        public bool Success { get; set; }
        /// <summary>'A' active, 'T' registration not finished, 'D' deleted.</summary>
        public char Status { get; set; }
        /// <summary>Its deletion was asked for, or its subscription has ended.</summary>
        public bool IsDeletionEligible { get; set; }
    }

    /// <summary>
    /// A plan that can be bought (SubscriptionPlanId null), or the subscription of a device to one.
    /// </summary>
    public class SubscriptionPlan
    {
        public string SubscriptionPlanId { get; set; }
        public string ProductRatePlanId { get; set; }
        public string ProductRatePlanChargeId { get; set; }
        public string Name { get; set; }
        public decimal? ListPrice { get; set; }
        /// <summary>The months one payment buys.</summary>
        public int BillingPeriodMonths { get; set; }
        public bool? AutoRenew { get; set; }
        public DateTime? SubscriptionStartDate { get; set; }
        public DateTime? SubscriptionEndDate { get; set; }
    }

    /// <summary>A promotional price of a plan.</summary>
    public class UserPrice
    {
        public string ProductRatePlanId { get; set; }
        /// <summary>The amount taken off the list price.</summary>
        public decimal? Discount { get; set; }
        /// <summary>The price after the discount.</summary>
        public decimal? NetAmount { get; set; }
    }

    /// <summary>A card and its billing address. Read back, the number shows its last four digits only.</summary>
    public class PaymentInfo
    {
        public string CreditCardType { get; set; }
        public string CreditCardHolderName { get; set; }
        public string CreditCardNumber { get; set; }
        public int CreditCardExpirationMonth { get; set; }
        public int CreditCardExpirationYear { get; set; }
        public string CreditCardSecurityCode { get; set; }
        public string CreditCardAddress1 { get; set; }
        public string CreditCardAddress2 { get; set; }
        public string CreditCardCity { get; set; }
        public string CreditCardState { get; set; }
        public string CreditCardPostalCode { get; set; }
        public string CreditCardCountry { get; set; }
    }

    /// <summary>A purchase of a plan for a device, with the card on file.</summary>
    public class UserSubscription
    {
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        public string DeviceId { get; set; }
        public bool AutoRenew { get; set; }
        public string ProductRatePlanId { get; set; }
        public string ProductRatePlanChargeId { get; set; }
    }

    /// <summary>The invoice a purchase would make, with the card to pay it; the card is kept on file.</summary>
    public class SubscriptionPreview : PaymentInfo
    {
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        public string DeviceId { get; set; }
        public bool AutoRenew { get; set; }
        public string ProductRatePlanId { get; set; }
        public string ProductRatePlanChargeId { get; set; }
    }

    public class InvoiceInfo
    {
        public bool Success { get; set; }
        public decimal? Tax { get; set; }
    }

    public class PurchaseStatus
    {
        public bool Success { get; set; }
        /// <summary>Why a purchase failed, shown after the failure message.</summary>
        public string TransactionStatus { get; set; }
        public string PaymentNumber { get; set; }
    }
}
