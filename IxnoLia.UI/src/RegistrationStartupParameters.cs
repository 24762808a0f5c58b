/*
 * Defines the registration command line options as keys, registers a validation method for each in
 * the inherited argument map, and reads the values the base class collected in SettingsCollection.
 * The name properties fall back on each other: an explicit first or last name wins, an explicit
 * value for the other part suppresses parsing, and otherwise the full name is split at its first
 * space. Flag options are read either by their presence alone or as case-insensitive true or false
 * text. Help strings are looked up in the argument map by the same keys, so each key used here
 * must be added in GenerateCommandLineArgumentUtilityMap.
 */
using System;
using System.Collections.Generic;

namespace IxnoLia.UI
{
    public class RegistrationStartupParameters : StartupParameters
    {
        #region Public Members
        /// <summary>
        /// Each key serves as both the SettingsCollection lookup and the argument map entry, so the
        /// two stay in step only while the same constant is used in both places.
        /// </summary>
        public const string FirstNameArgumentKey = "firstname";
        public const string LastNameArgumentKey = "lastname";
        public const string FullNameArgumentKey = "fullname";
        public const string EmailArgumentKey = "email";
        public const string RelaunchedAfterUpgradeKey = "relaunchedafterupgrade"; 
        public const string ReactivateKey = "reactivate";
        public const string PasswordKey = "pwd";
        public RegistrationStartupParameters(IEnumerable<string> args)
            :base(args)
        { }

        /// <summary>
        /// Help note to tell end user when to pass in value.
        /// </summary>
        public string FirstNameHelp
        {
            get
            {
                return CommandLineArgumentUtilityMap[FirstNameArgumentKey].CommandArgumentHelp;
            }
        }
        /// <summary>
        /// user who should be associated with cluster.
        /// </summary>
        public string FirstName
        {
            get
            {
                // If firstname is given, it wins over anything in fullname.
                if (this.SettingsCollection.ContainsKey(FirstNameArgumentKey))
                {
                    return this.SettingsCollection[FirstNameArgumentKey];
                }
                else
                {
                    // Only a last name was given, so the first name stays empty instead of being
                    // taken from fullname; explicit and parsed parts are never mixed.
                    if (this.SettingsCollection.ContainsKey(LastNameArgumentKey)) return string.Empty;

                    // Neither part was given: a fullname of Ada Byron King yields Ada, and no
                    // fullname yields an empty string.
                    return GetParsedFirstName(this.FullName);
                }
            }
        }

        /// <summary>
        /// Help note to tell end user when to pass in value.
        /// </summary>
        public string LastNameHelp
        {
            get
            {
                return CommandLineArgumentUtilityMap[LastNameArgumentKey].CommandArgumentHelp;
            }
        }
        /// <summary>
        /// user who should be associated with cluster.
        /// </summary>
        public string LastName
        {
            get
            {
                if (this.SettingsCollection.ContainsKey(LastNameArgumentKey))
                {
                    return this.SettingsCollection[LastNameArgumentKey];
                }
                else
                {
                    // Mirrors the FirstName rule: an explicit first name alone leaves the last
                    // name empty rather than parsed.
                    if (this.SettingsCollection.ContainsKey(FirstNameArgumentKey)) return string.Empty;

                    // A fullname of Ada Byron King yields Byron King, which is everything after
                    // the first space.
                    return GetParsedLastName(this.FullName);
                }
            }
        }

        /// <summary>
        /// Help note to tell end user when to pass in value.
        /// </summary>
        public string FullNameHelp
        {
            get
            {
                return CommandLineArgumentUtilityMap[FullNameArgumentKey].CommandArgumentHelp;
            }
        }

        /// <summary>
        /// user who should be associated with cluster.
        /// </summary>
        public string FullName
        {
            get
            {
                // Returns an empty string, never null, when the option is absent, and
                // GetParsedFirstName and GetParsedLastName treat that as nothing to parse.
                if (this.SettingsCollection.ContainsKey(FullNameArgumentKey))
                {
                    return this.SettingsCollection[FullNameArgumentKey];
                }
                else
                    return string.Empty ;
            }
        }

        /// <summary>
        /// Help note to tell end user when to pass in value.
        /// </summary>
        public string EmailAddressHelp
        {
            get
            {
                return CommandLineArgumentUtilityMap[EmailArgumentKey].CommandArgumentHelp;
            }
        }
        /// <summary>
        /// user who should be associated with cluster.
        /// </summary>
        public string EmailAddress
        {
            get
            {
                if (this.SettingsCollection.ContainsKey(EmailArgumentKey))
                {
                    return this.SettingsCollection[EmailArgumentKey];
                }
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// specify whether or not the application was relaunched after an upgrade
        /// </summary>
        public bool RelaunchedAfterUpgrade
        {
            get
            {
                if (this.SettingsCollection.ContainsKey(RelaunchedAfterUpgradeKey))
                {
                    string val = this.SettingsCollection[RelaunchedAfterUpgradeKey];
                    // Compared after ToLower, so True, TRUE and true all count; any other text
                    // reads as false, as does an absent key.
                    if (val.ToLower() == "true")
                        return true;
                    else
                        return false;
                }
                return false;
            }
            set 
            {
                // Stores the text True or False, which the getter reads back case-insensitively
                // and which RelaunchedAfterUpgradeValidateSetting accepts.
                if(value)
                    this.SettingsCollection[RelaunchedAfterUpgradeKey] = "True";
                else
                    this.SettingsCollection[RelaunchedAfterUpgradeKey] = "False";
            }
        }

        /// <summary>
        /// If present reactivates a previously registered device and performs reregistration
        /// </summary>
        public bool IsReactivateRequested
        {
            get
            {
                // Only the presence of the key matters; ReactivateValidateSetting is registered to
                // accept the option only when it has no value.
                return this.SettingsCollection.ContainsKey(ReactivateKey);
            }
        }

        public string Password
        {
            get
            {
                // Returns the password text as given, or an empty string when the option is
                // absent. Given with no value (as the agent client starts a reactivation), it is
                // the line on standard input (InputLine).
                if(this.SettingsCollection.ContainsKey(PasswordKey)) 
                {
                    if (this.SettingsCollection[PasswordKey].Length == 0)
                    {
                        return InputLine;
                    }
                    return this.SettingsCollection[PasswordKey];
                }
                else 
                {
                    return string.Empty;
                }
            }
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Ensure an expected comamnd line value meets necessary criteria (restrictions).  
        /// Many times this is a "no" op and simply returns true.
        /// </summary>
        /// <param name="value">string value to check</param>
        /// <returns>Whether or not a value is one of a few set of restricted values</returns>
        private static Boolean FirstNameValidateSetting(String value)
        {
            // Accepts any value; the other name, e-mail and password checks below do the same.
            return true;
        }

        /// <summary>
        /// Ensure an expected comamnd line value meets necessary criteria (restrictions).  
        /// Many times this is a "no" op and simply returns true.
        /// </summary>
        /// <param name="value">string value to check</param>
        /// <returns>Whether or not a value is one of a few set of restricted values</returns>
        private static Boolean LastNameValidateSetting(String value)
        {
            return true;
        }

        /// <summary>
        /// Ensure an expected comamnd line value meets necessary criteria (restrictions).  
        /// Many times this is a "no" op and simply returns true.
        /// </summary>
        /// <param name="value">string value to check</param>
        /// <returns>Whether or not a value is one of a few set of restricted values</returns>
        private Boolean FullNameValidateSetting(String value)
        {
            return true;
        }

        /// <summary>
        /// Ensure an expected comamnd line value meets necessary criteria (restrictions).  
        /// Many times this is a "no" op and simply returns true.
        /// </summary>
        /// <param name="value">string value to check</param>
        /// <returns>Whether or not a value is one of a few set of restricted values</returns>
        private static Boolean EmailValidateSetting(String value)
        {
            return true;
        }

        private Boolean RelaunchedAfterUpgradeValidateSetting(String value)
        {
            // Case-insensitive to match the getter: only true or false in any casing passes, so a
            // value such as yes or 1 is rejected.
            if(value.ToLower() == "true" || value.ToLower() =="false")
                return true;

            return false;
        }

        /// <summary>
        /// Ensures reactivate param is specified with no other value
        /// </summary>
        /// <remarks>Should have been designed-in from day one. Because it was not, this change was implemented to avoid breaking backwards compatibility.</remarks>
        /// <param name="value">Parameter value</param>
        private static bool ReactivateValidateSetting(String value)
        {
            // Passes only when the option carries no value, so reactivate works as a bare switch.
            return String.IsNullOrEmpty(value);
        }

        private static bool PasswordValidateSetting(string value)
        {
            return true;
        }

        /// <summary>
        /// Rarely used this method takes the first index and files out the "FirstName" of a string
        /// and trims the rest.  It is generally assumed that FirstName LastName is the parsed format
        /// </summary>
        private static string GetParsedFirstName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return  string.Empty;
            }

            // Splits at the first space only, so any further spaces stay in the last name.
            int index = fullName.IndexOf(' ');

            if (index > -1)
            {
                // The substring ends before the space; a leading space gives index 0 and so an
                // empty first name, with the rest going to the last name.
                return fullName.Substring(0, index);
            }
            else
            {
                // No space: the whole text, such as Cher, is taken as the first name, and
                // GetParsedLastName returns empty for it.
                return fullName;
            }
        }

        /// <summary>
        /// Rarely used this method takes the first index and files out the "LastName" of a string
        /// and trims the front.  It is generally assumed that FirstName LastName is the parsed format
        /// </summary>
        private static string GetParsedLastName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return string.Empty;
            }
            int index = fullName.IndexOf(' ');

            if (index > -1)
            {
                // Counts the characters after the space: for Ada Byron King, length 14 and index 3
                // give 14 - 4 = 10, so Substring(4, 10) is Byron King.
                int length = fullName.Length - (index + 1);
                return fullName.Substring(index + 1, length);
            }
            else
            {
                // No space means no last name; the whole text went to the first name.
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds expected commandline args and their associated validation method to a Dictionary collection
        /// </summary>
        protected override Dictionary<String, CommandLineArgumentUtility> GenerateCommandLineArgumentUtilityMap()
        {
            //List of system defined command line args.
            Dictionary<String, CommandLineArgumentUtility> localSection = base.GenerateCommandLineArgumentUtilityMap();

            // Starts from the inherited map and adds each registration key with its check.
            // Dictionary.Add throws ArgumentException if a key is already present, so these keys
            // must differ from each other and from those the base class adds.
            localSection.Add(FirstNameArgumentKey, new StartupParameters.CommandLineArgumentUtility(FirstNameValidateSetting, FirstNameArgumentKey));
            localSection.Add(LastNameArgumentKey, new StartupParameters.CommandLineArgumentUtility(LastNameValidateSetting, LastNameArgumentKey));
            localSection.Add(EmailArgumentKey, new StartupParameters.CommandLineArgumentUtility(EmailValidateSetting, EmailArgumentKey));
            localSection.Add(FullNameArgumentKey, new StartupParameters.CommandLineArgumentUtility(FullNameValidateSetting, FullNameArgumentKey));
            localSection.Add(RelaunchedAfterUpgradeKey, new StartupParameters.CommandLineArgumentUtility(RelaunchedAfterUpgradeValidateSetting, RelaunchedAfterUpgradeKey));
            localSection.Add(ReactivateKey, new StartupParameters.CommandLineArgumentUtility(ReactivateValidateSetting, ReactivateKey));
            localSection.Add(PasswordKey, new StartupParameters.CommandLineArgumentUtility(PasswordValidateSetting, PasswordKey));

            return localSection;
        }
        #endregion
    }
}
