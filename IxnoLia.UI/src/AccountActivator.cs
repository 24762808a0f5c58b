/*
 * Activates the agent on this computer for an account on the cluster given, reporting each step's
 * progress to the page's worker: it writes the cluster's connection settings and certificate into
 * the agent's data folder, saves the user's profile there (UpdateProfile), runs the agent's
 * activation program (setting AgentActivateApp) with the account and credentials
 * (GetRegistrationCmdLine), starts the agent service, and waits until the agent is registered
 * (WaitUntilRegistrationProgressComplete). AccountMigrator and DeviceReactivator override these
 * hooks. LaunchAgentUI starts the agent's own window (IxnoLia.exe), handing it the password on its
 * standard input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.Properties;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Profile;
using IxnoLia.UI.Source.Utils;
using log4net;

namespace IxnoLia.UI
{
    public class AccountActivator
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(AccountActivator));

        /// <summary>The cluster's certificate, beside the agent's registration settings.</summary>
        public const string CertificateFileName = "ClusterCertificate.cer";

        private static readonly TimeSpan RegistrationTimeout = TimeSpan.FromMinutes(2);

        private readonly AgentConfiguration _agentConfig;
        private BackgroundWorker _worker;

        /// <summary>The percentage each step's text reports; a step not in it is not reported.</summary>
        protected Dictionary<string, int> _stepProgress;

        public AccountActivator(AgentConfiguration agentConfig)
        {
            _agentConfig = agentConfig;
            InitializeStepProgressCollection();
        }

        protected string CertificateFilePath
        {
            get { return Path.Combine(ApplicationInfo.ApplicationDataPath, CertificateFileName); }
        }

        protected virtual void InitializeStepProgressCollection()
        {
            _stepProgress = new Dictionary<string, int>
            {
                {Resources.Resources.RegistrationProgress_Step_UpdatingRemoteConnectionInfo, 60},
                {Resources.Resources.RegistrationProgress_Step_SavingRegistrationInfo, 70},
                {Resources.Resources.RegistrationProgress_Step_StartingServices, 90},
            };
        }

        public bool ActivateAccount(UserProfile profile, string password)
        {
            return ActivateAccount(profile, password, null, null);
        }

        /// <summary>
        /// Activates the agent for the account of that number (a new account when empty); false when
        /// a step failed.
        /// </summary>
        public bool ActivateAccount(UserProfile profile, string password, BackgroundWorker worker, string accountNumber)
        {
            _worker = worker;
            try
            {
                ReportStep(Resources.Resources.RegistrationProgress_Step_UpdatingRemoteConnectionInfo);
                Directory.CreateDirectory(ApplicationInfo.ApplicationDataPath);
                WriteRegistrationSettings(
                    "PrimaryServer", _agentConfig.PrimaryIPaddress, "PrimaryPorts", string.Join(",", _agentConfig.PrimaryPorts ?? new int[0]),
                    "SecondaryServer", _agentConfig.SecondaryIPaddress, "SecondaryPorts", string.Join(",", _agentConfig.SecondaryPorts ?? new int[0]),
                    "CommunityID", _agentConfig.CommunityID.ToString(), "ConfigurationID", _agentConfig.ConfigurationID.ToString());
                File.WriteAllText(CertificateFilePath, _agentConfig.Certificate ?? string.Empty);

                ReportStep(Resources.Resources.RegistrationProgress_Step_SavingRegistrationInfo);
                UpdateProfile(profile, password);

                if (!RunActivateExe(GetRegistrationCmdLine(profile, password, accountNumber)))
                {
                    return false;
                }

                ReportStep(Resources.Resources.RegistrationProgress_Step_StartingServices);
                if (!ServiceUtility.IsAgentServiceRunning() && !ServiceUtility.StartService())
                {
                    Log.Error("The agent service did not start.");
                    return false;
                }
                if (!WaitUntilRegistrationProgressComplete())
                {
                    Log.Error("The agent did not register.");
                    return false;
                }

                ReportStep(Resources.Resources.RegistrationProgress_Step_MigrationMode);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Activation of the agent failed.", e);
                return false;
            }
        }

        /// <summary>Saves the user's name and email in the agent's registration settings.</summary>
        protected virtual void UpdateProfile(UserProfile profile, string password)
        {
            var altProfile = profile as AltUserProfile;
            WriteRegistrationSettings("Email", profile.Email,
                "FirstName", altProfile == null ? null : altProfile.FirstName, "LastName", altProfile == null ? null : altProfile.LastName);
        }

        /// <summary>
        /// Waits until the agent service holds its account number; when it takes too long, the user
        /// may retry (the program's retry prompt) or exit.
        /// </summary>
        public virtual bool WaitUntilRegistrationProgressComplete()
        {
            DateTime end = DateTime.Now + RegistrationTimeout;
            while (true)
            {
                try
                {
                    if (SoapAgentServiceApi.GetInstance().IsRegistered())
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // The service may still be starting.
                    Log.Debug("The agent service does not answer yet.", e);
                }
                if (DateTime.Now > end)
                {
                    if (!ApplicationContext.Instance.PromptForRetry(Resources.Resources.Error, Resources.Resources.Error_AgentNotRegistered))
                    {
                        return false;
                    }
                    end = DateTime.Now + RegistrationTimeout;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>The activation program's arguments: the account (when it exists) and the credentials.</summary>
        protected virtual string GetRegistrationCmdLine(UserProfile profile, string password, string accountNumber)
        {
            string account = string.IsNullOrEmpty(accountNumber) ? string.Empty : "-account " + accountNumber + " ";
            return account + "-techid " + StartupParameters.Quote(profile.Email) + " -password " + StartupParameters.Quote(password);
        }

        protected virtual ProcessStartInfo GetProcessStartInfo(string workingDirectory, string fileName, string arguments)
        {
            return new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                CreateNoWindow = CommonSettings.Default.CreateNoWindow,
                UseShellExecute = CommonSettings.Default.UseShellExecute,
                WorkingDirectory = workingDirectory
            };
        }

        /// <summary>Runs the agent's activation program in the agent's data folder; true when it succeeded.</summary>
        protected virtual bool RunActivateExe(string arg)
        {
            string program = Path.Combine(ProgramFolder, Properties.Settings.Default.AgentActivateApp);
            ProcessStartInfo info = GetProcessStartInfo(ApplicationInfo.ApplicationDataPath, program, arg);
            using (Process process = Process.Start(info))
            {
                if (info.RedirectStandardOutput)
                {
                    var error = process.StandardError.ReadToEndAsync();
                    Log.Info("Activation: " + process.StandardOutput.ReadToEnd() + error.Result);
                }
                process.WaitForExit();
                Log.InfoFormat("{0} ended with {1}", program, process.ExitCode);
                return process.ExitCode == 0;
            }
        }

        public static void LaunchAgentUI()
        {
            LaunchAgentUI(null, string.Empty, null);
        }

        /// <summary>
        /// Starts the agent's window (IxnoLia.exe, beside this program) with the arguments; a
        /// password (for the arguments' -password with no value) goes on its standard input, never
        /// on its command line.
        /// </summary>
        public static void LaunchAgentUI(object owner, string arguments, string password)
        {
            string program = Path.Combine(ProgramFolder, CommonSettings.Default.IxnoLiaApp);
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(program, arguments)
                    { WorkingDirectory = ProgramFolder, UseShellExecute = password == null, RedirectStandardInput = password != null }))
                {
                    if (password != null)
                    {
                        process.StandardInput.WriteLine(password);
                        process.StandardInput.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Could not start " + program, e);
                MessageUtil.ShowError(owner, Resources.Resources.Error,
                    string.Format(Resources.Resources.Launch_AgentUI_Failed, CommonSettings.Default.IxnoLiaApp));
            }
        }

        private static string ProgramFolder
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        private void ReportStep(string step)
        {
            int percent;
            if (_worker != null && _stepProgress.TryGetValue(step, out percent))
            {
                _worker.ReportProgress(percent, step);
            }
        }

        /// <summary>Sets elements of the agent's registration settings (names and values; null removes).</summary>
        private static void WriteRegistrationSettings(params string[] namesAndValues)
        {
            string path = Path.Combine(ApplicationInfo.ApplicationDataPath, UserProfile.REGISTRATION_FILE_NAME);
            XDocument settings = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("ConnectionInfo"));
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                settings.Root.SetElementValue(namesAndValues[i], namesAndValues[i + 1]);
            }
            settings.Save(path);
        }
    }
}
