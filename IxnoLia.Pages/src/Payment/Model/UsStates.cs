using System.Collections.Generic;

namespace IxnoLia.Pages.Payment.Model
{
    /// <summary>
    /// The states (and the District of Columbia) of a billing address in the United States, by
    /// their postal abbreviations.
    /// </summary>
    public static class UsStates
    {
        private static readonly string[] States =
        {
            "AL", "AK", "AZ", "AR", "CA", "CO", "CT", "DE", "DC", "FL", "GA", "HI", "ID", "IL", "IN", "IA", "KS",
            "KY", "LA", "ME", "MD", "MA", "MI", "MN", "MS", "MO", "MT", "NE", "NV", "NH", "NJ", "NM", "NY", "NC",
            "ND", "OH", "OK", "OR", "PA", "RI", "SC", "SD", "TN", "TX", "UT", "VT", "VA", "WA", "WV", "WI", "WY"
        };

        public static IList<string> GetStates()
        {
            return States;
        }
    }
}
