using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using IxnoLia.UI;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Presentation;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Utils;
using log4net;
using AgentResources = IxnoLia.UI.Resources.Resources;

namespace IxnoLia
{
    /// <summary>
    /// Interaction logic for the Application class.
    /// </summary>
    public partial class App
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));
        private readonly AgentApplicationContext _context = AgentApplicationContext.Instance;
        private const string RegistrationApplicationName = "ConnectedRegistration";
        private const string RegistrationApplicationExeName = "ConnectedRegistration.exe";
        private MainWindow _main;
        private volatile bool _shuttingDown;
        private bool? _retryChoice;
        private DateTime _retryTimestamp;
        private readonly Semaphore _singleUiInstanceSemaphore = new Semaphore(0,1,"{7EF7708B-B7BC-4B5E-94B1-C1FC1BE28C63}");
        private readonly Mutex _retryLock = new Mutex();

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);

                Log.Info(string.Format("Application: {0}", Assembly.GetExecutingAssembly().GetName()));
                _context.Startup(e);

                if (_context.UserRequestsCommandLineArgumentHelp)
                {
                    _context.DisplayCommandLineArgumentHelp();
                    Current.Shutdown(); // Note that this prevents a bunch of exceptions from happening.
                    return;
                }

                if (AgentGlobalSettings.IsRegistrationComplete)
                {
                    // This protects against situation where Registration crashed while registration, however, registration was completed
                    // and hence, multiple instances of registration should be killed(if they are running).
                    if (ServiceUtility.IsSpecifiedAppRunning(RegistrationApplicationName))
                    {
                        ServiceUtility.KillProcess(RegistrationApplicationName);
                    }
                }
                else
                {
                    //User should not be here unless registration is finished and the agent executable is started up.
                    if (ServiceUtility.IsSpecifiedAppRunning(RegistrationApplicationName))
                    {
                        // This  protects the cases where registration is not done, however, is open.  In this case, user should close it.
                        MessageUtil.ShowError(null, AgentResources.Error, AgentResources.Error_RegistrationNotFinished);
                        Environment.Exit(-3);
                    }
                    else
                    {
                        MessageUtil.ShowError(null, AgentResources.Error, AgentResources.Error_RegistrationNotFinished_OpenRegistration); // This should not have.  It indicates that registration didn't register and user needs to register.  Indicates issue with registration.
                        LaunchRegistration();
                        Environment.Exit(-4);
                    }
                }

                var uiExeName = Application.ResourceAssembly.GetName().Name; // Like "IxnoLia"

                // Ensure that there is only one instance running.
                // This code uses two mechanism to do this.  The source of this first part is from http://www.mindscapehq.com/blog/index.php/2012/01/30/the-complete-wpf-single-instance-application/.  This worked well for Windows Service Listener(WSL).
                // The part two, runs in a different thread.
                if (ServiceUtility.AreTwoOrMoreInstancesRunning(uiExeName))
                {
                    // If it is running under same session id than new instance, don't allow, else allow.
                    var sessionId = ServiceUtility.GetProcessSession(uiExeName);

                    // This test protects against situation where the UI has been load but a new user logs in and wants it to run.
                    if (sessionId == Process.GetCurrentProcess().SessionId)
                    {
                        Log.Warn("Single instance shutdown.  Instance already running.");
                        // This signals the main thread to pop up the already loaded UI.
                        try
                        {
                            _singleUiInstanceSemaphore.Release();                                  
                        }
                        catch (SemaphoreFullException)
                        {
                            Log.Warn("Semaphore count is full. User is trying to open the UI too fast.");
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Log.Error("User does not have access to modify the semaphore", ex);
                        }
                        catch (System.IO.IOException ex)
                        {
                            Log.Error("A Win32 error occurred with a named semaphore.", ex);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Exception happened while releasing the semaphore.", ex);
                        }
                    }
                    else
                    {
                        // we have two sessions running in parallel
                        MessageUtil.ShowError(null, AgentResources.Error, string.Format(AgentResources.Error_Cannot_Support_Multiple_Session, AgentResources.Application_Title));
                    }

                    Current.Shutdown();
                    return;
                }

                // Ensure that WSL service is running first before starting this UI.  Ensure that Windows service is started.
                // Ensure that there is only one process running under given session.

                // If in mock mode, don't start the service.
                if (!_context.IsMockUI && !ServiceUtility.IsAgentServiceRunning())
                {
                    // Wait until the windows Service Listener is started.
                    while (!ServiceUtility.IsAgentServiceRunning())
                    {
                        Log.Warn("AgentService not started.  Sleeping for 2 sec to give it a chance to start.");
                        Thread.Sleep(2000);
                    }
                }

                // Preload serializers so that we don't get slowdown when we call deserializer for the first time.
                if (_context.IsMockUI || ServiceUtility.IsAgentServiceRunning())
                {
                    Log.Debug("Preloading XML parsing factories.  Expect delays...");
                    XmlFactory.GetInstance();
                    Log.Debug("XML parsing factories done.");
                }
                else
                {
                    MessageUtil.ShowError(null, AgentResources.Error,
                                          AgentResources.Error_AgentService_Unavailable);
                    Shutdown(1);
                    return;
                }

                if (IsAccountMigratedAway())
                {
                    // Display special lockdown window.  Use MessageWindow and popup a window with button.
                    LockDownUiForAccountMigration();
                    // User has to off the window.
                    Current.Shutdown(1);
                    return;
                }

                UiResources.Initialize(); // Ensure that WSL is started before trying to load UI resources.

                if (FileUtil.HasWriteAccessToFolder(System.IO.Path.GetTempPath()))
                {
                    _context.StartServices();
                }
                else
                {
                    // This is to protect the case where user have changed the temp folder location.
                    Log.Error("User does not has access to the temp folder.");
                    var message = string.Format(AgentResources.Error_InsufficientPrevillegeToTempFolder, System.IO.Path.GetTempPath());
                    MessageUtil.ShowError(null, AgentResources.Error, message);
                    Shutdown(1);
                    return;
                }

                _main = new MainWindow();

                // Monitor the Semaphore and always running in a different thread. --Part 2 of single instance UI.
                var monitorSemaphoreForSingleInstanceThread = new Thread(StartSingleInstanceSemaphore);
                monitorSemaphoreForSingleInstanceThread.Name = "SingleInstanceSemaphoreThread";
                monitorSemaphoreForSingleInstanceThread.IsBackground = true;
                monitorSemaphoreForSingleInstanceThread.Start();

                _context.OnAccountMigrated += OnAccountMigrated;
                _context.OnShutdown += ShutdownApplication;

                // Allow user invoking windows to push up the dialog asking whether to retry or exit application.
                _context.OnRetryPrompt += PromptUserForRetry;

                if (_context.DisplayWelcome || AgentGlobalSettings.FirstTimeLoadingUI)
                {
                    var welcomeMode = _context.StartRecoverNow || SoapAgentServiceApi.GetInstance().WasMigrationAlreadyRequested
                                          ? WelcomeWindow.WelcomeMode.Migrated
                                          : WelcomeWindow.WelcomeMode.First;

                    _main.ContentRendered += (c, d) =>
                        {
                            // Show side panel with a welcome message, plus tips.  The only issue is... The controls have not been rendered.
                            var welcomeWindow = new WelcomeWindow(welcomeMode)
                                {
                                    ShowInTaskbar = false,
                                    Owner = _main,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                                };
                            welcomeWindow.ShowDialog();

                            _main.OpenQuickTips(null, null);
                        };
                }

                if (!_context.IsSilentRequest)
                {
                    // Since context creation initiation is done in main UI thread, it will make it responsive.
                    if (SystemParameters.PrimaryScreenHeight > SystemParameters.PrimaryScreenWidth)
                    {
                        // Portrait orientation is not supported in the agent.
                        MessageUtil.ShowError(null, AgentResources.App_OnStartup_PortraitOrientation_Title,
                                              AgentResources.App_OnStartup_PortraitOrientation_Instruction);
                        Shutdown(6);
                        return;
                    }
                    _main.Show();
                }
                else
                {
                    // Provide silent(no UI) way to setup agent.
                    var context = AgentApplicationContext.Instance;
                    if (context.StartRecoverNow && !SoapAgentServiceApi.GetInstance().WasMigrationAlreadyRequested)
                    {
                        if (context.CommandLineCredentialsProvided)
                        {
                            var credentials = context.GetCredentialsFromCommandLine();
                            string cloudAccountId = context.RecoverAccountNumber;
                            AgentApplicationContext.Instance.PutAgentInMigrationMode(credentials, cloudAccountId);
                        }
                        else
                        {
                            MessageUtil.ShowError(Current.MainWindow, AgentResources.Error,
                                                  string.Format(AgentResources.Error_CredentialsMustBeProvidedToRecover, /* No Translation */ "id", /* No Translation */ "password", /* No Translation */ "recover"));
                            Shutdown(4);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Testing showed that this has been called multiple times.
                // Catch all method exceptions.
                // This should hide errors popping up via Dump from being thrown.
                // This is a little bad, but it will be easier to control how we exit the agent.
                
                MessageUtil.ShowError(Current.MainWindow, AgentResources.Error, AgentResources.Error_Unhandled_Error);
                Log.Error("Problem occurred during startup, shutting down", ex);
                Shutdown(3); // This is a fatal exit.
            }
        }

        private static void LaunchRegistration()
        {
            var executingAssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // This is included incase the app.config is wrong.
            var newRegistrationExe = Path.Combine(executingAssemblyLocation, RegistrationApplicationExeName);

            if (!File.Exists(newRegistrationExe))
            {
                Log.Error("Registration exe could not be found in path:" + newRegistrationExe);
                MessageUtil.ShowError(null, AgentResources.Error, AgentResources.Error_RegistrationApp_Missing);
            }

            if (AuthUtil.IsSecureAndValidExe(RegistrationApplicationExeName, executingAssemblyLocation))
            {
                using (var reg = Process.Start(
                    new ProcessStartInfo
                        {
                            FileName = RegistrationApplicationExeName,
                            Arguments = "",
                            CreateNoWindow = false,
                            UseShellExecute = false,
                            RedirectStandardOutput = false,
                            RedirectStandardError = false,
                            WorkingDirectory = executingAssemblyLocation
                        }))
                {
                }
            }
            else
            {
                Log.Error("Registration exe is not a secure and valid executable:" + newRegistrationExe);
                MessageUtil.ShowError(null, AgentResources.Error, AgentResources.Error_RegistrationApp_SigningError);
            }
        }

        private void OnAccountMigrated(string newComputerName)
        {
            // Do most of the work from quickly toggling a flag.
            AgentGlobalSettings.IsAccountMigratedAway = true;
            AgentGlobalSettings.AccountMigratedNewMachineName = newComputerName;
            LockDownUiForAccountMigration();
        }

        private void PromptUserForRetry(string header, string message)
        {
            // To force this method to run in the main UI thread, we need to use the Invoke.
            
            // Thread safe. https://stackoverflow.com/questions/2849210/alternative-to-lock-for-running-code-once
            // This forces the initial dialog to reset the internal value first.
            // This solves the problem if in the situation that somehow the retry choice was set to No(Exit) but the dialog was auto closed and user somehow clicked retry button.
            if (Dispatcher.CheckAccess())
            {
                // This is executing in the main thread.

                RetryOrExit(header, message);
                return;
            }
            
            var lockTaken = false;
            try
            {
                Monitor.Enter(_retryLock, ref lockTaken);
                // Continue executing in background ui thread...

                this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => RetryOrExit(header, message)));
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_retryLock);
            }
        }

        private void RetryOrExit(string header, string message)
        {
            if (_retryTimestamp < (DateTime.Now - TimeSpan.FromSeconds(5)))
            {
                _retryChoice = null;
            }

            if (!_retryChoice.HasValue)
            {
                _retryChoice = MessageUtil.ShowRetryExitQuestion(null, header, message);
                _retryTimestamp = DateTime.Now;
            }

            // Test to see wheter we should retry or exit.
            if (!_retryChoice.Value)
            {
                Log.Fatal("Exiting application, message: " + message);
                Environment.Exit(1);
            }
        }

        private void ShutdownApplication()
        {
            // This don't need to be async. Only the main thread has the ability of shutting down the agent's ui.
            if (_shuttingDown)
            {
                return; // If ShutDown is in process, don't do anything else(i.e. don't show additional exceptions)
            }
            _shuttingDown = true;

            var header = AgentResources.Error;
            var detail = AgentResources.ErrorMessage_Unrecoverable;

            /*  This is smelly, but we can't complain too much because the agent ui is so untestable right now.
             * Originally, the code didn't check whether it was been called from background thread.  The shutdown hit a invalid operation exception: System.InvalidOperationException: The calling thread cannot access this object because a different thread owns it.
             * at System.Windows.Threading.Dispatcher.VerifyAccess()
             * at System.Windows.Threading.Dispatcher.Invoke(DispatcherPriority priority, Delegate method)
             * at System.Windows.Threading.Dispatcher.Invoke(Action callback)
             * at System.Windows.Application.ShowErrorAndShutdown(Application app, UnhandledExceptionEventArgs e)
             * at System.Windows.Application.OnUnhandledException(Object o, UnhandledExceptionEventArgs e)
             * at System.AppDomain.OnUnhandledException_Wrapper(Object o, UnhandledExceptionEventArgs e)
             *
             */
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (() => CloseMainWindowAndShowError(header, detail)));
                return;
            }

            CloseMainWindowAndShowError(header, detail);
        }

        private void LockDownUiForAccountMigration()
        {
            var newComputerName = AgentGlobalSettings.AccountMigratedNewMachineName;
            var header = AgentResources.AccountMigrated_Error_Header;
            
            /*  This is smelly, but we can't complain too much because the agent ui is so untestable right now.
             * Originally, the code didn't check whether it was been called from background thread.  The shutdown hit a invalid operation exception: System.InvalidOperationException: The calling thread cannot access this object because a different thread owns it.
             * at System.Windows.Threading.Dispatcher.VerifyAccess()
             * at System.Windows.Threading.Dispatcher.Invoke(DispatcherPriority priority, Delegate method)
             * at System.Windows.Threading.Dispatcher.Invoke(Action callback)
             * at System.Windows.Application.ShowErrorAndShutdown(Application app, UnhandledExceptionEventArgs e)
             * at System.Windows.Application.OnUnhandledException(Object o, UnhandledExceptionEventArgs e)
             * at System.AppDomain.OnUnhandledException_Wrapper(Object o, UnhandledExceptionEventArgs e)
             */
            var detail = string.Format(AgentResources.AccountMigrated_Error_DetailedText, newComputerName);
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action) (() => CloseMainWindowAndShowError(header, detail)));
                return;
            }

            CloseMainWindowAndShowError(header, detail);
            
        }

        void CloseMainWindowAndShowError(string header, string detail)
        {
            try
            {
                // Close main window first.
                if (_main != null)
                    _main.Close();

                // Remove all other dialogs.
                for (int i = Current.Windows.Count - 1; i >= 0; i--)
                {
                    Window win = Current.Windows[i];
                    if (win == null) continue;

                    win.Close();
                }
            }
            catch (Exception ex)
            {
                // catch all exception and log them.  Continue with shutting down.
                Log.Error("Failed to close the open windows.", ex);
            }

            MessageUtil.ShowError(null, header, detail);
            Log.Fatal("Exiting application, detail: " + detail);
            Environment.Exit(1);
        }

        public bool IsAccountMigratedAway()
        {
            return AgentGlobalSettings.IsAccountMigratedAway;
        }

        private void StartSingleInstanceSemaphore()
        {
            // This will be executed in a separate thread.
            try
            {
                while (true)
                {
                    _singleUiInstanceSemaphore.WaitOne();

                    // Within a child thread.  Need to switch to the UI thread to do the updates.
                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.BeginInvoke(new Action(ShowMainWindow), new object[0]);
                    }
                    else
                    {
                        ShowMainWindow();
                    }
                }
            }
            catch (AbandonedMutexException ex)
            {
                Log.Error("Semaphore is abandoned and cannot be used.", ex);
            }
            catch (ObjectDisposedException ex)
            {
                Log.Error("Semaphore has been destroyed", ex);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to start the semaphore thread or failed to display the UI as a single instance.", ex);
            }
        }

        private static void ShowMainWindow()
        {
            var mainWindow = (MainWindow)Application.Current.MainWindow;
            mainWindow.OpenApplicationFromSysTray();
        }

        //All exceptions the are not handled and not UI related ends up here 
        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ApplicationContext.HandleException(e.Exception, false);
            e.Handled = true;
            //Throw a friendly message
            if (Current != null)
            {
                MessageUtil.ShowError(Current.MainWindow,AgentResources.Error,AgentResources.Error_Unhandled_Error);
            }
        }

    }
}
