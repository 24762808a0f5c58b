/*
 * The agent client's command line options on top of the base ones (help, culture, kill, mock,
 * silent): -welcome shows the welcome window, -backupnow starts a backup once the main window is
 * shown, -recover=<account number> puts the agent in migration (recover) mode for that account, and
 * -id=<e-mail> -password=<password> sign in without a prompt (-password with no value: the password
 * is the first line of standard input, as the registration program hands it over, so that it is on
 * no command line). Flags count by their presence; the account number must not be empty.
 */
using System;
using System.Collections.Generic;

namespace IxnoLia.UI
{
    public class AgentStartupParameters : StartupParameters
    {
        public const string WelcomeArgumentKey = "welcome";
        public const string BackupNowArgumentKey = "backupnow";
        public const string RecoverArgumentKey = "recover";
        public const string IdArgumentKey = "id";
        public const string PasswordArgumentKey = "password";

        public AgentStartupParameters(IEnumerable<string> args)
            : base(args)
        {
        }

        public bool DisplayWelcome
        {
            get { return SettingsCollection.ContainsKey(WelcomeArgumentKey); }
        }

        public bool StartBackupNow
        {
            get { return SettingsCollection.ContainsKey(BackupNowArgumentKey); }
        }

        public bool StartRecoverNow
        {
            get { return SettingsCollection.ContainsKey(RecoverArgumentKey); }
        }

        /// <summary>
        /// The account number given with -recover, or an empty string.
        /// </summary>
        public string RecoverAccountNumber
        {
            get { return Value(RecoverArgumentKey); }
        }

        public string Id
        {
            get { return Value(IdArgumentKey); }
        }

        public string Password
        {
            get
            {
                if (SettingsCollection.ContainsKey(PasswordArgumentKey) && Value(PasswordArgumentKey).Length == 0)
                {
                    return InputLine;
                }
                return Value(PasswordArgumentKey);
            }
        }

        /// <summary>
        /// Both -id and -password were given.
        /// </summary>
        public bool CommandLineCredentialsProvided
        {
            get { return Id.Length > 0 && Password.Length > 0; }
        }

        /// <summary>
        /// The help lines of the agent client's own options.
        /// </summary>
        public IEnumerable<string> AgentArgumentsHelp
        {
            get
            {
                foreach (string key in new[] { WelcomeArgumentKey, BackupNowArgumentKey, RecoverArgumentKey, IdArgumentKey, PasswordArgumentKey })
                {
                    yield return CommandLineArgumentUtilityMap[key].CommandArgumentHelp;
                }
            }
        }

        private string Value(string key)
        {
            string value;
            return SettingsCollection.TryGetValue(key, out value) ? value : string.Empty;
        }

        protected override Dictionary<String, CommandLineArgumentUtility> GenerateCommandLineArgumentUtilityMap()
        {
            Dictionary<String, CommandLineArgumentUtility> localSection = base.GenerateCommandLineArgumentUtilityMap();
            Func<string, bool> anyValue = value => true;
            localSection.Add(WelcomeArgumentKey, new CommandLineArgumentUtility(anyValue, WelcomeArgumentKey));
            localSection.Add(BackupNowArgumentKey, new CommandLineArgumentUtility(anyValue, BackupNowArgumentKey));
            localSection.Add(RecoverArgumentKey, new CommandLineArgumentUtility(value => !String.IsNullOrEmpty(value), RecoverArgumentKey));
            localSection.Add(IdArgumentKey, new CommandLineArgumentUtility(anyValue, IdArgumentKey));
            localSection.Add(PasswordArgumentKey, new CommandLineArgumentUtility(anyValue, PasswordArgumentKey));
            return localSection;
        }
    }
}
