namespace IxnoLia.UI.Source.SoapAgentServiceWebReference
{
    /// <summary>
    /// SOAP proxy of the billing / cluster-assignment service: the same envelopes as the agent
    /// service's.
    /// </summary>
    public class AssignmentService : AgentService
    {
        public AssignmentService(string url) : base(url)
        {
        }
    }
}
