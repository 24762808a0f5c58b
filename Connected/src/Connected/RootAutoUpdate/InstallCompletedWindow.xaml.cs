/*
 * Final window of the update flow, sharing the same application context singleton as the
 * installer. Continue checks the digital signature of the original application recorded in that
 * context and starts it with the saved launch arguments only when the check passes. Either way the
 * window then closes; Exit just closes it.
 */
using System.Diagnostics;
using System.Windows;
using log4net;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Source.Utils;
using componentStrings = IxnoLia.UI.Resources.Resources;
using IxnoLia.Properties;

namespace Connected.RootAutoUpdate
{
    public partial class InstallCompletedWindow
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(IxnoLia.UI.Source.Service.UpdateSoftwareService));
        private static readonly RootAutoUpdateApplicationContext Context = RootAutoUpdateApplicationContext.Instance;

        public InstallCompletedWindow()
        {
            InitializeComponent();
        }

        void BtnContinueClick(object sender, RoutedEventArgs e)
        {
            Log.Info("Begin: Launch the original application");
            bool signatureOk = VerifyAppSignature(Context.OriginalLaunchApplicationFullPath);
            // A failed check shows an error and launches nothing, but execution still falls
            // through to close the window.
            if(signatureOk == false)
            {
                var message = string.Format("Verification failed for {0}", Context.OriginalLaunchApplicationFullPath);
                Log.Error(message);
                MessageUtil.ShowError(Application.Current.MainWindow, componentStrings.Error, componentStrings.Error_RelaunchingRegistrationFailed);
            }
            else
            {
                // The window is always shown for the relaunched application, while UseShellExecute
                // follows the shared setting used by the installer process.
                ProcessStartInfo processInfo = new ProcessStartInfo
                {
                    Arguments = Context.LaunchArgs,
                    CreateNoWindow = false,
                    FileName = Context.OriginalLaunchApplicationFullPath,
                    UseShellExecute = CommonSettings.Default.UseShellExecute,
                };
                Log.InfoFormat("Launching the original application: [{0} {1}] CreateNoWindow=[{2}] UseShellExecute=[{3}]", processInfo.FileName, processInfo.Arguments, processInfo.CreateNoWindow, processInfo.UseShellExecute);
                Process.Start(processInfo);
            }

            Log.Info("End: Launch the original application");
            Close();
        }

        private bool VerifyAppSignature(string pathToApp)
        {
           return AuthUtil.IsValidDigitalSignature(pathToApp);
        }

        void BtnExitClick(object sender, RoutedEventArgs e)
        {   
            Close();
        }
    }
}
