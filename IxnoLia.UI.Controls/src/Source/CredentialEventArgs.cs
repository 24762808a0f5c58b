using System;
using System.Runtime.Caching;
using IxnoLia.UI.Source.Model;

namespace IxnoLia.UI.Source
{
    /// <summary>
    /// A request for credentials when none are cached: the window that answers it asks the user
    /// (with the heading, button text and keep-me-logged-in choice given) and fills in Credentials,
    /// or sets Canceled.
    /// </summary>
    public class CredentialEventArgs : EventArgs
    {
        public string WindowHeading { get; set; }

        public string PositiveActionButtonContent { get; set; }

        public bool ShowKeepLoggedIn { get; set; }

        public Credentials Credentials { get; set; }

        public bool Canceled { get; set; }

        /// <summary>The user asked to stay logged in: the credentials do not expire.</summary>
        public bool KeepLoggedIn { get; set; }
    }

    /// <summary>
    /// Cached credentials are gone: removed (log out) or expired.
    /// </summary>
    public class CredentialsRemovedEventArgs : EventArgs
    {
        public CredentialsRemovedEventArgs(Credentials credentials, CacheEntryRemovedReason removedReason)
        {
            Credentials = credentials;
            RemovedReason = removedReason;
        }

        public Credentials Credentials { get; private set; }

        public CacheEntryRemovedReason RemovedReason { get; private set; }
    }
}
