/*
 * Divides by 1024 until the value is under 1024 or the unit is TB, keeping at most two decimals;
 * counts below 1024 are shown as bytes.
 */
using System.Globalization;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// A byte count as the user reads it: "512 bytes", "1.5KB", "111.62MB".
    /// </summary>
    public static class FileSizeFormatter
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB" };

        public static string Format(double bytes)
        {
            if (bytes < 1024)
            {
                return string.Format(CultureInfo.CurrentCulture, "{0} bytes", bytes);
            }
            int unit = -1;
            // E.g. 1536 divides once to 1.5 with unit 0, giving "1.5KB".
            while (bytes >= 1024 && unit < Units.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }
            return bytes.ToString("0.##", CultureInfo.CurrentCulture) + Units[unit];
        }
    }
}
