/*
 * Runs GetLogs.exe under Mono as a child process, from a copy of the agent programs, and checks
 * its exit code and the log file it writes. WriteAccount first seeds the agent's connection,
 * preferences and user-log files, so the output can be matched against known account, version and
 * event text. Other tests remove those files, stop the service or corrupt the event log to reach
 * the default and error paths.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>G1, G2: GetLogs under Mono against the agent stand-in.</summary>
    public class GetLogsTests : IDisposable
    {
        private readonly AgentStandIn _agent = new AgentStandIn();

        public void Dispose() => _agent.Dispose();

        /// <summary>
        /// Builds one LogEvent element whose number, name, day and outcome text vary, so each
        /// event's outcome can be found in the output.
        /// </summary>
        private static string Event(int number, string name, int day, string outcome) =>
            $"<LogEvent><TrueName>{number}</TrueName><EventName>{name}</EventName><StartTime>2026-12-{day:00}T09:00:00</StartTime>"
            + $"<EndTime>2026-12-{day:00}T09:05:00</EndTime><Outcome>{outcome}</Outcome><ImageType>Pass</ImageType></LogEvent>";

        private void WriteAccount()
        {
            _agent.WriteFile("ConnectionInfo.xml", "<ConnectionInfo><AccountNumber>12345-67890</AccountNumber></ConnectionInfo>");
            _agent.WriteFile("UserPrefs.xml", "<UserPrefs><Version>8.8.2.11</Version></UserPrefs>");
            // Writes four backup events numbered 1 to 4 and two retrieve events numbered 5 and 6.
            _agent.WriteFile("UserLogs.xml", "<UserLogs>"
                + string.Concat(Enumerable.Range(1, 4).Select(i => Event(i, "Backup", i, "backup " + i)))
                + Event(5, "Retrieve", 5, "retrieve 5") + Event(6, "Retrieve", 6, "retrieve 6")
                + "</UserLogs>");
        }

        [Fact]
        public void WritesTheLastEntriesOfEachTypeUnderTheDefaultNameInAFolder()
        {
            WriteAccount();
            string programs = _agent.CopyAgentPrograms();
            string output = Repo.TempFolder();

            // "-n 2" keeps the last two of each type. The trailing "/" marks the output as a
            // folder, so the program picks the file name itself.
            var (exitCode, text) = Repo.Run(AgentStandIn.Mono(programs, "GetLogs.exe", "-n", "2", "-l", output + "/"));

            Assert.True(exitCode == 0, text);
            string file = Assert.Single(Directory.GetFiles(output));
            // The default name is built from the account number followed by groups of digits.
            Assert.Matches(@"^Agent_12345-67890_\d\d-\d\d-\d{4}_\d\d-\d\d\.txt$", Path.GetFileName(file));
            string log = File.ReadAllText(file);
            Assert.Contains("Agent version: 8.8.2.11", log);
            Assert.Contains("Account number: 12345-67890", log);
            // With two kept per type, backup 1 and backup 2 are dropped and backups 3 and 4
            // remain.
            Assert.DoesNotContain("backup 2", log);
            Assert.Contains("backup 3", log);
            Assert.Contains("backup 4", log);
            Assert.Contains("retrieve 5", log);
            Assert.Contains("retrieve 6", log);
        }

        [Theory]
        [InlineData("-h")]
        [InlineData("/h")]
        public void HelpPrintsTheUsageAndExitsZero(string option)
        {
            var (exitCode, text) = Repo.Run(AgentStandIn.Mono(_agent.CopyAgentPrograms(), "GetLogs.exe", option));

            Assert.Equal(0, exitCode);
            Assert.Contains("GetLogs [-n number] [-dp path] [-l logfile]", text);
        }

        [Fact]
        public void WithoutTheAgentsFilesTheAccountAndVersionAreDefaultsAndTheNamedFileIsUsed()
        {
            // No account files are written here, so the program falls back to its defaults.
            string programs = _agent.CopyAgentPrograms();
            string file = Path.Combine(Repo.TempFolder(), "dump.txt");

            var (exitCode, text) = Repo.Run(AgentStandIn.Mono(programs, "GetLogs.exe", "-dp", "ignored", "-l", file));

            Assert.True(exitCode == 0, text);
            string log = File.ReadAllText(file);
            Assert.Contains("Agent version: unknown", log);
            Assert.Contains("Account number: 00000-00000", log);
            // Without "-n" the count defaults to 10, and with no events the total is 0.
            Assert.Contains("=== Backup log: last 10 of 0 ===", log);
        }

        [Fact]
        public void WithoutTheServiceItSaysSoInTheFileAndExitsOne()
        {
            string programs = _agent.CopyAgentPrograms();
            // The agent is disposed before the run, so the service cannot be reached.
            _agent.Dispose();
            string file = Path.Combine(Repo.TempFolder(), "dump.txt");

            var (exitCode, _) = Repo.Run(AgentStandIn.Mono(programs, "GetLogs.exe", "-l", file));

            Assert.Equal(1, exitCode);
            Assert.Contains("*** Couldn't access SOAP API. Exiting.", File.ReadAllText(file));
        }

        [Fact]
        public void AnEventLogThatCannotBeReadIsReportedInTheFileAndExitsOne()
        {
            WriteAccount();
            // Cuts the event to its first 60 characters and leaves the root unclosed, so the event
            // log cannot be parsed.
            _agent.WriteFile("UserLogs.xml", "<UserLogs>" + Event(1, "Backup", 1, "backup 1").Substring(0, 60));
            string programs = _agent.CopyAgentPrograms();
            string file = Path.Combine(Repo.TempFolder(), "dump.txt");

            var (exitCode, text) = Repo.Run(AgentStandIn.Mono(programs, "GetLogs.exe", "-l", file));

            Assert.True(exitCode == 1, text);
            string log = File.ReadAllText(file);
            // The account header is written before the logs are read, so it still appears when
            // reading the logs fails.
            Assert.Contains("Account number: 12345-67890", log);
            Assert.Contains("*** Exception writing the logs: ", log);
        }
    }
}
