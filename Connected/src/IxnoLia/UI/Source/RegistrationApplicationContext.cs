/*
 * Application context for registration that exposes the values of RegistrationStartupParameters as
 * typed properties and keeps a busy flag. The public constructor parses a given argument list
 * straight into startup parameters, which lets other code validate arguments without touching the
 * singleton; the protected constructor is used only by Instance, which creates the single context
 * with double-checked locking.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using IxnoLia.UI;
using IxnoLia.UI.Source.Service;
using log4net;

namespace IxnoLia.UI.Source
{
    public class RegistrationApplicationContext : ApplicationContext
    {
        #region Class Fields

        /// <summary>
        /// Name of the log settings file that the singleton passes to the base constructor.
        /// </summary>
        static private string REGISTRATION_LOG_FILE = "RegLogSettings.xml";

        private bool _isBusy = false;

        #endregion Class Fields

        #region Properties

        new public static RegistrationApplicationContext Instance
        {
            get
            {
                if (ProtectedInstance == null)
                {
                    lock (LockObject)
                    {
                        if (ProtectedInstance == null)
                        {
                            ProtectedInstance = new RegistrationApplicationContext(REGISTRATION_LOG_FILE);
                        }
                    }
                }
                return (RegistrationApplicationContext)ProtectedInstance;
            }
        }

        public string FirstName
        {
            get{return ((RegistrationStartupParameters)StartupParameters).FirstName;}
        }

        public string LastName
        {
            get { return ((RegistrationStartupParameters)StartupParameters).LastName; }
        }

        public string EmailAddress
        {
            get { return ((RegistrationStartupParameters)StartupParameters).EmailAddress; }
        }

        /// <summary>
        /// A plain field with no locking, so it should be read and written from one thread.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set { _isBusy = value; }
        }

        public bool RelaunchedAfterUpgrade
        {
            get { return ((RegistrationStartupParameters)StartupParameters).RelaunchedAfterUpgrade; }
            // Writes back into the parameters' SettingsCollection, where the value is kept as the
            // string "True" or "False".
            set
            {
                var regStartParams = (RegistrationStartupParameters)StartupParameters;
                regStartParams.RelaunchedAfterUpgrade = value;
            }
        }

        public bool ReactivatingDevice
        {
            get { return ((RegistrationStartupParameters) StartupParameters).IsReactivateRequested; }
        }

        public string Password
        {
            get { return ((RegistrationStartupParameters)StartupParameters).Password; }
        }

        #endregion Properties

        #region Construction and Initialization

        /// <summary>
        /// Sets StartupParameters directly from the given list; any exception raised while parsing
        /// propagates to the caller, which the update helper's launch-argument validation treats as
        /// invalid input.
        /// </summary>
        public RegistrationApplicationContext(IEnumerable<string> args)
        {
            StartupParameters = new RegistrationStartupParameters(args);
        }


        /// <summary>
        /// Passes the class constant to the base constructor; the logFileName argument does not
        /// reach it.
        /// </summary>
        protected RegistrationApplicationContext(string logFileName)
            : base(REGISTRATION_LOG_FILE)
        {
        }

        #endregion Construction and Initialization

        #region Public methods

        protected override void CreateStartupParametersObject(IEnumerable<string> commandLineArguments)
        {
            StartupParameters = new RegistrationStartupParameters(commandLineArguments);
        }

        /// <summary>
        /// Prints the base help first, then help for first name, last name, email and full name;
        /// the relaunch, reactivate and password keys print no help here.
        /// </summary>
        public override void DisplayCommandLineArgumentHelp()
        {
            base.DisplayCommandLineArgumentHelp();
            Console.WriteLine(((RegistrationStartupParameters)StartupParameters).FirstNameHelp);
            Console.WriteLine(((RegistrationStartupParameters)StartupParameters).LastNameHelp);
            Console.WriteLine(((RegistrationStartupParameters)StartupParameters).EmailAddressHelp);
            Console.WriteLine(((RegistrationStartupParameters)StartupParameters).FullNameHelp);
        }

        #endregion Public methods
    }
}
