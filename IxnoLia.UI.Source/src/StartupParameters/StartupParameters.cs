using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;

namespace IxnoLia.UI
{
    /// <summary>
    /// The command line of a program as options "-key=value" (or "/key=value"; "-key" alone has an
    /// empty value). Each key the program knows has an entry in CommandLineArgumentUtilityMap: a
    /// validator and its help. A known key whose value passes its validator is kept in
    /// SettingsCollection (keys in lower case); an unknown key or a refused value is logged and left
    /// out, so it reads as absent. Programs derive from this class and add their keys in
    /// GenerateCommandLineArgumentUtilityMap. The base options: help (also "?"), culture, kill, mock, silent.
    /// </summary>
    public class StartupParameters
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(StartupParameters));

        public const string HelpArgumentKey = "help";
        public const string ShortHelpArgumentKey = "?";
        public const string CultureArgumentKey = "culture";
        public const string KillArgumentKey = "kill";
        public const string MockArgumentKey = "mock";
        public const string SilentArgumentKey = "silent";

        /// <summary>
        /// A key's validator and help.
        /// </summary>
        public class CommandLineArgumentUtility
        {
            private readonly Func<string, bool> _validateSetting;
            private readonly string _commandArgument;

            public CommandLineArgumentUtility(Func<string, bool> validateSetting, string commandArgument)
            {
                _validateSetting = validateSetting;
                _commandArgument = commandArgument;
            }

            /// <summary>
            /// The help line of the option (resource CommandLineHelp_{option}), or "-option" when it has none.
            /// </summary>
            public string CommandArgumentHelp
            {
                get
                {
                    return IxnoLia.UI.Resources.Resources.ResourceManager.GetString("CommandLineHelp_" + _commandArgument,
                        IxnoLia.UI.Resources.Resources.Culture) ?? "-" + _commandArgument;
                }
            }

            public bool IsValid(string value)
            {
                return _validateSetting(value);
            }
        }

        public StartupParameters(IEnumerable<string> args)
        {
            CommandLineArgumentUtilityMap = GenerateCommandLineArgumentUtilityMap();
            SettingsCollection = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                if (string.IsNullOrEmpty(arg) || (arg[0] != '-' && arg[0] != '/'))
                {
                    Log.Warn("Ignoring a command line argument that is not an option");
                    continue;
                }
                int equals = arg.IndexOf('=');
                string key = (equals < 0 ? arg.Substring(1) : arg.Substring(1, equals - 1)).ToLowerInvariant();
                string value = equals < 0 ? string.Empty : arg.Substring(equals + 1);
                CommandLineArgumentUtility utility;
                if (!CommandLineArgumentUtilityMap.TryGetValue(key, out utility))
                {
                    Log.WarnFormat("Ignoring unknown command line option [{0}]", key);
                }
                else if (!utility.IsValid(value))
                {
                    Log.WarnFormat("Ignoring command line option [{0}]: value not valid", key);
                }
                else
                {
                    SettingsCollection[key] = value;
                }
            }
        }

        /// <summary>
        /// The options given and accepted, by lower-case key.
        /// </summary>
        protected Dictionary<string, string> SettingsCollection { get; private set; }

        protected Dictionary<string, CommandLineArgumentUtility> CommandLineArgumentUtilityMap { get; private set; }

        public bool UserRequestsCommandLineArgumentHelp
        {
            get { return SettingsCollection.ContainsKey(HelpArgumentKey) || SettingsCollection.ContainsKey(ShortHelpArgumentKey); }
        }

        /// <summary>
        /// The culture given with -culture, or null.
        /// </summary>
        public string CultureOverrideValue
        {
            get { return SettingsCollection.ContainsKey(CultureArgumentKey) ? SettingsCollection[CultureArgumentKey] : null; }
        }

        public bool IsKillUIRequest
        {
            get { return SettingsCollection.ContainsKey(KillArgumentKey); }
        }

        public bool IsMockUI
        {
            get { return SettingsCollection.ContainsKey(MockArgumentKey); }
        }

        public bool IsSilentRequest
        {
            get { return SettingsCollection.ContainsKey(SilentArgumentKey); }
        }

        private string _inputLine;

        /// <summary>
        /// The first line of standard input, read once (empty when there is none): a password option
        /// given with no value is handed over there, so that it stands on no command line. It is kept
        /// out of SettingsCollection, so no command line built from that carries it.
        /// </summary>
        protected string InputLine
        {
            get { return _inputLine ?? (_inputLine = Console.In.ReadLine() ?? string.Empty); }
        }

        /// <summary>
        /// The help lines of the base options.
        /// </summary>
        public IEnumerable<string> BaseArgumentsHelp
        {
            get
            {
                return new[] { HelpArgumentKey, CultureArgumentKey, KillArgumentKey, MockArgumentKey, SilentArgumentKey }
                    .Select(key => CommandLineArgumentUtilityMap[key].CommandArgumentHelp);
            }
        }

        /// <summary>
        /// The accepted options as a command line that starts the program with them again: -key="value"
        /// (or -key when the value is empty), quoted by Windows' rules. With escapeQuotes the whole line
        /// is escaped once more, to stand inside a quoted argument of another command line.
        /// </summary>
        public string GetCommandArgumentsAsCallableString(bool escapeQuotes)
        {
            string line = string.Join(" ", SettingsCollection.Select(setting =>
                setting.Value.Length == 0 ? "-" + setting.Key : "-" + setting.Key + "=" + Quote(setting.Value)));
            return escapeQuotes ? Escape(line) : line;
        }

        /// <summary>
        /// The base options; each accepts any value, and flags count by their presence.
        /// </summary>
        protected virtual Dictionary<string, CommandLineArgumentUtility> GenerateCommandLineArgumentUtilityMap()
        {
            Func<string, bool> anyValue = value => true;
            return new Dictionary<string, CommandLineArgumentUtility>
            {
                { HelpArgumentKey, new CommandLineArgumentUtility(anyValue, HelpArgumentKey) },
                { ShortHelpArgumentKey, new CommandLineArgumentUtility(anyValue, HelpArgumentKey) },
                { CultureArgumentKey, new CommandLineArgumentUtility(anyValue, CultureArgumentKey) },
                { KillArgumentKey, new CommandLineArgumentUtility(anyValue, KillArgumentKey) },
                { MockArgumentKey, new CommandLineArgumentUtility(anyValue, MockArgumentKey) },
                { SilentArgumentKey, new CommandLineArgumentUtility(anyValue, SilentArgumentKey) },
            };
        }

        /// <summary>
        /// The value in quotes, so that CommandLineToArgvW gives it back whole; null gives "".
        /// </summary>
        public static string Quote(string value)
        {
            return "\"" + Escape(value ?? string.Empty) + "\"";
        }

        /// <summary>
        /// Windows' rules inside quotes: a quote becomes \", and the backslashes before a quote or
        /// before the closing quote are doubled.
        /// </summary>
        private static string Escape(string text)
        {
            var escaped = new StringBuilder();
            int backslashes = 0;
            foreach (char c in text)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                escaped.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                escaped.Append(c);
                backslashes = 0;
            }
            return escaped.Append('\\', backslashes * 2).ToString();
        }
    }
}
