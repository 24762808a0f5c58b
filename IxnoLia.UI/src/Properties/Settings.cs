namespace IxnoLia.UI.Properties {
    internal sealed partial class Settings {

        /// <summary>The agent's activation program; a relative path is in this program's folder.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AgentActivate.exe")]
        public string AgentActivateApp {
            get {
                return ((string)(this["AgentActivateApp"]));
            }
        }
    }
}
