using System;
using System.Collections.Generic;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.AsyncHelpers;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// The operations of the billing / cluster-assignment / sign-in service that the programs call.
    /// Operations given an email and password refuse a wrong password: a null or false answer, or
    /// an error where the callers expect one (FindExistingAccounts, GetContactInfo).
    /// </summary>
    public interface IBillingServiceApi
    {
        /// <summary>
        /// Asks in the background how the service sees this device for the email and password, then
        /// raises completed on the dispatcher (a WPF Dispatcher: its BeginInvoke; on the worker
        /// thread when null), with the status or the error.
        /// </summary>
        void IsDeviceRegisteredAsync(string email, string password, string deviceId, object dispatcher,
            EventHandler<AsyncEventArgsGeneric<DeviceStatus>> completed);

        /// <summary>The user's backup accounts, most recently used first.</summary>
        List<UserAccount> FindExistingAccounts(string email, string password);

        /// <summary>The user's billing account, or null.</summary>
        UserAccountID GetUserAccountID(string email, string password);

        bool EmailExists(string email);

        /// <summary>Creates the billing account of a new user.</summary>
        bool CreateAccount(string email, string password, string firstName, string lastName);

        ContactInfo GetContactInfo(string email, string password);

        /// <summary>Emails the user a code that lets them set a new password; false for an unknown email.</summary>
        bool RequestPasswordReset(string email);

        /// <summary>Sets a new password with the code emailed by RequestPasswordReset; false when the code is wrong.</summary>
        bool ResetPassword(string email, string resetCode, string newPassword);

        /// <summary>Picks the cluster for a new account: a trial cluster when info is null.</summary>
        AgentConfiguration AssignToCluster(PreregistrationInfo info);

        /// <summary>
        /// Creates the backup account of the device in the data center, under the user's billing
        /// account; another account of the user on this device gives the device up.
        /// </summary>
        bool CreateDCAccount(string deviceId, string machineName, string email, string firstName, string lastName,
            int communityId, int configurationId, string primaryServer, string secondaryServer);

        /// <summary>
        /// Updates the account of the device: the cluster values given (null leaves one as it is)
        /// and its deletion request: "TRUE" asks for deletion, "FALSE" reactivates the account,
        /// "ActivationFailed" marks its registration as not finished.
        /// </summary>
        bool UpdateAccount(string deviceId, int? communityId, int? configurationId, string deletionRequested,
            string primaryServer = null, string secondaryServer = null);

        /// <summary>Moves the account from the device it was on to this one.</summary>
        ConnectedAccountNumStatus MigrateAccount(string deviceSerialNumber, string deviceId, string accountMigrationId,
            string primaryServer, string secondaryServer, string computerName);

        /// <summary>Gives the device's account its free trial, unless it already has a subscription.</summary>
        bool SubscribeUserToFreePlan(string email, string password, string deviceId);

        /// <summary>The subscription of the device's account, or null.</summary>
        SubscriptionPlan GetUserSubscriptionPlan(string email, string password, string deviceId);

        /// <summary>The plans that can be bought, cheapest first.</summary>
        List<SubscriptionPlan> GetAvailablePlans();

        /// <summary>The card on file, or null.</summary>
        PaymentInfo GetPaymentInfo(string email, string password, string deviceId);

        /// <summary>Changes the card on file.</summary>
        bool SetPaymentInfo(string email, string password, string deviceId, PaymentInfo paymentInfo);

        /// <summary>The promotional prices the code gives, one per plan it applies to.</summary>
        List<UserPrice> GetPriceByPromoCode(string promoCode);

        /// <summary>The invoice of a purchase, with its tax; keeps the card on file.</summary>
        InvoiceInfo GetInvoiceData(SubscriptionPreview preview, string deviceId);

        /// <summary>Buys the plan for the device with the card on file.</summary>
        PurchaseStatus UpgradeToPaidPlan(UserSubscription subscription);

        bool SetAutoRenew(string email, string password, string deviceId, string subscriptionPlanId, bool autoRenew);

        /// <summary>Pays the device's plan for one more period.</summary>
        bool RenewSubscription(string email, string password, string deviceId);

        /// <summary>Ends the device's subscription now; its account may then be deleted.</summary>
        bool CancelSubscription(string email, string password, string deviceId);

        ConnectedAccountStatus GetConnectedAccountStatus(string deviceId);
    }
}
