namespace IxnoLia.UI.Source.Properties {
    
    /// <summary>
    /// Settings of the client library, read from the program's .config file
    /// (applicationSettings section IxnoLia.UI.Source.Properties.Settings).
    /// </summary>
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>Address of the agent service's SOAP endpoint.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:8731/AgentService/")]
        public string AgentServiceUrl {
            get {
                return ((string)(this["AgentServiceUrl"]));
            }
        }
        
        /// <summary>Address of the agent service's stand-in on this machine, used in unit test (mock) mode.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:8731/AgentService/")]
        public string UnitTestAgentServiceUrl {
            get {
                return ((string)(this["UnitTestAgentServiceUrl"]));
            }
        }
        
        /// <summary>The agent's data folder; empty means the common application data folder's Autonomy\Connected Backup.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ApplicationDataPath {
            get {
                return ((string)(this["ApplicationDataPath"]));
            }
        }
        
        /// <summary>Address of the update server (the newest software and its installer).</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:8733/UpdateService/")]
        public string UpdateServiceUrl {
            get {
                return ((string)(this["UpdateServiceUrl"]));
            }
        }
    }
}
