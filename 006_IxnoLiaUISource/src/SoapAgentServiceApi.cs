using IxnoLia.UI.Source.SoapAgentServiceWebReference;

namespace IxnoLia.UI.Source
{
    /// <summary>
    /// The agent service client over SOAP. One instance is shared; its address is the setting
    /// AgentServiceUrl.
    /// </summary>
    public class SoapAgentServiceApi : IAgentServiceApi
    {
        private static readonly object InstanceLock = new object();
        private static IAgentServiceApi _instance;

        private readonly AgentService _service;

        protected SoapAgentServiceApi()
        {
            _service = new AgentService(Properties.Settings.Default.AgentServiceUrl);
        }

        /// <summary>
        /// The shared instance; a new one first checks that the service answers.
        /// </summary>
        public static IAgentServiceApi GetInstance()
        {
            lock (InstanceLock)
            {
                if (_instance == null)
                {
                    var api = new SoapAgentServiceApi();
                    api.KeepAlive();
                    _instance = api;
                }
                return _instance;
            }
        }

        /// <summary>
        /// Releases the shared instance; the next GetInstance opens a new one.
        /// </summary>
        public static void DestroyInstance()
        {
            lock (InstanceLock)
            {
                _instance = null;
            }
        }

        public void KeepAlive()
        {
            _service.Invoke<object>("KeepAlive");
        }

        public string GetLogs()
        {
            return _service.Invoke<string>("GetLogs");
        }
    }
}
