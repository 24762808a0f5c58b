using System.Threading;
using System.Windows.Threading;

namespace IxnoLia.UI.Source
{
    /// <summary>
    /// Where the program's first sign-in stands (ApplicationContext.InitialLoginAttemptCurrentStatus).
    /// </summary>
    public enum InitialLoginState
    {
        /// <summary>No sign-in has been tried yet.</summary>
        Unknown,

        /// <summary>A sign-in waits for the login window to be allowed on screen.</summary>
        Pending,

        /// <summary>The login window of the first sign-in is allowed on screen.</summary>
        InProgress,

        /// <summary>The first sign-in is over (IndicateInitialLoginCompleted).</summary>
        Completed
    }

    /// <summary>
    /// The login waits: work that needs credentials waits for the first sign-in
    /// (WaitForInitialLogin), and each login prompt waits until the program allows one login
    /// window on screen (WaitForLoginWindowVisible / AllowOneLoginRequestToProceed); one is allowed
    /// at the start, and the program allows the next when it is on screen (not in the tray).
    /// A wait on a UI thread keeps that thread's dispatcher running.
    /// </summary>
    public partial class ApplicationContext
    {
        private readonly AutoResetEvent _loginWindowAllowed = new AutoResetEvent(true);
        private readonly ManualResetEvent _initialLoginCompleted = new ManualResetEvent(false);
        private volatile InitialLoginState _initialLoginState = InitialLoginState.Unknown;

        /// <summary>
        /// Where the first sign-in stands; IndicateInitialLoginCompleted sets it to Completed and
        /// releases WaitForInitialLogin.
        /// </summary>
        public InitialLoginState InitialLoginAttemptCurrentStatus
        {
            get { return _initialLoginState; }
            protected set { _initialLoginState = value; }
        }

        /// <summary>The program's first login attempt is over (its window shows who is logged in).</summary>
        public void IndicateInitialLoginCompleted()
        {
            _initialLoginCompleted.Set();
            InitialLoginAttemptCurrentStatus = InitialLoginState.Completed;
        }

        /// <summary>
        /// A sign-in is about to prompt the user.
        /// </summary>
        public void IndicateInitialLoginPending()
        {
            InitialLoginAttemptCurrentStatus = InitialLoginState.Pending;
        }

        /// <summary>
        /// Blocks until the first sign-in is over.
        /// </summary>
        public void WaitForInitialLogin()
        {
            Wait(_initialLoginCompleted);
        }

        /// <summary>
        /// Blocks until a login window may be shown, and takes that turn.
        /// </summary>
        public void WaitForLoginWindowVisible()
        {
            Wait(_loginWindowAllowed);
            if (InitialLoginAttemptCurrentStatus == InitialLoginState.Pending)
            {
                InitialLoginAttemptCurrentStatus = InitialLoginState.InProgress;
            }
        }

        /// <summary>
        /// Lets one waiting (or the next) login prompt show its window.
        /// </summary>
        public void AllowOneLoginRequestToProceed()
        {
            _loginWindowAllowed.Set();
        }

        private static void Wait(WaitHandle handle)
        {
            if (handle.WaitOne(0))
            {
                return;
            }
            if (Dispatcher.FromThread(Thread.CurrentThread) == null)
            {
                handle.WaitOne();
                return;
            }
            var frame = new DispatcherFrame();
            RegisteredWaitHandle registration = ThreadPool.RegisterWaitForSingleObject(
                handle, (state, timedOut) => frame.Continue = false, null, Timeout.Infinite, true);
            Dispatcher.PushFrame(frame);
            registration.Unregister(null);
        }
    }
}
