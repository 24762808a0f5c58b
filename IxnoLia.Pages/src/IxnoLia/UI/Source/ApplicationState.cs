namespace IxnoLia.UI.Source
{
    /// <summary>
    /// What the agent client is doing (AgentApplicationContext.CurrentState).
    /// </summary>
    public enum ApplicationState
    {
        /// <summary>No transfer runs: a backup or a restore may start.</summary>
        Idle,

        /// <summary>A backup (upload) runs.</summary>
        Backup,

        /// <summary>A restore (retrieve) runs.</summary>
        Restore,

        /// <summary>The agent is in migration (recover) mode, taking over another computer's account.</summary>
        Recover,

        /// <summary>The migration succeeded: this computer now backs up the account.</summary>
        MigrationNewSiteReady,

        /// <summary>The migration ended without taking over the account; the client exits.</summary>
        MigrationComplete,

        /// <summary>The subscription was cancelled or has expired: no backup until it is renewed.</summary>
        AccountExpired
    }
}
