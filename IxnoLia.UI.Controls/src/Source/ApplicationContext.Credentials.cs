using System;
using System.Runtime.Caching;
using IxnoLia.UI.Source.Model;

namespace IxnoLia.UI.Source
{
    /// <summary>
    /// The credentials the user signed in with, kept for the program's windows and services: they
    /// expire CredentialTimeoutInMinutes after they were cached, unless the user chose to stay logged
    /// in. A window (AutonomyWindowCachedCredentials) answers the requests for credentials when none
    /// are cached, and shows who is logged in.
    /// </summary>
    public partial class ApplicationContext
    {
        private const string CredentialsCacheKey = "Credentials";

        private readonly MemoryCache _credentialCache = new MemoryCache("Credentials");
        private readonly object _credentialLock = new object();

        /// <summary>The entry now cached: an entry replaced by a newer one is removed unnoticed.</summary>
        private CachedCredentials _cachedCredentials;

        public delegate void RetrieveCredentialsEventHandler(CredentialEventArgs e);

        public delegate void UserLoggedInEventHandler(Credentials credentials);

        public delegate void CredentialsRemovedEventHandler(CredentialsRemovedEventArgs e);

        /// <summary>Raised (by GetCredentials) to ask the user for credentials when none are cached.</summary>
        public event RetrieveCredentialsEventHandler OnRetrieveCredentials;

        /// <summary>Raised when credentials are cached.</summary>
        public event UserLoggedInEventHandler OnUserLoggedIn;

        /// <summary>Raised when the cached credentials are removed or expire.</summary>
        public event CredentialsRemovedEventHandler OnCredentialsRemoved;

        /// <summary>
        /// How long cached credentials last when the user did not choose to stay logged in: the
        /// programs give their setting CommonSettings.CredentialTimeoutInMinutes.
        /// </summary>
        protected virtual int CredentialTimeoutInMinutes
        {
            get { return 20; }
        }

        /// <summary>
        /// Keeps the credentials (replacing any cached), for CredentialTimeoutInMinutes or, when
        /// keepLoggedIn, until removed; raises OnUserLoggedIn.
        /// </summary>
        public void CacheCredentials(Credentials credentials, bool keepLoggedIn = false)
        {
            var entry = new CachedCredentials(credentials);
            var policy = new CacheItemPolicy { RemovedCallback = CredentialsRemovedFromCache };
            if (!keepLoggedIn)
            {
                policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(CredentialTimeoutInMinutes);
            }
            lock (_credentialLock)
            {
                _cachedCredentials = entry;
                _credentialCache.Set(CredentialsCacheKey, entry, policy);
            }
            UserLoggedInEventHandler handler = OnUserLoggedIn;
            if (handler != null)
            {
                handler(credentials);
            }
        }

        /// <summary>
        /// The cached credentials. When none are (or they expired) and requestVisibilityOfLoginWindow,
        /// asks for them (OnRetrieveCredentials, with the login window's heading, button text and
        /// keep-me-logged-in choice) and caches what the user gave; null when the user cancelled.
        /// </summary>
        public Credentials GetCredentials(bool requestVisibilityOfLoginWindow = false, string windowHeading = null,
            string positiveActionButtonContent = null, bool showKeepLoggedIn = true)
        {
            var entry = _credentialCache.Get(CredentialsCacheKey) as CachedCredentials;
            if (entry != null)
            {
                return entry.Credentials;
            }
            RetrieveCredentialsEventHandler handler = OnRetrieveCredentials;
            if (!requestVisibilityOfLoginWindow || handler == null)
            {
                return null;
            }
            var request = new CredentialEventArgs
            {
                WindowHeading = windowHeading,
                PositiveActionButtonContent = positiveActionButtonContent,
                ShowKeepLoggedIn = showKeepLoggedIn
            };
            handler(request);
            if (request.Canceled || request.Credentials == null)
            {
                return null;
            }
            CacheCredentials(request.Credentials, request.KeepLoggedIn);
            return request.Credentials;
        }

        /// <summary>Logs out: removes the cached credentials (OnCredentialsRemoved, reason Removed).</summary>
        public void RemoveCredentials()
        {
            _credentialCache.Remove(CredentialsCacheKey);
        }

        private void CredentialsRemovedFromCache(CacheEntryRemovedArguments arguments)
        {
            var entry = (CachedCredentials)arguments.CacheItem.Value;
            lock (_credentialLock)
            {
                if (entry != _cachedCredentials)
                {
                    return;
                }
                _cachedCredentials = null;
            }
            CredentialsRemovedEventHandler handler = OnCredentialsRemoved;
            if (handler != null)
            {
                handler(new CredentialsRemovedEventArgs(entry.Credentials, arguments.RemovedReason));
            }
        }

        /// <summary>One caching of credentials.</summary>
        private class CachedCredentials
        {
            public CachedCredentials(Credentials credentials)
            {
                Credentials = credentials;
            }

            public Credentials Credentials { get; private set; }
        }
    }
}
