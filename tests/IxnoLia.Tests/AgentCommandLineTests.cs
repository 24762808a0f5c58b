using System;
using System.Linq;
using System.Runtime.Caching;
using IxnoLia.UI;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>A1, A2: the agent client's command line, and its credential cache as the main window uses it.</summary>
    public class AgentCommandLineTests
    {
        [Theory]
        [InlineData("-welcome -backupnow", true, true, null, false)]
        [InlineData("/BackupNow -silent -Welcome", true, true, null, false)]
        [InlineData("-recover=12345-67890 -id=ann@example.com -password=p=w", false, false, "12345-67890", true)]
        [InlineData("-recover= -id=ann@example.com", false, false, null, false)]
        [InlineData("-recover=12345-67890 -password=secret", false, false, "12345-67890", false)]
        public void TheOptionsSayWhatTheClientDoesAtStart(string commandLine, bool welcome, bool backupNow, string recover, bool credentials)
        {
            var parameters = new AgentStartupParameters(commandLine.Split(' '));

            Assert.Equal((welcome, backupNow), (parameters.DisplayWelcome, parameters.StartBackupNow));
            Assert.Equal((recover != null, recover ?? string.Empty), (parameters.StartRecoverNow, parameters.RecoverAccountNumber));
            Assert.Equal(credentials, parameters.CommandLineCredentialsProvided);
            Assert.True(!credentials || (parameters.Id, parameters.Password) == ("ann@example.com", "p=w"));
            Assert.Contains(parameters.AgentArgumentsHelp, help => help.StartsWith("-recover=", StringComparison.Ordinal));
        }

        /// <summary>The agent client's context, with credentials that expire at once unless kept.</summary>
        private sealed class ExpiringContext : AgentApplicationContext
        {
            public ExpiringContext() : base("none.xml") { }

            protected override int CredentialTimeoutInMinutes => 0;
        }

        [Theory]
        [InlineData(false, false, CacheEntryRemovedReason.Expired)]
        [InlineData(true, false, null)]
        [InlineData(true, true, CacheEntryRemovedReason.Removed)]
        public void CredentialsExpireUnlessTheUserStaysLoggedInAndGoOnLogOut(bool keepLoggedIn, bool logOut, CacheEntryRemovedReason? removed)
        {
            var context = new ExpiringContext();
            CacheEntryRemovedReason? reason = null;
            context.OnCredentialsRemoved += e => reason = e.RemovedReason;
            context.CacheCredentials(new Credentials { ID = "ann@example.com", Password = "secret" }, keepLoggedIn);
            if (logOut)
            {
                context.RemoveCredentials();
            }

            Credentials cached = context.GetCredentials();

            Assert.Equal(removed == null, cached != null);
            Assert.Equal(removed, reason);
        }
    }
}
