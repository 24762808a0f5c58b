using System;
using System.Globalization;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// A time as the user reads it, e.g. 01/26/2010 5:24 PM in the user's culture.
    /// </summary>
    public static class DateTimeFormatter
    {
        public static string FormatFriendlyDateTime(DateTime time)
        {
            return time.ToString("g", CultureInfo.CurrentCulture);
        }
    }
}
