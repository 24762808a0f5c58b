using System;

namespace IxnoLia.UI
{
    /// <summary>
    /// The agent could not take over (migrate) the account; AccountActionStatus tells how it ended.
    /// </summary>
    public class MigrationException : Exception
    {
        public MigrationException(string message, AccountActionStatus accountActionStatus)
            : base(message)
        {
            AccountActionStatus = accountActionStatus;
        }

        public AccountActionStatus AccountActionStatus { get; private set; }
    }

    /// <summary>
    /// How an account action of the agent (a migration) ended: its kind, its state and the error code.
    /// </summary>
    public class AccountActionStatus
    {
        public string eAccountActionType;
        public string status;
        public int errorCode;
    }
}
