namespace IxnoLia.UI
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Markup;
    using IxnoLia.UI.Controls.Dialogs;
    using IxnoLia.Properties;
    using IxnoLia.UI.Presentation;
    using IxnoLia.UI.Source;
    using IxnoLia.UI.Source.Profile;
    using IxnoLia.UI.Source.Service;
    using IxnoLia.UI.Source.Utils;
    using log4net;
    using System.Windows.Threading;

    /// <summary>
    ///   Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));
        private readonly RegistrationApplicationContext _context = RegistrationApplicationContext.Instance;
        private readonly Mutex _retryLock = new Mutex();

        private SplashScreen _splashScreen;
        private bool? _retryChoice;
        private DateTime _retryTimestamp;

        protected override void OnStartup(StartupEventArgs startupEventArgs)
        {
            try
            {
                #region Initialization

                base.OnStartup(startupEventArgs);
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

                // Attem pt to set context data. Since we have the potential for an exit right after this line, we need all
                // context data determined before this point as possible.
                _context.Startup(startupEventArgs);
                #endregion

                if (_context.ReactivatingDevice)
                {
                    int exitVal = 1;
                    if (ReactivateDevice())
                    {
                        exitVal = 0;
                    }

                    Shutdown(exitVal);
                    return;
                }

                //When relaunching we want to skip the splash screen allow focus to go to the newly launched application.
                //This prevents updating changes from getting pushed to background.
                if (!_context.RelaunchedAfterUpgrade)
                {
                    _splashScreen = new SplashScreen("Resources/SplashScreen.png");
                    _splashScreen.Show(false);
                }

                #region Network Connection Check

                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    Log.Error("No network connection available.  Shutting down.");
                    MessageUtil.ShowError(Current.MainWindow, global::IxnoLia.UI.Resources.Resources.Error,
                                              global::IxnoLia.UI.Resources.Resources.Error_NoNetworkConnection);
                    Shutdown(1);
                    return;
                }

                #endregion
                #region Software Update Check

                if(UpdateSoftwareIfNecessary())
                {
                    CloseSplashScreen(TimeSpan.FromMilliseconds(0));
                    Shutdown();
                    return;
                }

                #endregion

                #region Command line arguments

                if (_context.UserRequestsCommandLineArgumentHelp)
                {
                    _context.DisplayCommandLineArgumentHelp();
                    CloseSplashScreen(TimeSpan.FromMilliseconds(0));
                    Shutdown();
                    return;
                }

                if (!string.IsNullOrWhiteSpace(_context.CultureOverrideValue))
                {
                    try
                    {
                        Thread.CurrentThread.CurrentUICulture =
                            System.Globalization.CultureInfo.GetCultureInfo(_context.CultureOverrideValue);
                        Log.Debug("UI Culture successfully set to: " + _context.CultureOverrideValue);
                    }
                    catch (ArgumentException argex)
                    {
                        Log.Error("Error parsing culture provided from command line: " + _context.CultureOverrideValue +
                                  " " + argex);
                    }
                }

                #endregion

                #region Previously installed check
                //We want to detect a previously installed but not enabled version of agent
                //So if the service is installed from a prev install present the user with a dialog
                //and allow them to launch which enables this previous install
                //NOTE: If the service is running we will shutdown and allow the agent service to continue to run
                if (!_context.IsMockUI && ServiceUtility.IsAgentServiceInstalled())
                {
                    #region Step 1
                    /*
                     * The agent service is already insallled.  This means one of three things:
                     *      1.) This is a fresh install and the user is relaunching the install app
                     *      2.) This is a previous install (upgrade) and the user has just restarted the install app
                     *      3.) This is a third case:  
                     *          a.) user uninstalled the application but something failed
                     *          b.) user decides to launch the installer again
                     * So for all three cases we should check if the service is running.  This will tell use that
                     * the agent is running and we can exit the install app.
                     * 
                     */
                    Log.Warn("The agentservice is already installed.  Need to check if the agent is running and registered.");
                    bool agentRegistered = false;
                    bool agentRunning = ServiceUtility.IsAgentServiceRunning();
                    if (agentRunning)
                    {
                        Log.Warn("The agent is running. Need to check if its registered");
                        try
                        {
                            #region Check UI Process for active registration

                            var agentUIProcessCollection = Process.GetProcessesByName(CommonSettings.Default.IxnoLiaProcessName);
                            bool isIxnoLiaUIRunning = agentUIProcessCollection.Length > 0;
                            
                            if (isIxnoLiaUIRunning)
                            {
                                //The agent UI is running so the agent must be registered
                                Log.Warn("The agent UI is running so the agent must be registered");
                                agentRegistered = true;
                            }
                            else
                            {
                                //Ask service to read local settings to see if agentID is non blank
                                Log.Warn("Asking the agent to check if its registered");
                                var agentApi = SoapAgentServiceApi.GetInstance();
                                agentRegistered = agentApi.IsRegistered();
                            }
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error finding if agent service is registered.", ex);
                        }
                        //This will close the channel to the agent service
                        SoapAgentServiceApi.DestroyInstance();
                    }
                    else
                    {
                        try
                        {
                            Log.Warn("The agent is not running. Attempting to read the connection info file");
                            string accountNumber = XmlSettingsUtil.GetAccountNumber();
                            agentRegistered = (accountNumber != XmlSettingsUtil.UnknownAccountNumber);
                        }
                        catch (Exception)
                        {
                            Log.Warn("Could not read the connection info. The agent is probaly not registered.");
                        }
                    }
                    #endregion
                    if (agentRegistered)//Everything may not be up (Agent UI might not be running) but we still want to exit
                    {
                        if (MessageUtil.ShowYesNoQuestion(this, global::IxnoLia.UI.Resources.Resources.Registration_InstalledWarning, ""))
                        {
                            AgentGlobalSettings.IsRegistrationComplete = true;
                            AccountActivator.LaunchAgentUI();
                        }
                        CloseSplashScreen(TimeSpan.FromMilliseconds(0));
                        Shutdown();
                        return;
                    }
                    Log.Warn("Dangerous territory.  Attempting activation of previously installed agent");
                }
                #endregion


                #region Mock UI and Kill parameter
                if (_context.IsMockUI)
                {
                    Log.Error("Using mock agent service Api.");
                    SoapAgentServiceApi.SetUnitTestMode();

                    Log.Error("Using mock billing service Api.");
                    ZuoraBillingService.SetUnitTestMode();
                }   
                else if(_context.IsKillUIRequest)
                {
                    Log.Error("Kill commandline read");    
                }

                #endregion

                #region Single Instance Check
                string shortAppResourceName = ResourceAssembly.GetName().Name;
                if (ServiceUtility.AreTwoOrMoreInstancesRunning(shortAppResourceName))
                {
                    Log.Warn("Single instance shutdown.  Instance already running.");

                    if (_context.IsKillUIRequest)
                    {
                        Log.Warn("Installer request to exit all existing application instances.");
                        ServiceUtility.ExitUIApp(shortAppResourceName);
                    }

                    Shutdown(2);
                    return;
                }
                #endregion

                UiResources.Initialize();

                var mainWindow = new MainWindow();
                _context.OnRetryPrompt += PromptUserForRetry;
                if (!_context.IsSilentRequest)
                {
                    mainWindow.Show();    
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem occurred during startup, shutting down", ex);
                Shutdown(1);
            }
            finally
            {
                CloseSplashScreen(TimeSpan.FromMilliseconds(300));
            }
        }

        private bool ReactivateDevice()
        {
            try
            {
                Log.DebugFormat("Reactivating={0} Email={1}", _context.ReactivatingDevice, _context.EmailAddress);
                if (!_context.ReactivatingDevice || string.IsNullOrEmpty(_context.Password) || string.IsNullOrEmpty(_context.EmailAddress))
                {
                    throw new Exception("Device Reactivation requires Email Address and Password");
                }
                //cache credentials
                var deviceId = HardwareIdentifier.ReadLocal();
                ApplicationContext.Instance.CacheCredentials(new Source.Model.Credentials { ID = _context.EmailAddress, Password = _context.Password, DeviceId = deviceId.Id }, true);
                //Skipping agent service login since canceling the activation will remove the agent service

                ApplicationContext.Instance.IndicateInitialLoginCompleted();
                return DeviceReactivation.Reactivate(deviceId.Id);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to Reactivate Device", ex);
                return false;
            }
        }

        private void CloseSplashScreen(TimeSpan delay)
        {
            if (_splashScreen != null)
            {
                _splashScreen.Close(delay);
                _splashScreen = null;
            }
        }

        private void PromptUserForRetry(string header, string message)
        {
            if (Dispatcher.CheckAccess())
            {
                RetryOrExit(header, message);
            }
            else
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_retryLock, ref lockTaken);
                    Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => RetryOrExit(header, message)));
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_retryLock);
                    }
                }
            }
        }

        private void RetryOrExit(string header, string message)
        {
            if (_retryTimestamp < DateTime.Now - TimeSpan.FromSeconds(1))
            {
                _retryChoice = null;
            }

            if (!_retryChoice.HasValue)
            {
                _retryChoice = MessageUtil.ShowRetryExitQuestion(null, header, message);
                _retryTimestamp = DateTime.Now;
            }

            if (!_retryChoice.Value)
            {
                Log.Fatal("Exiting application, message: " + message);
                Environment.Exit(1);
            }
        } 

        private bool UpdateSoftwareIfNecessary()
        {
            string updateAvailableFor = string.Empty; 
            string updateAvailableVersion = string.Empty; 

            // If we have relaunched...
            if (_context.RelaunchedAfterUpgrade)
            {
                Log.Warn("Skipping update check since new version was just installed.");
                return false;
            }

            if(ServiceUtility.IsAgentServiceInstalled())
            {
                Log.Warn("Agent service is already installed");
                return false;   
            }
             
            Log.Info("Check to see if an update is available");
            bool isUpdateAvailable = false;
            Version currentVersion = null;
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                currentVersion = new Version(versionInfo.FileVersion);
                isUpdateAvailable = UpdateSoftwareService.IsUpdateNeeded(currentVersion, out updateAvailableFor, out updateAvailableVersion);
            }
            catch(Exception ex)
            {
                const string errorMessage = "An error occurred while checking for updated software.";
                MessageUtil.ShowError(Current.MainWindow, global::IxnoLia.UI.Resources.Resources.Error, global::IxnoLia.UI.Resources.Resources.Error_UpdateCheckErrorOccurred);
                Log.Error(errorMessage, ex);
                // We don't want to allow the application to continue initializing, as we might be dealing with unsupported software.
                throw;
            }

            if (isUpdateAvailable)
            {
                // If any updates are available...
                Log.InfoFormat("Update version available {0} current version {1}", updateAvailableVersion, currentVersion);
                Log.Info("Launch auto upgrade application");

                // Since we are launching the autoupdate app, remember that we have already done so.
                _context.RelaunchedAfterUpgrade = true;

                string arguments = string.Format(@"-launch=""{0}"" -launchargs=""{1} "" -softwareversion=""{2}""",
                    Assembly.GetExecutingAssembly().Location, _context.GetCommandArgumentsAsCallableString(true), currentVersion);
                string dirApp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string pathToApp = Path.Combine(dirApp, CommonSettings.Default.AutoUpdateAppDirectoryName, CommonSettings.Default.AutoUpdateApp);

                VerifyAutoUpdateApp(pathToApp);

                var psi = new ProcessStartInfo { Arguments = arguments, CreateNoWindow = false, FileName = pathToApp, UseShellExecute = true };
                try
                {
                    Process.Start(psi);
                }
                catch(Exception ex)
                {
                    var errorMessage = string.Format(global::IxnoLia.UI.Resources.Resources.Launch_RootAutoUpdate_Failed, CommonSettings.Default.AutoUpdateApp);
                    MessageUtil.ShowError(Current.MainWindow, global::IxnoLia.UI.Resources.Resources.Error, errorMessage);
                    Log.Error("An error occurred running the automatic upgrade application.  Shutting down.", ex);
                    // We don't want to allow the application to continue initializing, as we might be dealing with unsupported software.
                    throw;
                }
            }

            return isUpdateAvailable;
        }

        private void VerifyAutoUpdateApp(string pathToApp)
        {
            bool signatureValid = AuthUtil.IsValidDigitalSignature(pathToApp);
            if (!signatureValid)
            {
                var message = string.Format("Signature Verification failed for {0}", pathToApp);
                Log.Error(message);
                MessageUtil.ShowError(Current.MainWindow, global::IxnoLia.UI.Resources.Resources.Error, global::IxnoLia.UI.Resources.Resources.Error_UpdateErrorOccurred);
                throw new Exception(message);
            }
        }

        #region Unhandled Exception Handling
        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Try to record whatever we can about the exception.
            ApplicationContext.HandleException(e.Exception);
            
            // Try to show a dialog, if the DispatcherUnhandledException wasn't the result of raising a dialog (possible infinite recursion)
            e.Handled = true;
            if (Current != null)
            {
                MessageUtil.ShowError(Current.MainWindow, global::IxnoLia.UI.Resources.Resources.Error, global::IxnoLia.UI.Resources.Resources.Error_Unhandled_Error);  
            }}
        #endregion





        
    }
}
