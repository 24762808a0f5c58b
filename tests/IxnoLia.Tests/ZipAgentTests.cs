using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>Z1: ZipAgent under Mono, with the cmd.exe and zip.exe stand-ins and the agent stand-in running.</summary>
    public class ZipAgentTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own agent process and
        /// data folder, and Dispose stops them.
        /// </summary>
        private readonly AgentStandIn _agent = new AgentStandIn();

        public void Dispose() => _agent.Dispose();

        [Fact]
        public void TheSupportBundleOnTheDesktopHoldsVersionsListingsAndLogs()
        {
            // The account number written here is expected in the bundle's file name.
            _agent.WriteFile("ConnectionInfo.xml", "<ConnectionInfo><AccountNumber>11111-22222</AccountNumber></ConnectionInfo>");
            string programs = _agent.CopyAgentPrograms();
            string home = Repo.TempFolder();
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            string temp = Repo.TempFolder();
            var info = AgentStandIn.Mono(programs, "ZipAgent.exe");
            info.Environment["HOME"] = home;
            info.Environment["XDG_CONFIG_HOME"] = home;
            info.Environment["TMPDIR"] = temp;

            var (exitCode, text) = Repo.Run(info);

            string[] desktop = Directory.GetFiles(Path.Combine(home, "Desktop"));
            // The program's combined output becomes the failure message if the exit code or the
            // desktop file count is wrong.
            Assert.True(exitCode == 0 && desktop.Length == 1, text);
            string zip = desktop[0];
            Assert.StartsWith("Agent_11111-22222_", Path.GetFileName(zip));
            using var archive = ZipFile.OpenRead(zip);
            var names = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("VersionInfo.txt", names);
            Assert.Contains("DirListing.txt", names);
            Assert.Contains("DataDirListing.txt", names);
            // A text entry named after the zip itself, with a .txt extension.
            Assert.Contains(Path.ChangeExtension(Path.GetFileName(zip), ".txt"), names);
            Assert.Contains("GetLogs.exe.config", names);
            using var versions = new StreamReader(archive.GetEntry("VersionInfo.txt").Open());
            Assert.Contains("GetLogs.exe", versions.ReadToEnd());
            // Every work file that ZipAgent created under TMPDIR must be deleted by the end.
            Assert.Empty(Directory.GetFileSystemEntries(temp));
        }
    }
}
