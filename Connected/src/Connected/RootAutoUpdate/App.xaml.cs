/*
 * Validates the update helper's launch before any window work begins. AppStartup parses the
 * arguments into the shared context, optionally applies a UI culture, then runs a fixed sequence
 * of checks, each of which ends the application with its own exit code. Code 1 means the agent
 * service is installed or required parameters are missing, and 0 follows the help output. Code 2
 * means another instance is running or there is no network, and 3 means an exception escaped the
 * checks. Dispatcher exceptions are sent to the shared handler and marked handled.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Presentation;
using IxnoLia.UI.Resources;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Utils;
using log4net;
using Resources = IxnoLia.UI.Resources.Resources;

namespace Connected.RootAutoUpdate
{
    public partial class App
    {
        private readonly RootAutoUpdateApplicationContext _context = RootAutoUpdateApplicationContext.Instance;
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));

        private void AppStartup(object sender, StartupEventArgs eventArgs)
        {
            try
            {
                // Startup must run first, because every later check reads values it fills into the
                // context.
                _context.Startup(eventArgs);

                if (!string.IsNullOrWhiteSpace(_context.CultureOverrideValue))
                {
                    try
                    {
                        // Only the current thread's UI culture changes; an unknown name throws an
                        // ArgumentException-derived error, which is logged below while startup
                        // continues with the default culture.
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(_context.CultureOverrideValue);
                        Log.Debug("UI Culture successfully set to: " + _context.CultureOverrideValue);
                    }
                    catch (ArgumentException ex)
                    {
                        Log.Error("Error parsing culture provided from command line: " + _context.CultureOverrideValue + " " + ex);
                    }
                }

                //We don't want any update apps running if the service is installed.  Exit out.
                if (ServiceUtility.IsAgentServiceInstalled())
                {
                    Log.Warn("Agent service is already installed");
                    Current.Shutdown(1);
                    // Shutdown only requests the end of the application, so each branch returns to
                    // keep the later checks from running.
                    return;
                }

                if (_context.UserRequestsCommandLineArgumentHelp)
                {
                    _context.DisplayCommandLineArgumentHelp();
                    Current.Shutdown();
                    return;
                }

                if (string.IsNullOrEmpty(_context.LaunchArgs) ||
                    _context.SoftwareVersion == null ||
                    string.IsNullOrEmpty(_context.OriginalLaunchApplicationFullPath))
                {
                    Log.ErrorFormat("{0} was launched without required parameters.", Process.GetCurrentProcess().ProcessName);
                    Current.Shutdown(1);
                    return;
                }

                var uiName = ResourceAssembly.GetName().Name;

                if (ServiceUtility.AreTwoOrMoreInstancesRunning(uiName))
                {
                    Log.Warn("Single instance shutdown.  Instance already running.");
                    // With the kill request, ExitUIApp is called for the existing instances, yet
                    // this instance still shuts down with code 2.
                    if (_context.IsKillUIRequest)
                    {
                        Log.Warn("Installer request to exit all existing application instances.");
                        ServiceUtility.ExitUIApp(uiName);
                    }

                    Shutdown(2);
                    return;
                }

                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    Log.Error("No network connection available.  Must be connected to start.");
                    MessageUtil.ShowError(Current.MainWindow, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_NoNetworkConnection);
                    Shutdown(2);
                    return;
                }

                // Reached only when every check above has passed.
                UiResources.Initialize();
            }
            catch (Exception e)
            {
                Log.Error("Problem occurred during startup, shutting down", e);
                Shutdown(3);
            }
        }

        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            IxnoLia.UI.Source.ApplicationContext.HandleException(e.Exception, false);
            // Setting Handled keeps WPF from ending the process for this exception once the shared
            // handler has dealt with it.
            e.Handled = true;
        }
    }

}
