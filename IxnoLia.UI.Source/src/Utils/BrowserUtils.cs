using System.Diagnostics;

namespace IxnoLia.UI.Source.Utils
{
    public static class BrowserUtils
    {
        /// <summary>Opens the address in the user's web browser.</summary>
        public static void LaunchUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
