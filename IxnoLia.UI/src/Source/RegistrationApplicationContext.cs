/*
 * Exposes the registration startup options to the rest of the UI, either through a lazily created
 * singleton or through an instance built directly from arguments. Every name, e-mail, password and
 * flag property reads StartupParameters after casting it to RegistrationStartupParameters, so that
 * object must be of that type. Both the public constructor and the CreateStartupParametersObject
 * override create that type. The relaunch flag is the only option that can be written back, and
 * the help method adds the registration options to the inherited help text.
 */
using System;
using System.Collections.Generic;

namespace IxnoLia.UI.Source
{
    public class RegistrationApplicationContext : ApplicationContext
    {
        #region Public Members
        /// <summary>
        /// Main entry point to the static singleton
        /// </summary>
        public static RegistrationApplicationContext Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // creating an instance.
                if (ProtectedInstance == null)
                {
                    lock (LockObject)
                    {
                        if (ProtectedInstance == null)
                        {
                            // Created through the protected constructor with the log settings file
                            // name rather than with command line arguments.
                            ProtectedInstance = new RegistrationApplicationContext(REGISTRATION_LOG_FILE);
                        }
                    }
                }
                return (RegistrationApplicationContext)ProtectedInstance;
            }
        }
        /// <summary>
        /// Creates a new context 
        /// </summary>
        public RegistrationApplicationContext(IEnumerable<string> args)
        {
            // Builds the registration parameters from args directly, so the casts in the
            // properties below succeed for instances made this way.
            this.StartupParameters = new RegistrationStartupParameters(args);
        }
        #endregion

        #region Protected Members
        
        protected RegistrationApplicationContext(string logFileName)
            :
            base(REGISTRATION_LOG_FILE)
        {
        }

        protected override int CredentialTimeoutInMinutes
        {
            get { return IxnoLia.Properties.CommonSettings.Default.CredentialTimeoutInMinutes; }
        }

        protected override void CreateStartupParametersObject(System.Collections.Generic.IEnumerable<string> commandLineArguments)
        {
            StartupParameters = new RegistrationStartupParameters(commandLineArguments);
        }
        #endregion

        #region Overriden Public Members
        /// <summary>
        /// Displays available commandline arguments 
        /// </summary>
        public override void DisplayCommandLineArgumentHelp()
        {
            base.DisplayCommandLineArgumentHelp();
            // Each cast throws InvalidCastException if StartupParameters holds any other type.
            Console.WriteLine(((RegistrationStartupParameters)(this.StartupParameters)).FirstNameHelp);
            Console.WriteLine(((RegistrationStartupParameters)(this.StartupParameters)).LastNameHelp);
            Console.WriteLine(((RegistrationStartupParameters)(this.StartupParameters)).EmailAddressHelp);
            Console.WriteLine(((RegistrationStartupParameters)(this.StartupParameters)).FullNameHelp);
        }

        #endregion

        #region public Properties
        public string FirstName
        {
            get
            {
                return ((RegistrationStartupParameters)(this.StartupParameters)).FirstName;
            }
        }
        public string LastName
        {
            get
            {
                return ((RegistrationStartupParameters)(this.StartupParameters)).LastName;
            }
        }
        public string EmailAddress
        {
            get
            {
                return ((RegistrationStartupParameters)(this.StartupParameters)).EmailAddress;
            }
        }
        public bool IsBusy 
        {
            get { return _isBusy; }
            set { _isBusy = value; }
        }

        public bool RelaunchedAfterUpgrade
        {
            get
            {
                return ((RegistrationStartupParameters)(this.StartupParameters)).RelaunchedAfterUpgrade;
            }
            set
            {
                // Writes through to the parameters object, which stores the flag as the text True
                // or False, so later reads of this property see the new value.
                ((RegistrationStartupParameters)this.StartupParameters).RelaunchedAfterUpgrade = value;
            }
        }

        public bool ReactivatingDevice
        {
            get
            {
                return ((RegistrationStartupParameters)(this.StartupParameters)).IsReactivateRequested;
            }
        }

        public string Password
        {
            get
            {
                return ((RegistrationStartupParameters)(this.StartupParameters)).Password;
            }
        }

        #endregion

        #region Private Members
        bool _isBusy;
        static string REGISTRATION_LOG_FILE = "RegLogSettings.xml";
        #endregion
    }
}
