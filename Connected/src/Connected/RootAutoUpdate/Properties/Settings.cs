namespace Connected.RootAutoUpdate.Properties {
    
    /// <summary>
    /// Settings of the update helper, read from JalroLio.exe.config
    /// (applicationSettings section Connected.RootAutoUpdate.Properties.Settings). The update
    /// server's address is the client library's setting UpdateServiceUrl.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>Milliseconds the installer's download may go without progress before it is cancelled.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30000")]
        public int DownloadTimeout {
            get {
                return ((int)(this["DownloadTimeout"]));
            }
        }
        
        /// <summary>The folder the installer is downloaded to; empty means the user's temporary folder.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PathToDownloadUpdatesTo {
            get {
                return ((string)(this["PathToDownloadUpdatesTo"]));
            }
        }
    }
}
