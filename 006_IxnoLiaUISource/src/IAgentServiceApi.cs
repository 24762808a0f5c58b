namespace IxnoLia.UI.Source
{
    /// <summary>
    /// The operations of the agent service (AgentService.exe) that the programs call.
    /// </summary>
    public interface IAgentServiceApi
    {
        /// <summary>Tells the service that a client is still there.</summary>
        void KeepAlive();

        /// <summary>The agent's event log, as a UserLogs XML document.</summary>
        string GetLogs();
    }
}
