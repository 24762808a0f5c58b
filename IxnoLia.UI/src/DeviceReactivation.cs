/*
 * Reactivates a device that already exists in billing by moving it to a newly assigned cluster. It
 * stops the agent service and fetches contact info and a Standard-plan cluster assignment from the
 * billing service. It then creates the DC account, deletes the agent's certificate and
 * registration files, runs account activation, and writes the outcome back to billing.
 * DeviceReactivator adds that cleanup to the inherited activation and restarts the agent service
 * after a successful activate run. The agent service is restarted on the failure paths, and the
 * SOAP agent service instance is destroyed only when the try block ends without an early return or
 * exception.
 */
using System;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Profile;
using IxnoLia.UI.Source.Service;
using System.IO;
using IxnoLia.UI.Source.Utils;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source.SoapAgentServiceWebReference;

namespace IxnoLia.UI
{
    public class DeviceReactivation
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(App));

        /// <summary>
        /// Returns true only when activation and the billing update after it both succeed.
        /// Exceptions from the billing or activation calls still propagate once the finally block
        /// has run.
        /// </summary>
        public static bool Reactivate(string deviceId)
        {
            Credentials credentials = ApplicationContext.Instance.GetCredentials();
            // Checked before the agent service is stopped, so missing credentials leave the
            // service untouched.
            if (credentials == null)
                throw new Exception("Unable to find credentials in Device Reactivation");

            IBillingServiceApi BillingService = ZuoraBillingService.GetInstance();

            // Stop the AgentService
            bool stopServicePass = false;
            // stopServicePass stays false when the service was not running on entry, so the
            // finally block never starts a service this method did not stop.
            if (ServiceUtility.IsAgentServiceRunning())
            {
                _log.Debug("Agent Service is running, waiting for service to stop...");
                stopServicePass = ServiceUtility.StopService();
                _log.DebugFormat("Agent Service Stop - {0}", stopServicePass ? "Succeeded" : "Failed");
            }

            bool activationResult = false;
            try
            {
                // Retrieve Contact Information...
                ContactInfo contactInfoResult = BillingService.GetContactInfo(credentials.ID, credentials.Password);
                _log.Debug("Assigning account to cluster for a Paid community.");
                PreregistrationInfo preReg = new PreregistrationInfo();
                preReg.SubscriptionPlanType = PlanType.Standard;
                // The assigned community ID, configuration ID and both server addresses are reused
                // for the DC account, the activator and the billing update.
                AgentConfiguration myconfig = BillingService.AssignToCluster(preReg);
                _log.Debug("Cluster assignment to Paid community complete.");

                // Create Registration account and move pc to the new account
                string MachineName = System.Environment.MachineName;

                //the device already exists in the billing side DB, it just needs to be actived at the new cluster and then upate 
                _log.DebugFormat("Creating Account in DC for DeviceId={0} CommunityId={1} ConfigId={2} PrimaryServer={3} SecondaryServer={4}",
                                    deviceId, myconfig.CommunityID, myconfig.ConfigurationID, myconfig.PrimaryIPaddress, myconfig.SecondaryIPaddress);

                bool dcAccountCreationPass = BillingService.CreateDCAccount(deviceId, MachineName, credentials.ID,
                    contactInfoResult.FirstName, contactInfoResult.LastName, myconfig.CommunityID, myconfig.ConfigurationID,
                    myconfig.PrimaryIPaddress, myconfig.SecondaryIPaddress);

                _log.DebugFormat("Creating Account in DC completed for DeviceId={0}", deviceId);
                // StartService is called here whatever stopServicePass says. If it succeeds, the
                // finally block sees the service running and skips a second start. The early
                // return also bypasses DestroyInstance below.
                if (dcAccountCreationPass != true)
                {
                    _log.ErrorFormat("Failed to create DC Account for DeviceId={0}", deviceId);
                    _log.Debug("Agent Service was stopped, waiting for service to start...");
                    bool startServicePass = ServiceUtility.StartService();
                    _log.DebugFormat("Agent Service Start - {0}", startServicePass ? "Succeeded" : "Failed");
                    return false;
                }

                // Activate Device with Loaded Cluster Information
                AltUserProfile altUserProfile = new AltUserProfile();
                altUserProfile.Email = credentials.ID;
                altUserProfile.FirstName = contactInfoResult.FirstName;
                altUserProfile.LastName = contactInfoResult.LastName;
                DeviceReactivator activator = new DeviceReactivator(myconfig);

                // Remove existing Agent Service configuration files
                _log.Debug("Deleting Agent configuration files");
                // Runs before ActivateAccount, so the old account's certificate and registration
                // settings are gone when activation starts.
                activator.RemoveAgentServiceConfigurationFiles();
                _log.Debug("Deleting Agent configuration files completed");

                _log.DebugFormat("Activating Agent Account for DeviceId={0}", deviceId);
                activationResult = activator.ActivateAccount(altUserProfile, credentials.Password);
                _log.DebugFormat("Activating Agent Account for DeviceId={0} completed", deviceId);

                // Update account in BillingService
                if (activationResult)
                {
                    _log.DebugFormat("Updating Billing Info for DeviceId={0}", deviceId);
                    // Overwrites activationResult with the billing update's result. For example,
                    // activation true with an update of false returns false, and the finally block
                    // then restarts a service stopped earlier if it is not running.
                    activationResult = BillingService.UpdateAccount(deviceId, myconfig.CommunityID,
                                            myconfig.ConfigurationID, "FALSE", myconfig.PrimaryIPaddress, myconfig.SecondaryIPaddress);
                    _log.DebugFormat("Updating Billing Info for DeviceId={0} completed", deviceId);
                }
                else
                {
                    _log.ErrorFormat("Agent Activation for DeviceId={0} Failed", deviceId);
                    _log.DebugFormat("Updating Billing Info as 'ACTIVATION FAILED' for DeviceId={0}", deviceId);
                    // Marks the billing record "ActivationFailed" with null community and
                    // configuration IDs. The result is only logged, and the method still returns
                    // false.
                    bool updateAccountPass = BillingService.UpdateAccount(deviceId, null, null,
                                                                "ActivationFailed");
                    _log.DebugFormat("Updating Billing Info for DeviceId={0} completed.", deviceId);
                    if (updateAccountPass == false)
                    {
                        _log.Error("Failed to update Billing Info as 'ACTIVATION FAILED'");
                    }
                }
            }
            finally
            {
                // A reactivation that failed or broke off starts the stopped agent service again,
                // as a failed DC account creation does.
                if (stopServicePass && !activationResult && !ServiceUtility.IsAgentServiceRunning())
                {
                    _log.Debug("Agent Service was stopped, waiting for service to start...");
                    bool startServicePass = ServiceUtility.StartService();
                    _log.DebugFormat("Agent Service Start - {0}", startServicePass ? "Succeeded" : "Failed");
                }
            }
            // Release the service instance so that it doesn't hold onto the device id of the old account.
            SoapAgentServiceApi.DestroyInstance();

            return activationResult;
        }
    }

    /// <summary>
    /// Relies on the base AccountActivator for CertificateFilePath, Log and the activation run,
    /// adding cleanup before activation and a service restart after it.
    /// </summary>
    internal class DeviceReactivator : AccountActivator
    {
        public DeviceReactivator(AgentConfiguration agentConfig)
            : base(agentConfig) { }

        public void RemoveAgentServiceConfigurationFiles()
        {
            // A missing file only produces a warning. File.Delete does nothing for a nonexistent
            // file in an existing directory, so the registration file is still handled.
            if (!File.Exists(CertificateFilePath))
            {
                Log.WarnFormat("Unable to find file: {0}", CertificateFilePath);
            }
            File.Delete(CertificateFilePath);

            // The registration settings file sits in the application data folder under
            // UserProfile.REGISTRATION_FILE_NAME.
            string registrationSettingsPath = Path.Combine(ApplicationInfo.ApplicationDataPath, UserProfile.REGISTRATION_FILE_NAME);
            if (!File.Exists(registrationSettingsPath))
            {
                Log.WarnFormat("Unable to find file: {0}", registrationSettingsPath);
            }
            File.Delete(registrationSettingsPath);
        }

        protected override bool RunActivateExe(string arg)
        {
            bool activateResult = base.RunActivateExe(arg);

            // Starts the agent service only after a successful activate run when it is not already
            // running, and ignores StartService's result. A failed run leaves restarting to the
            // caller.
            if (activateResult && !ServiceUtility.IsAgentServiceRunning())
            {
                ServiceUtility.StartService();
            }

            return activateResult;
        }
    }
}
