using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using log4net;
using log4net.Config;

namespace IxnoLia.UI.Source
{
    /// <summary>
    /// The state a program shares across its windows: one instance per program, made by the
    /// program's own context class (which hides Instance with its own type, sets ProtectedInstance
    /// under LockObject, and overrides CreateStartupParametersObject to parse its own
    /// StartupParameters). Startup parses the command line; the base options are read here.
    /// Partial: parts of the context that only some programs use go in files of their own.
    /// </summary>
    public partial class ApplicationContext
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationContext));

        protected static readonly object LockObject = new object();

        protected static ApplicationContext ProtectedInstance { get; set; }

        public delegate void RetryPromptHandler(string header, string message);

        /// <summary>
        /// Raised (PromptForRetry) when work failed and the user chooses to retry it or to exit.
        /// </summary>
        public event RetryPromptHandler OnRetryPrompt;

        protected ApplicationContext()
        {
        }

        /// <summary>
        /// Configures the logs from the log4net settings file of that name beside the program.
        /// </summary>
        protected ApplicationContext(string logSettingsFileName)
        {
            var settings = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logSettingsFileName));
            if (settings.Exists)
            {
                XmlConfigurator.ConfigureAndWatch(settings);
            }
        }

        public static ApplicationContext Instance
        {
            get
            {
                if (ProtectedInstance == null)
                {
                    lock (LockObject)
                    {
                        if (ProtectedInstance == null)
                        {
                            ProtectedInstance = new ApplicationContext();
                        }
                    }
                }
                return ProtectedInstance;
            }
        }

        public StartupParameters StartupParameters { get; protected set; }

        public bool UserRequestsCommandLineArgumentHelp
        {
            get { return StartupParameters.UserRequestsCommandLineArgumentHelp; }
        }

        public string CultureOverrideValue
        {
            get { return StartupParameters.CultureOverrideValue; }
        }

        public bool IsKillUIRequest
        {
            get { return StartupParameters.IsKillUIRequest; }
        }

        public bool IsMockUI
        {
            get { return StartupParameters.IsMockUI; }
        }

        public bool IsSilentRequest
        {
            get { return StartupParameters.IsSilentRequest; }
        }

        /// <summary>
        /// Parses the program's command line.
        /// </summary>
        public void Startup(StartupEventArgs e)
        {
            CreateStartupParametersObject(e.Args);
        }

        protected virtual void CreateStartupParametersObject(IEnumerable<string> commandLineArguments)
        {
            StartupParameters = new StartupParameters(commandLineArguments);
        }

        /// <summary>
        /// The accepted options as a command line (see StartupParameters.GetCommandArgumentsAsCallableString).
        /// </summary>
        public string GetCommandArgumentsAsCallableString(bool escapeQuotes)
        {
            return StartupParameters.GetCommandArgumentsAsCallableString(escapeQuotes);
        }

        /// <summary>
        /// Writes the usage and the base options' help to the console.
        /// </summary>
        public virtual void DisplayCommandLineArgumentHelp()
        {
            Console.WriteLine(IxnoLia.UI.Resources.Resources.CommandLineHelp_Usage, Process.GetCurrentProcess().ProcessName);
            foreach (string help in StartupParameters.BaseArgumentsHelp)
            {
                Console.WriteLine(help);
            }
        }

        /// <summary>
        /// Records an exception nobody handled; isTerminating when the program ends because of it.
        /// </summary>
        public static void HandleException(Exception exception, bool isTerminating = false)
        {
            if (isTerminating)
            {
                Log.Fatal("Unhandled exception, the program ends", exception);
            }
            else
            {
                Log.Error("Unhandled exception", exception);
            }
        }

        /// <summary>
        /// Returns once the user chose to retry (choosing to exit ends the program); false when no
        /// window is there to ask.
        /// </summary>
        public bool PromptForRetry(string header, string message)
        {
            RetryPromptHandler handler = OnRetryPrompt;
            if (handler != null)
            {
                handler(header, message);
            }
            return handler != null;
        }
    }
}
