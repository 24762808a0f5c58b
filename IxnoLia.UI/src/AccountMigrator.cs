/*
 * Adapts AccountActivator for an account that already exists. It overrides the activator's hooks
 * to use a progress table that starts at 60 percent, skip the profile update and the progress
 * wait, and build a command line that carries the existing account number with the email and
 * password. The migration page picks this class unless the billing status is 'T'.
 */
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Profile;
using IxnoLia.UI.Source.Utils;
using log4net;
using System;
using System.Text;

namespace IxnoLia.UI {
    public class AccountMigrator : AccountActivator {
        public AccountMigrator(Connected.ClusterAssignmentService.Datacontracts.AgentConfiguration agentConfig) : base(agentConfig) {
        }
        /// <summary>
        /// Percentages rise with each step, so the bar keeps climbing from the 50 percent the
        /// migration page reports just before activation.
        /// </summary>
        protected override void InitializeStepProgressCollection() {
            _stepProgress = new System.Collections.Generic.Dictionary<string, int> {
                {Resources.Resources.RegistrationProgress_Step_UpdatingRemoteConnectionInfo, 60},
                {Resources.Resources.RegistrationProgress_Step_SavingRegistrationInfo, 75},
                {Resources.Resources.RegistrationProgress_Step_StartingServices, 90},
                {Resources.Resources.RegistrationProgress_Step_MigrationMode, 95},
            };
        }
        protected override void UpdateProfile(UserProfile profile, string password) {
            // We have the info we need at this point
        }
        /// <summary>
        /// Returns true at once, so a migration never blocks waiting for registration progress.
        /// </summary>
        public override bool WaitUntilRegistrationProgressComplete() {
            return true;
        }
		/// <summary>
		/// The account number goes in unquoted. Email and password go through QuoteArgument, so
		/// spaces or quotes stay inside one argument.
		/// </summary>
		protected override string GetRegistrationCmdLine(UserProfile profile, string password, string accountNumber) {
			return String.Format("-account {0} -techid {1} -password {2}",
				accountNumber,
				QuoteArgument(profile.Email),
				QuoteArgument(password));
		}

		/// <summary>
		/// Quotes by the Windows command-line rules. Backslashes stay literal unless they come
		/// before a quote; there they are doubled and one more escapes the quote. Trailing
		/// backslashes are doubled before the closing quote. For example, a\"b becomes "a\\\"b",
		/// and C:\dir\ becomes "C:\dir\\". Null and empty both give "".
		/// </summary>
		private static string QuoteArgument(string value) {
			if (value == null) {
				return "\"\"";
			}
			var sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value) {
				if (c == '\\') {
					backslashes++;
					continue;
				}
				if (c == '"') {
					sb.Append('\\', backslashes * 2 + 1);
					sb.Append('"');
				} else {
					sb.Append('\\', backslashes);
					sb.Append(c);
				}
				backslashes = 0;
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}
        /// <summary>
        /// Redirecting output and error needs the UseShellExecute setting to be false, or
        /// Process.Start throws.
        /// </summary>
        protected override System.Diagnostics.ProcessStartInfo GetProcessStartInfo(string workingDirectory, string fileName, string arguments) {
            return new System.Diagnostics.ProcessStartInfo {
                FileName = fileName,
                Arguments = arguments,
                CreateNoWindow = IxnoLia.Properties.CommonSettings.Default.CreateNoWindow,
                UseShellExecute = IxnoLia.Properties.CommonSettings.Default.UseShellExecute,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory
            };
        }
    }
}
