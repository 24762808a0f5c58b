using System;
using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;

namespace IxnoLia.UI.Controls
{
    /// <summary>
    /// The base of a program's main window: it answers its application context's requests for
    /// credentials (RetrieveCredentialsHandler, when a credential is asked for and none is cached)
    /// and follows logins and logouts, each on the window's own thread.
    /// </summary>
    public class AutonomyWindowCachedCredentials : AutonomyWindow
    {
        /// <summary>The program's context, whose credentials the window serves.</summary>
        protected virtual ApplicationContext AppContext
        {
            get { return ApplicationContext.Instance; }
        }

        /// <summary>Joins the window to AppContext's credential events, until the window closes.</summary>
        protected void InitializeCachingEventHandlers()
        {
            ApplicationContext context = AppContext;
            context.OnRetrieveCredentials += RetrieveCredentials;
            context.OnUserLoggedIn += UserLoggedIn;
            context.OnCredentialsRemoved += CredentialsRemoved;
            Closed += (sender, e) =>
            {
                context.OnRetrieveCredentials -= RetrieveCredentials;
                context.OnUserLoggedIn -= UserLoggedIn;
                context.OnCredentialsRemoved -= CredentialsRemoved;
            };
        }

        /// <summary>Asks the user for credentials: fill in e.Credentials, or set e.Canceled.</summary>
        protected virtual void RetrieveCredentialsHandler(CredentialEventArgs e)
        {
            e.Canceled = true;
        }

        protected virtual void UserLoggedInEventHandler(Credentials credentials)
        {
        }

        protected virtual void RemoveCredentialsHandler(CredentialsRemovedEventArgs e)
        {
        }

        /// <summary>The caller waits for the answer, from whichever thread it asked.</summary>
        private void RetrieveCredentials(CredentialEventArgs e)
        {
            Dispatcher.Invoke(new Action(() => RetrieveCredentialsHandler(e)));
        }

        private void UserLoggedIn(Credentials credentials)
        {
            Dispatcher.BeginInvoke(new Action(() => UserLoggedInEventHandler(credentials)));
        }

        private void CredentialsRemoved(CredentialsRemovedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => RemoveCredentialsHandler(e)));
        }
    }
}
