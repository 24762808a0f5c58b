using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using IxnoLia.UI.Source.Service;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>
    /// The update server stand-in, started on a free port of this machine holding an installer of
    /// the given version; the client library in this process is pointed at it.
    /// </summary>
    public sealed class UpdateStandIn : IDisposable
    {
        private readonly Process _process;

        public string Installer { get; }
        public string Url { get; }

        public UpdateStandIn(string version)
        {
            Installer = Path.Combine(Repo.TempFolder(), "Setup.exe");
            File.WriteAllBytes(Installer, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            Url = "http://127.0.0.1:" + Repo.FreePort() + "/UpdateService/";
            _process = Repo.StartStandIn("UpdateServer", "--installer", Installer, "--version", version, "--url", Url);
            UI.Source.Properties.Settings.Default["UpdateServiceUrl"] = Url;
        }

        public void Dispose() => Repo.Stop(_process);
    }

    /// <summary>U2 and U3's download: the update check of the update helper (MainWindow.worker_CheckForUpdate).</summary>
    public class JalroLioTests
    {
        [Fact]
        public async Task NewerVersionOnTheServerIsAnUpdateWhoseInstallerDownloads()
        {
            using var server = new UpdateStandIn("10.2.7");

            bool needed = UpdateSoftwareService.IsUpdateNeeded(new Version(10, 1, 5, 0), out string url, out string latest);

            Assert.True(needed);
            Assert.Equal("10.2.7.0", latest);
            using var client = new HttpClient();
            Assert.Equal(File.ReadAllBytes(server.Installer), await client.GetByteArrayAsync(url));
        }

        /// <summary>
        /// The version compared is the program's file version (ConnectedRegistration's App), which the
        /// build gives every program alike; the server's, typed in three parts, is answered in four.
        /// </summary>
        [Fact]
        public void NoUpdateWhenTheInstalledVersionIsTheServers()
        {
            Version version = Assert.Single(new[] { "IxnoLia.exe", "ConnectedRegistration.exe", "RootAutoUpdate/JalroLio.exe", "GetLogs.exe", "ZipAgent.exe" }
                .Select(program => new Version(FileVersionInfo.GetVersionInfo(Path.Combine(Repo.Root, "bin", "Agent", program)).FileVersion)).Distinct());
            Assert.NotEqual(new Version(0, 0, 0, 0), version);
            using var server = new UpdateStandIn(version.ToString(3));

            bool needed = UpdateSoftwareService.IsUpdateNeeded(version, out string url, out string latest);

            Assert.False(needed);
            Assert.Equal(version.ToString(), latest);
        }

        [Fact]
        public void UnreachableServerFailsTheCheck()
        {
            UI.Source.Properties.Settings.Default["UpdateServiceUrl"] = "http://127.0.0.1:" + Repo.FreePort() + "/UpdateService/";

            Assert.ThrowsAny<Exception>(() => UpdateSoftwareService.IsUpdateNeeded(new Version(10, 1, 5, 0), out _, out _));
        }
    }
}
