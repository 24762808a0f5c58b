using System.IO;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// The promotional code this installation came with: the text of PromotionalCode.txt in the
    /// agent's data folder.
    /// </summary>
    public static class PromotionalCode
    {
        public const string FileName = "PromotionalCode.txt";

        /// <summary>The code, or an empty string when there is none.</summary>
        public static string Read()
        {
            string path = Path.Combine(ApplicationInfo.ApplicationDataPath, FileName);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
    }
}
