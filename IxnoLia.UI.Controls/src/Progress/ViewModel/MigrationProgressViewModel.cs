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
    /// Started as a background worker, it raises them on the thread that started it (the window's).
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
            worker.DoWork += (sender, e) => e.Result = WaitForMigrationEnd();
            worker.RunWorkerCompleted += (sender, e) => End((Exception)e.Result);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Polls the agent until the migration has failed or is over.
        /// </summary>
        public void FollowMigration()
        {
            End(WaitForMigrationEnd());
        }

        /// <summary>
        /// Null once the migration is over, else why it failed.
        /// </summary>
        private Exception WaitForMigrationEnd()
        {
            try
            {
                while (true)
                {
                    IAgentServiceApi agent = SoapAgentServiceApi.GetInstance();
                    if (agent.HasMigrationFailed)
                    {
                        var status = new AccountActionStatus { eAccountActionType = SOAPLOGINTYPE.MIGRATION.ToString(), status = "Failed", errorCode = -1 };
                        return new MigrationException(IxnoLia.UI.Resources.Resources.MigrationConfirmation_Migration_Failed, status);
                    }
                    CNSTransferStatus transfer = agent.GetTransferStatus();
                    if (agent.WasMigrationAlreadyRequested && (transfer == null || transfer.eTransferType != SOAPLOGINTYPE.MIGRATION))
                    {
                        return null;
                    }
                    Thread.Sleep(_pollingIntervalMilliseconds);
                }
            }
            catch (Exception e)
            {
                return e;
            }
        }

        private void End(Exception error)
        {
            if (error == null)
            {
                Action handler = OnSuccess;
                if (handler != null)
                {
                    handler();
                }
            }
            else
            {
                Action<Exception> handler = OnError;
                if (handler != null)
                {
                    handler(error);
                }
            }
        }
    }
}
