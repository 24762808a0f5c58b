/*
 * Checks how AgentStartupParameters reads a command line, split at spaces, into the options the
 * client acts on at start.
 */
using System;
using System.Linq;
using IxnoLia.UI;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>A1: the agent client's command line.</summary>
    public class AgentCommandLineTests
    {
        /// <summary>
        /// Options match with - or / and in any case, and -silent changes none of these flags. A
        /// value keeps the text after its first =, so p=w stays whole. An empty -recover= starts no
        /// recovery, and credentials count only when both -id and -password are given.
        /// </summary>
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
    }
}
