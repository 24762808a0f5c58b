using System;
using System.ComponentModel;
using System.Threading;
using IxnoLia.UI.Source;

namespace IxnoLia.UI.Controls.Progress.ViewModel
{
    /// <summary>
    /// Follows the agent's migration (recover) of an account on a worker: every polling interval it
    /// asks the agent whether the migration failed (OnError, with a MigrationException) or, once
    /// requested, is over (OnSuccess). An agent that cannot be reached ends it with OnError too.
    /// </summary>
    public class MigrationProgressViewModel
    {
        private readonly int _pollingIntervalMilliseconds;

        public event Action OnSuccess;

        public event Action<Exception> OnError;

        public MigrationProgressViewModel(int pollingIntervalMilliseconds)
        {
            _pollingIntervalMilliseconds = pollingIntervalMilliseconds;
        }

        public void StartProgressAsBackgroundWorker()
        {
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, e) => FollowMigration();
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Polls the agent until the migration has failed or is over.
        /// </summary>
        public void FollowMigration()
        {
            try
            {
                while (true)
                {
                    IAgentServiceApi agent = SoapAgentServiceApi.GetInstance();
                    if (agent.HasMigrationFailed)
                    {
                        var status = new AccountActionStatus { eAccountActionType = SOAPLOGINTYPE.MIGRATION.ToString(), status = "Failed", errorCode = -1 };
                        Raise(new MigrationException(IxnoLia.UI.Resources.Resources.MigrationConfirmation_Migration_Failed, status));
                        return;
                    }
                    CNSTransferStatus transfer = agent.GetTransferStatus();
                    if (agent.WasMigrationAlreadyRequested && (transfer == null || transfer.eTransferType != SOAPLOGINTYPE.MIGRATION))
                    {
                        Action handler = OnSuccess;
                        if (handler != null)
                        {
                            handler();
                        }
                        return;
                    }
                    Thread.Sleep(_pollingIntervalMilliseconds);
                }
            }
            catch (Exception e)
            {
                Raise(e);
            }
        }

        private void Raise(Exception e)
        {
            Action<Exception> handler = OnError;
            if (handler != null)
            {
                handler(e);
            }
        }
    }
}
