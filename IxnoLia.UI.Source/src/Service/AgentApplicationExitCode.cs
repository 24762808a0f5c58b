namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// Exit codes of the update helper, telling the outcome of an update.
    /// </summary>
    public enum AgentApplicationExitCode
    {
        Success = 0,
        InstallerLaunchRequested = 10,
        UpgradeNotAvailableBeforeInstall = 11,
        SoftwareUpgradeCheckCouldntReachServerBeforeInstall = 12,
        SystemException = 13
    }
}
