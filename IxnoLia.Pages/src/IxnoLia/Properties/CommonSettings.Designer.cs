namespace IxnoLia.Properties {
    
    
    /// <summary>
    /// The settings the agent client shares with the other programs (section
    /// IxnoLia.Properties.CommonSettings of its .config file, where the billing client also reads
    /// AssignmentServiceMachineName).
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class CommonSettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static CommonSettings defaultInstance = ((CommonSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new CommonSettings())));
        
        public static CommonSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public int CredentialTimeoutInMinutes {
            get {
                return ((int)(this["CredentialTimeoutInMinutes"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool KeepLoggedIn {
            get {
                return ((bool)(this["KeepLoggedIn"]));
            }
            set {
                this["KeepLoggedIn"] = value;
            }
        }
    }
}
