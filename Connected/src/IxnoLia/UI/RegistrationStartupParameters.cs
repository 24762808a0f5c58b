/*
 * Declares the registration command-line arguments, registers a validator for each, and reads
 * their values back. A first name or last name given explicitly takes precedence over fullname,
 * which is split at its first space only when neither of the two is given. Most validators accept
 * any value; relaunchedafterupgrade must be true or false, and reactivate must carry no value
 * because only its presence counts. The RelaunchedAfterUpgrade setter writes into
 * SettingsCollection, so later reads see the new value.
 */
using System.Collections.Generic;

namespace IxnoLia.UI
{
    public class RegistrationStartupParameters : StartupParameters
    {
        /// <summary>
        /// Keys shared by SettingsCollection lookups and the validator map below.
        /// </summary>
        public const string FirstNameArgumentKey = "firstname";
        public const string LastNameArgumentKey = "lastname";
        public const string FullNameArgumentKey = "fullname";
        public const string EmailArgumentKey = "email";
        public const string RelaunchedAfterUpgradeKey = "relaunchedafterupgrade";
        public const string ReactivateKey = "reactivate";
        public const string PasswordKey = "pwd";

        public RegistrationStartupParameters(IEnumerable<string> args)
            : base (args)
        {
        }

        #region Public Properties

        public string FirstNameHelp
        {
            get { return CommandLineArgumentUtilityMap[FirstNameArgumentKey].CommandArgumentHelp; }
        }

        public string FirstName
        {
            get
            {
                if(SettingsCollection.ContainsKey(FirstNameArgumentKey))
                {
                    return SettingsCollection[FirstNameArgumentKey];
                }
                else if (!SettingsCollection.ContainsKey(LastNameArgumentKey))
                {
                    // With fullname "Ann Lee" and neither firstname nor lastname given, this
                    // returns "Ann".
                    return GetParsedFirstName(FullName);
                }

                // Reached when only lastname is given; the first name is then empty and fullname
                // is ignored.
                return string.Empty;
            }
            
        }

        public string LastNameHelp
        {
            get { return CommandLineArgumentUtilityMap[LastNameArgumentKey].CommandArgumentHelp; }
        }

        public string LastName
        {
            get
            {
                if (SettingsCollection.ContainsKey(LastNameArgumentKey))
                {
                    return SettingsCollection[LastNameArgumentKey];
                }
                else if (!SettingsCollection.ContainsKey(FirstNameArgumentKey))
                {
                    // With fullname "Ann Lee" this returns "Lee"; with just "Ann" it returns an
                    // empty string.
                    return GetParsedLastName(FullName);
                }

                return string.Empty;
            }
        }

        public string FullNameHelp
        {
            get { return CommandLineArgumentUtilityMap[FullNameArgumentKey].CommandArgumentHelp; }
        }

        public string FullName
        {
            get
            {
                if (SettingsCollection.ContainsKey(FullNameArgumentKey))
                {
                    return SettingsCollection[FullNameArgumentKey];
                }
                return string.Empty  ;
            }
        }

        public string EmailAddressHelp
        {
            get { return CommandLineArgumentUtilityMap[EmailArgumentKey].CommandArgumentHelp; }
        }

        public string EmailAddress
        {
            get
            {
                if (SettingsCollection.ContainsKey(EmailArgumentKey))
                {
                    return SettingsCollection[EmailArgumentKey];
                }
                return string.Empty  ;
            }
        }

        public bool RelaunchedAfterUpgrade
        {
            get
            {
                if (SettingsCollection.ContainsKey(RelaunchedAfterUpgradeKey))
                {
                    string relaunchedInString = SettingsCollection[RelaunchedAfterUpgradeKey];
                    // The comparison ignores case, so "TRUE" counts as true while any other text,
                    // including "yes", reads as false.
                    if (relaunchedInString.ToLower() == "true")
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
            set
            {
                // Stores bool.TrueString ("True") or bool.FalseString ("False"), both of which the
                // getter's lowercase comparison reads back correctly.
                if (value)
                    SettingsCollection[RelaunchedAfterUpgradeKey] = bool.TrueString;
                else
                    SettingsCollection[RelaunchedAfterUpgradeKey] = bool.FalseString;
            }
        }

        public bool IsReactivateRequested
        {
            // Presence alone sets this; the validator requires the value itself to be empty.
            get { return SettingsCollection.ContainsKey(ReactivateKey); }
        }

        public string Password
        {
            get
            {
                if (SettingsCollection.ContainsKey(PasswordKey))
                {
                    return SettingsCollection[PasswordKey];
                }
                return string.Empty;
            }
        }
        #endregion Public Properties

        #region Private Class Methods

        /// <summary>
        /// These validators accept any value, so every string is kept.
        /// </summary>
        private static bool FirstNameValidateSetting(string value)
        {
            return true;
        }

        private static bool LastNameValidateSetting(string value)
        {
            return true;
        }

        private bool FullNameValidateSetting(string value)
        {
            return true;
        }

        private static bool EmailValidateSetting(string value)
        {
            return true;
        }

        private bool RelaunchedAfterUpgradeValidateSetting(string value)
        {
            // Only "true" or "false" in any letter case passes, so "TRUE" is accepted and "1" is
            // rejected.
            if (value.ToLower() == bool.TrueString.ToLower() || value.ToLower() == bool.FalseString.ToLower())
            {
                return true;
            }

            return false;
        }

        private static bool ReactivateValidateSetting(string value)
        {
            // Reactivate is a flag without a value, so it passes only for a null or empty value.
            return string.IsNullOrEmpty(value);
        }

        private static bool PasswordValidateSetting(string value)
        {
            return true;
        }

        private static string GetParsedFirstName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) 
                return string.Empty;

            // Only a plain space separates the parts; a tab or other whitespace does not split the
            // name.
            int idxOfFirstWhitespace = fullName.IndexOf(' ');
            if (idxOfFirstWhitespace > -1)
            {
                // "Mary Ann Lee" yields "Mary"; a leading space, as in " Lee", yields an empty
                // first name.
                return fullName.Substring(0, idxOfFirstWhitespace);
            }
            else
                return fullName;
            
        }

        private static string GetParsedLastName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) 
                return string.Empty;
                
            int idxOfFirstWhitespace = fullName.IndexOf(' ');
            if (idxOfFirstWhitespace > -1)
            {
                int startIndex = idxOfFirstWhitespace + 1;
                // For "Mary Ann Lee" the space is at index 4, so the start is 5 and the length is
                // 12 - 5 = 7, giving "Ann Lee".
                int length  =  fullName.Length - (idxOfFirstWhitespace + 1);
                return fullName.Substring(startIndex, length);
            }
            else
                return string.Empty;
        }
        #endregion Private Class Methods


        #region Protected Methods

        /// <summary>
        /// Adds the seven registration keys after the base entries; Dictionary.Add throws if the
        /// base map already holds one of them.
        /// </summary>
        protected override Dictionary<string, CommandLineArgumentUtility> GenerateCommandLineArgumentUtilityMap()
        {
            Dictionary<string, CommandLineArgumentUtility> dictionary = base.GenerateCommandLineArgumentUtilityMap();
            dictionary.Add(FirstNameArgumentKey, new CommandLineArgumentUtility(FirstNameValidateSetting, FirstNameArgumentKey));
            dictionary.Add(LastNameArgumentKey, new CommandLineArgumentUtility(LastNameValidateSetting, LastNameArgumentKey));
            dictionary.Add(EmailArgumentKey, new CommandLineArgumentUtility(EmailValidateSetting, EmailArgumentKey));
            dictionary.Add(FullNameArgumentKey, new CommandLineArgumentUtility(FullNameValidateSetting, FullNameArgumentKey));
            dictionary.Add(RelaunchedAfterUpgradeKey, new CommandLineArgumentUtility(RelaunchedAfterUpgradeValidateSetting, RelaunchedAfterUpgradeKey));
            dictionary.Add(ReactivateKey, new CommandLineArgumentUtility(ReactivateValidateSetting, ReactivateKey));
            dictionary.Add(PasswordKey, new CommandLineArgumentUtility(PasswordValidateSetting, PasswordKey));

            return dictionary;
        }
    

        #endregion

    }
}
