using System;

namespace IxnoLia.UI.Source.SOAP.Protocol
{
    /// <summary>
    /// Converts the agent protocol's tdates: whole seconds since 1970-01-01 UTC.
    /// </summary>
    public static class TdateConverter
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>The tdate of a time; a time of unspecified kind is taken as local.</summary>
        public static long ToTdate(DateTime date)
        {
            return (long)(date.ToUniversalTime() - Epoch).TotalSeconds;
        }

        /// <summary>The UTC time of a tdate.</summary>
        public static DateTime FromTdate(long tdate)
        {
            return Epoch.AddSeconds(tdate);
        }
    }
}
