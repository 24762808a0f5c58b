/*
 * Extends the shared startup parameters with three arguments for the update helper: the program to
 * launch afterwards, the arguments to pass it, and the installed version.
 * GenerateCommandLineArgumentUtilityMap pairs each key with a validator, and each typed property
 * reads the raw string from SettingsCollection, falling back to an empty string or null when the
 * key is absent. The launch-arguments validator re-parses the value as registration parameters and
 * checks that it survives a round trip, using CommandLineParser, a wrapper over the Windows
 * CommandLineToArgvW function, to split text the way Windows does.
 */
using System.Collections.Generic;
using System.IO;
using IxnoLia.UI.Source;

namespace Connected.RootAutoUpdate
{
    class RootAutoUpdateStartParameters : IxnoLia.UI.StartupParameters
    {
        /// <summary>
        /// These strings are the keys looked up both in SettingsCollection and in the validator
        /// map, so a property and its map entry must use the same constant.
        /// </summary>
        public const string LaunchArgumentKey = "launch";
        public const string LaunchCommandArgsArgumentKey = "launchargs";
        public const string SoftwareVersionArgumentKey = "softwareversion";

        public RootAutoUpdateStartParameters(IEnumerable<string> args)
            : base (args)
        {
        }

        #region Public Properties

        public string LaunchHelp
        {
            get { return CommandLineArgumentUtilityMap[LaunchArgumentKey].CommandArgumentHelp; }
        }

        public string Launch
        {
            get
            {
                if(SettingsCollection.ContainsKey(LaunchArgumentKey))
                {
                    return SettingsCollection[LaunchArgumentKey];
                }
                // An absent key yields an empty string rather than null, so callers can test with
                // string.IsNullOrEmpty.
                return string.Empty;
            }
            
        }

        public string LaunchArgsHelp
        {
            get { return CommandLineArgumentUtilityMap[LaunchCommandArgsArgumentKey].CommandArgumentHelp; }
        }

        public string LaunchArgs
        {
            get
            {
                if (SettingsCollection.ContainsKey(LaunchCommandArgsArgumentKey))
                {
                    return SettingsCollection[LaunchCommandArgsArgumentKey];
                }
                return string.Empty;
            }
        }

        public string SoftwareVersionHelp
        {
            get { return CommandLineArgumentUtilityMap[SoftwareVersionArgumentKey].CommandArgumentHelp; }
        }

        public System.Version SoftwareVersion
        {
            get
            {
                if (SettingsCollection.ContainsKey(SoftwareVersionArgumentKey))
                {
                    // The Version constructor throws on text it cannot parse; the validator
                    // registered in the map uses Version.TryParse, which accepts the same formats.
                    // An absent key returns null.
                    return new System.Version(SettingsCollection[SoftwareVersionArgumentKey]);
                }
                return null;
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Starts from the base map and adds three entries; Dictionary.Add throws ArgumentException
        /// if the base map already holds one of these keys.
        /// </summary>
        protected override Dictionary<string, CommandLineArgumentUtility> GenerateCommandLineArgumentUtilityMap()
        {
            Dictionary<string, CommandLineArgumentUtility> dictionary = base.GenerateCommandLineArgumentUtilityMap();
            dictionary.Add(LaunchArgumentKey, new CommandLineArgumentUtility(LaunchValidateSetting, LaunchArgumentKey));
            dictionary.Add(LaunchCommandArgsArgumentKey, new CommandLineArgumentUtility(LaunchCommandArgsValidateSetting, LaunchCommandArgsArgumentKey));
            dictionary.Add(SoftwareVersionArgumentKey, new CommandLineArgumentUtility(SoftwareVersionValidateSetting, SoftwareVersionArgumentKey));
            return dictionary;
        }

        private bool SoftwareVersionValidateSetting(string value)
        {
            System.Version ignored ;
            return System.Version.TryParse(value, out ignored);
        }

        /// <summary>
        /// Only the pass/fail result is used here; the rebuilt argument string is discarded.
        /// </summary>
        private bool LaunchCommandArgsValidateSetting(string value)
        {
            string validLaunchCommandArgs;
            return CreateValidLaunchCommandArgs(value, out validLaunchCommandArgs );
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Determines if the LaunchCommandArgs provided on startup is valid
        /// If the arguments was valid the out param validArgs will be populated
        /// with the arguments as reconstructed by the registration app context
        /// </summary>
        private bool CreateValidLaunchCommandArgs(string rawArgs, out string validArgs)
        {
            // Assigned before any return so the out parameter is set on every path, as C#
            // requires.
            validArgs = string.Empty; 

            // CommandLineToArgvW parses its first token by program-name rules, and for empty input
            // it returns the current executable's path, so a dummy first token makes every real
            // token parse as an ordinary argument.
            string fakeExeNameAndRawArgs = string.Format("fake.exe {0}", rawArgs);
            List<string> splitFakeExeAndArgs = CommandLineParser.SplitArgs(fakeExeNameAndRawArgs);
            int expectedArgumentCount;
            //Remove the FakeExeName
            if (splitFakeExeAndArgs.Count > 0)
            {
                // The count includes the dummy token; for two raw tokens, for example, the split
                // yields three and three is expected.
                expectedArgumentCount = splitFakeExeAndArgs.Count;
                splitFakeExeAndArgs.RemoveAt(0);
            }
            else
            {
                return false;
            }

            try
            {
                // Building a registration context parses the tokens as registration startup
                // parameters; any exception thrown while doing so lands in the catch below and
                // fails validation.
                RegistrationApplicationContext context = new RegistrationApplicationContext(splitFakeExeAndArgs);

                validArgs = context.GetCommandArgumentsAsCallableString(false);
                string fakeExeNameAndValidArgs = string.Format("fake.exe {0}", validArgs);
                List<string> validatingSplitFakeExeAndArgs = CommandLineParser.SplitArgs(fakeExeNameAndValidArgs);
                // Round-trip check: the string the context rebuilds, prefixed with the same dummy
                // token, must split into as many tokens as the original did, so a rebuilt string
                // that splits into four tokens where three were expected is rejected.
                if(validatingSplitFakeExeAndArgs.Count != expectedArgumentCount)
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                // Clears anything assigned before the failure so callers never see a partial
                // value.
                validArgs = string.Empty;
                return false;
            }

            return true;
        }

        private bool LaunchValidateSetting(string value)
        {
            // The launch path must name an existing file when the arguments are validated.
            return File.Exists(value);
        }

        #endregion Private Methods
    }

    /// <summary>
    /// Splits a command line into separate arguments using the Windows shell's own quoting and
    /// backslash rules.
    /// </summary>
    static class CommandLineParser
    {

        [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true)]
        static extern System.IntPtr CommandLineToArgvW(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern System.IntPtr LocalFree(System.IntPtr hMem);


        public static List<string> SplitArgs(string unsplitArgumentLine)
        {
            int numberOfArgs;
            // CommandLineToArgvW allocates one native block holding an array of numberOfArgs
            // pointers; the block must be released with LocalFree, which the finally below does.
            System.IntPtr ptrToSplitArgs = CommandLineToArgvW(unsplitArgumentLine, out numberOfArgs);

            // CommandLineToArgvW returns NULL upon failure.
            if (ptrToSplitArgs == System.IntPtr.Zero)
                throw new System.ArgumentException("Unable to split argument.");

            // Make sure the memory ptrToSplitArgs to is freed, even upon failure.
            try
            {
                // Element i of the pointer array sits at byte offset i times IntPtr.Size, which is
                // 4 in a 32-bit process and 8 in a 64-bit one.
                List<string> splitArgs = new List<string>(numberOfArgs);

                // ptrToSplitArgs is an array of pointers to null terminated Unicode strings.
                // Copy each of these strings into our split argument array.
                for (int i = 0; i < numberOfArgs; i++)
                    splitArgs.Add(System.Runtime.InteropServices.Marshal.PtrToStringUni(
                        System.Runtime.InteropServices.Marshal.ReadIntPtr(ptrToSplitArgs, i * System.IntPtr.Size)));

                return splitArgs;
            }
            finally
            {
                // Free memory obtained by CommandLineToArgW.
                LocalFree(ptrToSplitArgs);
            }
        }
    }
}
