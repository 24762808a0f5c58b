namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// Where the billing / cluster-assignment service is: read from the program's CommonSettings
    /// section (applicationSettings IxnoLia.Properties.CommonSettings), the one the programs'
    /// own CommonSettings classes read.
    /// </summary>
    public sealed class BillingServiceSettings : global::System.Configuration.ApplicationSettingsBase
    {
        private static BillingServiceSettings defaultInstance = ((BillingServiceSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new BillingServiceSettings())));

        public static BillingServiceSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Reads the section of the programs' CommonSettings, where the provider would look for one
        /// named after this class.
        /// </summary>
        public override global::System.Configuration.SettingsContext Context
        {
            get
            {
                global::System.Configuration.SettingsContext context = base.Context;
                context["GroupName"] = "IxnoLia.Properties.CommonSettings";
                return context;
            }
        }

        /// <summary>Address of the service's SOAP endpoint.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://assignment.example/AssignmentService.svc")]
        public string AssignmentServiceMachineName
        {
            get
            {
                return ((string)(this["AssignmentServiceMachineName"]));
            }
        }

        /// <summary>Address of the service's stand-in on this machine, used in unit test (mock) mode.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:8732/AssignmentService.svc/")]
        public string UnitTestAssignmentServiceUrl
        {
            get
            {
                return ((string)(this["UnitTestAssignmentServiceUrl"]));
            }
        }
    }
}
