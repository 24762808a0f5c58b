// STAND-IN for the update server, which no registry serves: a SOAP server on this machine that
// holds one installer file and the software version it installs. GetLatestSoftware answers that
// version, in the four parts of a file version, and the installer's address
// (UpdateSoftwareService.IsUpdateNeeded compares it with the installed version); a GET of that
// address downloads the file (the update helper's DownloadInstaller).
//   UpdateServer --installer file --version 2.0.1 [--url http://127.0.0.1:port/UpdateService/]
// The default address is the client's own setting UpdateServiceUrl.
using System;
using System.IO;
using System.Net;
using IxnoLia.UI.Source.Service;
using StandIns;

namespace UpdateServerStandIn
{
    public class UpdateServerHost
    {
        private readonly string _installer;
        private readonly string _version;
        private readonly string _url;

        public UpdateServerHost(string installer, string version, string url)
        {
            _installer = installer;
            _version = version;
            _url = url.EndsWith("/") ? url : url + "/";
        }

        public LatestSoftware GetLatestSoftware()
        {
            return new LatestSoftware { Version = _version, Url = _url + Path.GetFileName(_installer) };
        }

        /// <summary>
        /// Sends the installer when the request names its file.
        /// </summary>
        public void Download(HttpListenerContext context)
        {
            if (Path.GetFileName(context.Request.Url.AbsolutePath) != Path.GetFileName(_installer))
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "application/octet-stream";
            using (FileStream file = File.OpenRead(_installer))
            {
                context.Response.ContentLength64 = file.Length;
                file.CopyTo(context.Response.OutputStream);
            }
        }

        public static void Main(string[] args)
        {
            string installer = null, version = null;
            string url = IxnoLia.UI.Source.Properties.Settings.Default.UpdateServiceUrl;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--installer") installer = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--version") version = FileVersion(new Version(args[i + 1]));
                else if (args[i] == "--url") url = args[i + 1];
            }
            if (installer == null || version == null || !File.Exists(installer))
            {
                Console.Error.WriteLine("UpdateServer --installer file --version version [--url url]");
                Environment.Exit(1);
            }
            var host = new UpdateServerHost(installer, version, url);
            SoapHost.Serve(host, url, host.Download);
        }

        /// <summary>The version in the four parts of a file version (2.0.1 is 2.0.1.0), as the update helper reads the installed one.</summary>
        private static string FileVersion(Version version) =>
            new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0)).ToString();
    }
}
