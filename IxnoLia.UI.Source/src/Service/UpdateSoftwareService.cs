using System;
using IxnoLia.UI.Source.SoapAgentServiceWebReference;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// The newest software the update server holds: its version and the address of its installer.
    /// </summary>
    public class LatestSoftware
    {
        public string Version { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Asks the update server (setting UpdateServiceUrl; same SOAP envelopes as the agent service)
    /// for the newest software it holds.
    /// </summary>
    public static class UpdateSoftwareService
    {
        /// <summary>
        /// Whether the server holds a newer version than currentVersion; gives that version and its
        /// installer's address either way. Throws when the server cannot be reached.
        /// </summary>
        public static bool IsUpdateNeeded(Version currentVersion, out string urlToSoftware, out string latestSoftwareVersion)
        {
            var service = new AgentService(Properties.Settings.Default.UpdateServiceUrl);
            LatestSoftware latest = service.Invoke<LatestSoftware>("GetLatestSoftware");
            urlToSoftware = latest.Url;
            latestSoftwareVersion = latest.Version;
            return FileUtil.CompareVersions(new Version(latest.Version), currentVersion) > 0;
        }
    }
}
