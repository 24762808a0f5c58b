using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IxnoLia.UI.Source;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxnoLia.Tests
{
    /// <summary>Paths of the built programs and stand-ins, and temporary folders.</summary>
    public static class Repo
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "IxnoLia.slnx")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ixnolia-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the stand-in bin/stubs/{name}/{name} with the arguments and returns once it answers
        /// (its first line says where).
        /// </summary>
        public static Process StartStandIn(string name, params string[] args)
        {
            var info = new ProcessStartInfo(Path.Combine(Root, "bin", "stubs", name, name)) { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            Process process = Process.Start(info);
            process.StandardOutput.ReadLine();
            return process;
        }

        /// <summary>Ends a stand-in started by StartStandIn.</summary>
        public static void Stop(Process process)
        {
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>Runs a program and returns its exit code and its output.</summary>
        public static (int ExitCode, string Output) Run(ProcessStartInfo info)
        {
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.UseShellExecute = false;
            using var process = Process.Start(info);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }
    }

    /// <summary>
    /// The agent service stand-in, started on a free port of this machine with a data folder of its
    /// own, asking the billing stand-in that the client is pointed at (a BillingStandIn made before
    /// it); the client library in this process is pointed at it, also in mock mode.
    /// </summary>
    public sealed class AgentStandIn : IDisposable
    {
        private readonly Process _process;

        public string DataFolder { get; }
        public string Url { get; }

        public AgentStandIn()
        {
            DataFolder = Repo.TempFolder();
            Url = "http://127.0.0.1:" + Repo.FreePort() + "/AgentService/";
            _process = Repo.StartStandIn("AgentService", "--data", DataFolder, "--url", Url,
                "--billing", UI.Source.Service.BillingServiceSettings.Default.UnitTestAssignmentServiceUrl);
            UI.Source.Properties.Settings.Default["AgentServiceUrl"] = Url;
            UI.Source.Properties.Settings.Default["UnitTestAgentServiceUrl"] = Url;
            UI.Source.Properties.Settings.Default["ApplicationDataPath"] = DataFolder;
            SoapAgentServiceApi.DestroyInstance();
        }

        public IAgentServiceApi Api => SoapAgentServiceApi.GetInstance();

        /// <summary>Writes a data file of the agent's from its XML text.</summary>
        public void WriteFile(string name, string xml) => File.WriteAllText(Path.Combine(DataFolder, name), xml);

        /// <summary>
        /// A copy of the agent's console programs (GetLogs.exe, ZipAgent.exe) whose config points at
        /// this stand-in and its data folder.
        /// </summary>
        public string CopyAgentPrograms()
        {
            string folder = Repo.TempFolder();
            foreach (string file in Directory.GetFiles(Path.Combine(Repo.Root, "bin", "Agent")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            string settings = "<applicationSettings><IxnoLia.UI.Source.Properties.Settings>"
                + "<setting name=\"AgentServiceUrl\" serializeAs=\"String\"><value>" + Url + "</value></setting>"
                + "<setting name=\"ApplicationDataPath\" serializeAs=\"String\"><value>" + DataFolder + "</value></setting>"
                + "</IxnoLia.UI.Source.Properties.Settings></applicationSettings>";
            string sections = "<configSections><sectionGroup name=\"applicationSettings\" type=\"System.Configuration.ApplicationSettingsGroup, System\">"
                + "<section name=\"IxnoLia.UI.Source.Properties.Settings\" type=\"System.Configuration.ClientSettingsSection, System\" /></sectionGroup></configSections>";
            string config = Path.Combine(folder, "GetLogs.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("<configuration>", "<configuration>" + sections + settings));
            return folder;
        }

        /// <summary>Runs one of the console programs under Mono, as the README starts it.</summary>
        public static ProcessStartInfo Mono(string folder, string program, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = folder };
            info.ArgumentList.Add(Path.Combine(folder, program));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["PATH"] = folder + ":" + Path.Combine(Repo.Root, "stubs", "WindowsTools") + ":" + Environment.GetEnvironmentVariable("PATH");
            return info;
        }

        /// <summary>Waits, at most 30 seconds, until the agent runs no transfer.</summary>
        public void WaitForTransfer()
        {
            var watch = Stopwatch.StartNew();
            while (Api.isAnyProtocolActivityInProgress())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("The agent's transfer did not end.");
                Thread.Sleep(50);
            }
        }

        /// <summary>The last event of that name in the agent's log, as the client reads it.</summary>
        public UI.Source.UserLogs.LogEvent LastEvent(string eventName) =>
            UI.Source.UserLogs.UserLogsFactory.DeserializeUserLogs(Api.GetLogs()).FindLast(e => e.EventName == eventName);

        public void Dispose()
        {
            SoapAgentServiceApi.DestroyInstance();
            Repo.Stop(_process);
        }
    }
}
