/*
 * Sends each billing, cluster and sign-in operation as a SOAP call: every public method packs its
 * arguments as alternating parameter names and values and passes them to the private Invoke.
 * Invoke builds a new AgentService proxy for the address chosen at that moment and returns the
 * deserialized {operation}Result. The single shared instance is reached through GetInstance, and
 * SetUnitTestMode flips a static flag that every later Invoke reads, so the switch needs no new
 * instance. IsDeviceRegisteredAsync runs its call on a pool thread. The other methods block until
 * the answer arrives and let soap faults and network errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.AsyncHelpers;
using IxnoLia.UI.Source.SoapAgentServiceWebReference;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// The billing / cluster-assignment / sign-in client over SOAP, through the agent service's
    /// proxy (the same envelopes). One instance is shared; its address is the setting
    /// AssignmentServiceMachineName, read at each call.
    /// </summary>
    public class ZuoraBillingService : IBillingServiceApi
    {
        /// <summary>
        /// Built once by the static initializer; the protected constructor keeps other code from
        /// making more instances, except through subclasses.
        /// </summary>
        private static readonly ZuoraBillingService Instance = new ZuoraBillingService();
        /// <summary>
        /// It is volatile so that a SetUnitTestMode on one thread is seen by Invoke calls on pool
        /// threads, such as the one IsDeviceRegisteredAsync queues.
        /// </summary>
        private static volatile bool _unitTestMode;

        protected ZuoraBillingService()
        {
        }

        public static IBillingServiceApi GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// The programs' mock mode: from now on the calls go to the service's stand-in on this
        /// machine (setting UnitTestAssignmentServiceUrl), which answers unpaid.
        /// </summary>
        public static void SetUnitTestMode()
        {
            // Nothing here sets the flag back to false, so the switch lasts for the rest of the
            // process.
            _unitTestMode = true;
        }

        /// <summary>
        /// Settings are read and a proxy is created on every call, so a changed address or mode
        /// applies from the next call on. Null values among namesAndValues are left out of the
        /// envelope. A missing Result element comes back as default(T): false for bool, null for
        /// the reference types.
        /// </summary>
        private static T Invoke<T>(string operation, params object[] namesAndValues)
        {
            BillingServiceSettings settings = BillingServiceSettings.Default;
            var service = new AgentService(_unitTestMode ? settings.UnitTestAssignmentServiceUrl : settings.AssignmentServiceMachineName);
            return service.Invoke<T>(operation, namesAndValues);
        }

        public void IsDeviceRegisteredAsync(string email, string password, string deviceId, object dispatcher,
            EventHandler<AsyncEventArgsGeneric<DeviceStatus>> completed)
        {
            // The method returns at once; the answer, or the error, only arrives through
            // completed.
            ThreadPool.QueueUserWorkItem(state =>
            {
                var args = new AsyncEventArgsGeneric<DeviceStatus>();
                try
                {
                    // Sent as its number: the status has two names for each value.
                    args.ResultData = (DeviceStatus)Invoke<int>("IsDeviceRegistered", "email", email, "password", password, "deviceId", deviceId);
                }
                catch (Exception e)
                {
                    // A failed call still raises completed, with Error set and ResultData never
                    // assigned, so handlers must check Error before reading the status.
                    args.Error = e;
                }
                // Without a dispatcher the handler runs on the pool thread, so it must not touch
                // UI objects directly.
                if (dispatcher == null)
                {
                    completed(this, args);
                }
                else
                {
                    // BeginInvoke(Delegate, object[]) is looked up by reflection on whatever
                    // object was passed, so this class needs no reference to the dispatcher's
                    // type. The handler is queued with (this, args) as its two arguments, and the
                    // pool thread does not wait for it to run.
                    dispatcher.GetType().GetMethod("BeginInvoke", new[] { typeof(Delegate), typeof(object[]) })
                        .Invoke(dispatcher, new object[] { completed, new object[] { this, args } });
                }
            });
        }

        public List<UserAccount> FindExistingAccounts(string email, string password)
        {
            // Parameter names must match the service's element names exactly, since SoapMessage
            // serializes each value under the name given here.
            return Invoke<List<UserAccount>>("FindExistingAccounts", "email", email, "password", password);
        }

        public UserAccountID GetUserAccountID(string email, string password)
        {
            return Invoke<UserAccountID>("GetUserAccountID", "email", email, "password", password);
        }

        public bool EmailExists(string email)
        {
            return Invoke<bool>("EmailExists", "email", email);
        }

        public bool CreateAccount(string email, string password, string firstName, string lastName)
        {
            return Invoke<bool>("CreateAccount", "email", email, "password", password, "firstName", firstName, "lastName", lastName);
        }

        public ContactInfo GetContactInfo(string email, string password)
        {
            return Invoke<ContactInfo>("GetContactInfo", "email", email, "password", password);
        }

        public bool RequestPasswordReset(string email)
        {
            return Invoke<bool>("RequestPasswordReset", "email", email);
        }

        public bool ResetPassword(string email, string resetCode, string newPassword)
        {
            return Invoke<bool>("ResetPassword", "email", email, "resetCode", resetCode, "newPassword", newPassword);
        }

        public AgentConfiguration AssignToCluster(PreregistrationInfo info)
        {
            // A null info is dropped from the envelope by SoapMessage.Write, so the call then
            // carries no info element at all.
            return Invoke<AgentConfiguration>("AssignToCluster", "info", info);
        }

        public bool CreateDCAccount(string deviceId, string machineName, string email, string firstName, string lastName,
            int communityId, int configurationId, string primaryServer, string secondaryServer)
        {
            // communityId and configurationId are plain ints here and so are always sent, unlike
            // the nullable ones of UpdateAccount.
            return Invoke<bool>("CreateDCAccount", "deviceId", deviceId, "machineName", machineName, "email", email,
                "firstName", firstName, "lastName", lastName, "communityId", communityId, "configurationId", configurationId,
                "primaryServer", primaryServer, "secondaryServer", secondaryServer);
        }

        public bool UpdateAccount(string deviceId, int? communityId, int? configurationId, string deletionRequested,
            string primaryServer = null, string secondaryServer = null)
        {
            // A null int? boxes to null and is omitted, as are null server names. For example,
            // communityId 5 with configurationId null sends only a communityId element holding 5
            // of the two.
            return Invoke<bool>("UpdateAccount", "deviceId", deviceId, "communityId", communityId, "configurationId", configurationId,
                "deletionRequested", deletionRequested, "primaryServer", primaryServer, "secondaryServer", secondaryServer);
        }

        public ConnectedAccountNumStatus MigrateAccount(string deviceSerialNumber, string deviceId, string accountMigrationId,
            string primaryServer, string secondaryServer, string computerName)
        {
            return Invoke<ConnectedAccountNumStatus>("MigrateAccount", "deviceSerialNumber", deviceSerialNumber, "deviceId", deviceId,
                "accountMigrationId", accountMigrationId, "primaryServer", primaryServer, "secondaryServer", secondaryServer,
                "computerName", computerName);
        }

        public bool SubscribeUserToFreePlan(string email, string password, string deviceId)
        {
            return Invoke<bool>("SubscribeUserToFreePlan", "email", email, "password", password, "deviceId", deviceId);
        }

        public SubscriptionPlan GetUserSubscriptionPlan(string email, string password, string deviceId)
        {
            return Invoke<SubscriptionPlan>("GetUserSubscriptionPlan", "email", email, "password", password, "deviceId", deviceId);
        }

        public List<SubscriptionPlan> GetAvailablePlans()
        {
            // With no parameters the body holds just an empty GetAvailablePlans element.
            return Invoke<List<SubscriptionPlan>>("GetAvailablePlans");
        }

        public PaymentInfo GetPaymentInfo(string email, string password, string deviceId)
        {
            return Invoke<PaymentInfo>("GetPaymentInfo", "email", email, "password", password, "deviceId", deviceId);
        }

        public bool SetPaymentInfo(string email, string password, string deviceId, PaymentInfo paymentInfo)
        {
            return Invoke<bool>("SetPaymentInfo", "email", email, "password", password, "deviceId", deviceId, "paymentInfo", paymentInfo);
        }

        public List<UserPrice> GetPriceByPromoCode(string promoCode)
        {
            return Invoke<List<UserPrice>>("GetPriceByPromoCode", "promoCode", promoCode);
        }

        public InvoiceInfo GetInvoiceData(SubscriptionPreview preview, string deviceId)
        {
            return Invoke<InvoiceInfo>("GetInvoiceData", "preview", preview, "deviceId", deviceId);
        }

        public PurchaseStatus UpgradeToPaidPlan(UserSubscription subscription)
        {
            return Invoke<PurchaseStatus>("UpgradeToPaidPlan", "subscription", subscription);
        }

        public bool SetAutoRenew(string email, string password, string deviceId, string subscriptionPlanId, bool autoRenew)
        {
            // A false autoRenew is still sent, since only null values are dropped from the
            // envelope.
            return Invoke<bool>("SetAutoRenew", "email", email, "password", password, "deviceId", deviceId,
                "subscriptionPlanId", subscriptionPlanId, "autoRenew", autoRenew);
        }

        public bool RenewSubscription(string email, string password, string deviceId)
        {
            return Invoke<bool>("RenewSubscription", "email", email, "password", password, "deviceId", deviceId);
        }

        public bool CancelSubscription(string email, string password, string deviceId)
        {
            return Invoke<bool>("CancelSubscription", "email", email, "password", password, "deviceId", deviceId);
        }

        public ConnectedAccountStatus GetConnectedAccountStatus(string deviceId)
        {
            return Invoke<ConnectedAccountStatus>("GetConnectedAccountStatus", "deviceId", deviceId);
        }
    }
}
