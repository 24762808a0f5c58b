/*
 * Application context for the update helper: it supplies RootAutoUpdateStartParameters as its
 * startup parameters, exposes their values under typed properties, and chooses the download
 * folder. Instance creates the single context lazily with double-checked locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using IxnoLia.Properties;
using IxnoLia.UI.Resources;
using IxnoLia.UI.Source;
using log4net;

namespace Connected.RootAutoUpdate
{
    internal class RootAutoUpdateApplicationContext : IxnoLia.UI.Source.ApplicationContext 
    {
        protected override void CreateStartupParametersObject(IEnumerable<string> commandLineArguments)
        {
            StartupParameters = new RootAutoUpdateStartParameters(commandLineArguments);
        }

        /// <summary>
        /// Left empty, so this context prints no command-line help.
        /// </summary>
        public override void DisplayCommandLineArgumentHelp()
        {
        }
        new public static RootAutoUpdateApplicationContext Instance
        {
            get
            {
                // The second null check inside the lock ensures that two threads racing past the
                // first check create only one instance.
                if (ProtectedInstance == null)
                {
                    lock (LockObject)
                    {
                        if (ProtectedInstance == null)
                        {
                            ProtectedInstance = new RootAutoUpdateApplicationContext();
                        }
                    }
                }
                // The cast assumes ProtectedInstance was created by this getter.
                return (RootAutoUpdateApplicationContext)ProtectedInstance;
            }
        }

        public string OriginalLaunchApplicationFullPath
        {
            // The cast holds because CreateStartupParametersObject always stores a
            // RootAutoUpdateStartParameters.
            get { return ((RootAutoUpdateStartParameters)StartupParameters).Launch; }
        }

        public string LaunchArgs
        {
            get { return ((RootAutoUpdateStartParameters)StartupParameters).LaunchArgs; }
        }

        public Version SoftwareVersion 
        {
            get { return ((RootAutoUpdateStartParameters)StartupParameters).SoftwareVersion; }
        }

        public string PathToDownloadUpdatesTo
        {
            get
            {
                // A null or empty setting falls back to the user's temporary folder.
                if (String.IsNullOrEmpty(Properties.Settings.Default.PathToDownloadUpdatesTo))
                {
                    return Path.GetTempPath();
                }
                return Properties.Settings.Default.PathToDownloadUpdatesTo;
            }
        }
    }

}
