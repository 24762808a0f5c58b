using System;

namespace IxnoLia.UI.Source
{
    /// <summary>
    /// Encodes the text fields of the agent's search protocol (patterns, categories, names, paths)
    /// as UTF-8 percent-escapes, so that any file name crosses the protocol unchanged.
    /// </summary>
    public static class StringEncoder
    {
        public static string EncodeString(string value)
        {
            return value == null ? null : Uri.EscapeDataString(value);
        }

        public static string DecodeString(string value)
        {
            return value == null ? null : Uri.UnescapeDataString(value);
        }
    }
}
