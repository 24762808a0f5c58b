/*
 * Polls the agent on a pool thread while any protocol activity runs, and hands each transfer
 * status to the backup or retrieve view model. When the activity stops, it reads the agent's logs
 * to decide between success and failure. StartProgress marks a mode as followed, raises
 * OnProgressStart and queues Follow; Follow clears the mark and then raises OnProgressSuccess or
 * OnProgressFailure on the pool thread. The single shared instance keeps one locked set of
 * followed modes, so each mode has at most one follower at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxnoLia.UI.Controls.Progress.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.UserLogs;
using log4net;

namespace IxnoLia.UI.Controls.Progress
{
    /// <summary>
    /// Follows the agent's backup or retrieve until it ends: keeps the progress view models up to
    /// date, then tells success from failure by the outcome of the event the agent logged for it.
    /// </summary>
    public class ProgressController
    {
        /// <summary>
        /// A transfer's end is noticed up to about this long after it happens.
        /// </summary>
        private const int PollMilliseconds = 500;

        private static readonly ILog Log = LogManager.GetLogger(typeof(ProgressController));
        private static readonly ProgressController Instance = new ProgressController();

        private readonly HashSet<ProgressMode> _following = new HashSet<ProgressMode>();

        public event Action<ProgressMode> OnProgressStart;
        public event Action<ProgressMode> OnProgressSuccess;
        public event Action<ProgressMode, uint> OnProgressFailure;

        private ProgressController()
        {
            BViewModel = new ProgressViewModel();
            RViewModel = new ProgressViewModel();
        }

        public static ProgressController GetInstance()
        {
            return Instance;
        }

        /// <summary>The progress of the backup.</summary>
        public ProgressViewModel BViewModel { get; private set; }

        /// <summary>The progress of the retrieve.</summary>
        public ProgressViewModel RViewModel { get; private set; }

        /// <summary>Follows the transfer of that kind on a thread of its own, unless it is followed already.</summary>
        public void StartProgress(ProgressMode mode)
        {
            lock (_following)
            {
                // Add returns false when the mode is followed already, so a second call returns
                // without raising OnProgressStart.
                if (!_following.Add(mode))
                {
                    return;
                }
            }
            // Copying the event to a local keeps another thread from making it null between the
            // test and the call.
            Action<ProgressMode> start = OnProgressStart;
            if (start != null)
            {
                start(mode);
            }
            ThreadPool.QueueUserWorkItem(state => Follow(mode));
        }

        private void Follow(ProgressMode mode)
        {
            bool success = false;
            try
            {
                IAgentServiceApi api = SoapAgentServiceApi.GetInstance();
                ProgressViewModel viewModel = mode == ProgressMode.Backup ? BViewModel : RViewModel;
                while (api.isAnyProtocolActivityInProgress())
                {
                    viewModel.Update(api.GetTransferStatus());
                    Thread.Sleep(PollMilliseconds);
                }
                string eventName = mode == ProgressMode.Backup ? "Backup" : "Retrieve";
                // The last logged event of that kind decides: if there is no such event, or its
                // image is Fail, the transfer counts as failed.
                LogEvent last = UserLogsFactory.DeserializeUserLogs(api.GetLogs()).FindLast(logEvent => logEvent.EventName == eventName);
                success = last != null && last.ImageType != LogEvent.OutcomeImageType.Fail;
            }
            catch (Exception e)
            {
                Log.Error("Could not follow the " + mode + " progress.", e);
            }
            finally
            {
                // The mark is removed before the events are raised, so a handler can start
                // following the same mode again.
                lock (_following)
                {
                    _following.Remove(mode);
                }
            }
            if (success)
            {
                Action<ProgressMode> handler = OnProgressSuccess;
                if (handler != null)
                {
                    handler(mode);
                }
            }
            else
            {
                Action<ProgressMode, uint> handler = OnProgressFailure;
                if (handler != null)
                {
                    // Failure always reports 0, even when an exception ended the follow.
                    handler(mode, 0);
                }
            }
        }
    }
}
