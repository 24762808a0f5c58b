/*
 * Downloads an installer from a URL into the context's update folder, checks its digital signature
 * on a background worker, runs it silently, then polls the target executable's file version until
 * it matches the expected one. Execute starts a chain in which each stage's completion starts the
 * next: the WebClient completion handler starts verification, the worker's completion starts the
 * installer, and the process Exited handler checks the version, deletes the download and raises
 * InstallCompleted. A one-shot timer, restarted by every progress event, cancels a download that
 * stalls. A state field guarded by lock(this) tells the completion handler whether that cancel
 * came from the timeout. Any failure ends the chain with UpdateFailed, which carries a resource
 * message and, where there is one, the exception.
 */
using IxnoLia.UI.Source.Utils;
using log4net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ComponentStrings = IxnoLia.UI.Resources.Resources;
using ComponentProperties = Connected.RootAutoUpdate.Properties.Settings;

namespace Connected.RootAutoUpdate
{
	/// <summary>
	/// Thrown when the signature check of the downloaded installer returns false, so the catch
	/// blocks can report the file verification message instead of the generic update error.
	/// </summary>
	[Serializable]
	public class FileVerificationException : Exception
	{
		public FileVerificationException()
			: base()
		{
		}

		public FileVerificationException(string message)
			: base(message)
		{
		}

		public FileVerificationException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// Serialization constructor, letting the exception be rebuilt from serialized data as the
		/// base Exception allows.
		/// </summary>
		protected FileVerificationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	public class DownloadInstaller : IDisposable
	{
		/// <summary>
		/// The maximum times to attempt to get the updated version of the executable after double checking it with the installer's process exit code
		/// </summary>
		const int MaximumVersionCheckAttempts = 120;

		/// <summary>
		/// The number of milliseconds to wait between retries if the installed version of the executable doesn't match the expected version
		/// </summary>
		const int VersionCheckSleepInterval = 1000;
        /// <summary>
        /// Compared with the installed file's version after setup exits; if it still differs after
        /// every attempt, the failure is reported as retryable.
        /// </summary>
        private Version _expectedVersion;
        private readonly string _pathToExeToBeUpdated;
		private readonly string _urlToSoftware;
		/// <summary>
		/// The single client for the whole run; its handlers are attached in the constructor, and
		/// only Dispose(true) disposes it.
		/// </summary>
		private readonly WebClient _webClient;
        private readonly string _targetDownloadPathAndFileName;
        private Process _setupProcess;
		private Timer _downloadTimer;
		/// <summary>
		/// Read and written under lock(this) by the timer callback and the WebClient handlers;
		/// TimedOut tells the completion handler that the cancellation came from the timer.
		/// </summary>
		private DownloadState _downloadState;

        private enum DownloadState
		{
			Idle,
			Downloading,
			TimedOut
		}

        #region Events

        public delegate void UpdateFailedEventHandler(object sender, UpdateFailedEventArgs eventArgs);		
        /// <summary>
        /// Public delegate fields rather than events, so callers assign or combine them directly;
        /// UpdateFailed alone is a true event, and Dispose sets all of them to null.
        /// </summary>
        public AsyncCompletedEventHandler DownloadFileCompleted;
		public DownloadProgressChangedEventHandler DownloadProgressChanged;
		public EventHandler InstallStarted;
		public EventHandler InstallCompleted;
		public EventHandler VerificationStarted;
		public EventHandler VerificationCompleted;
		public event UpdateFailedEventHandler UpdateFailed;
        #endregion Events

        /// <summary>
        /// Empty from the start of a download until it completes without error; verification and
        /// installation both read the installer from here.
        /// </summary>
        public string PathToSoftwareUpdateOnDisk { get; private set; }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(IxnoLia.UI.Source.Service.UpdateSoftwareService));

        private readonly RootAutoUpdateApplicationContext _context = RootAutoUpdateApplicationContext.Instance;

        public DownloadInstaller(string urlToSoftware, string pathToExeToBeUpdated, Version expectedVersion)
        {
            _urlToSoftware = urlToSoftware;
            _pathToExeToBeUpdated = pathToExeToBeUpdated;
			_expectedVersion = expectedVersion;

			Log.InfoFormat("URL To Software: [{0}]", _urlToSoftware);
            _webClient = new WebClient();
            _webClient.DownloadFileCompleted += WebClientDownloadFileCompletedHandler;
			_webClient.DownloadProgressChanged += DownloadProgressChangedHandler;
			// The file keeps the last segment of the URL, so a URL ending in /updates/Setup.exe is
			// saved as Setup.exe inside PathToDownloadUpdatesTo.
			_targetDownloadPathAndFileName = Path.Combine(_context.PathToDownloadUpdatesTo, Path.GetFileName(_urlToSoftware));
			Log.InfoFormat("Update executable location: [{0}]", _targetDownloadPathAndFileName);
        }

		/// <summary>
		/// Runs on a thread pool thread. When the download has already finished (Idle) it does
		/// nothing; otherwise it marks TimedOut and has the dispatcher cancel the client, whose
		/// cancelled completion then reaches WebClientDownloadFileCompletedHandler.
		/// </summary>
		public void DownloadTimedOut(object state)
		{
			lock (this)
			{
				if (_downloadState != DownloadState.Idle)
				{
					_downloadState = DownloadState.TimedOut;
					Application.Current.Dispatcher.BeginInvoke((Action)(() => _webClient.CancelAsync()));
				}
			}
		}

		private void DownloadProgressChangedHandler(object sender, DownloadProgressChangedEventArgs e)
		{
			lock (this)
			{
				if (_downloadState != DownloadState.TimedOut)
				{
					// Restarting the one-shot countdown on each report makes the timeout measure
					// inactivity: with a 30000 ms setting, a report at 25 s moves the deadline to
					// 55 s, while 30 s with no report cancels the download.
					_downloadTimer.Change(ComponentProperties.Default.DownloadTimeout, Timeout.Infinite);
					if (DownloadProgressChanged != null)
					{
						DownloadProgressChanged(sender, e);
					}
				}
			}
		}

		private void WebClientDownloadFileCompletedHandler(object sender, AsyncCompletedEventArgs e)
		{
			lock (this)
			{
				// The cancelled completion after a timeout arrives here; e.Error only goes to the
				// log and the state stays TimedOut.
				if (_downloadState == DownloadState.TimedOut)
				{
					Log.Error("Timed out trying to download the file", e.Error);
					NotifyFailedHandler(ComponentStrings.ForcedUpdateDownloadTimeout, null);
					return;
				}

				// Back to Idle so that a timer callback arriving after completion leaves the state
				// alone.
				_downloadState = DownloadState.Idle;

				if (e.Error != null)
				{
					Log.Error("An error occurred while trying to download the file", e.Error);
					NotifyFailedHandler(ComponentStrings.UpdateDownloadErrorOccurred, null);
					return;
				}

				try
				{
					PathToSoftwareUpdateOnDisk = _targetDownloadPathAndFileName;

					Log.Info("End: Download software completed.");
					if (DownloadFileCompleted != null)
					{
						DownloadFileCompleted(sender, e);
					}
					// This only starts the background worker, so these catch blocks see exceptions
					// from DownloadFileCompleted subscribers or from starting the worker; failures
					// of the signature check itself are handled in
					// worker_VerifyDownloadedFileCompleted.
					VerifyDownloadedFile();
				}
				catch (FileVerificationException ex)
				{
					Log.Error("General problem occured during file verification", ex);
					NotifyFailedHandler(ComponentStrings.FileVerificationErrorOccurred, ex);
				}
				catch (Exception ex)
				{
					Log.Error("General problem occured during verification and installation", ex);
					NotifyFailedHandler(ComponentStrings.Error_UpdateErrorOccurred, ex);
				}
			}

		}

        private void NotifyFailedHandler(string message, Exception exception)
        {
            if (UpdateFailed != null)
            {
                UpdateFailed(null, new UpdateFailedEventArgs(message, exception));
            }
        }

        private void VerifyDownloadedFile()
        {
            if (VerificationStarted != null)
            {
                VerificationStarted(this, new EventArgs());
            }

            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += worker_VerifyDownloadedFile;
            worker.RunWorkerCompleted += worker_VerifyDownloadedFileCompleted;
            worker.RunWorkerAsync();
        }

        private void worker_VerifyDownloadedFile(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs on a thread pool thread; an exception here is not caught locally but reaches
            // the completed handler through e.Error.
            bool verificationSucceeded = AuthUtil.IsValidDigitalSignature(PathToSoftwareUpdateOnDisk);
            e.Result = verificationSucceeded;
        }

        private void worker_VerifyDownloadedFileCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Reading e.Result after the worker threw raises TargetInvocationException, which
                // the general catch reports as the generic update error; a false result becomes
                // FileVerificationException.
                if (e.Result != null)
                {
                    bool fileSignaturePassed = (bool)e.Result;
                    if (!fileSignaturePassed)
                    {
                        throw new FileVerificationException();
                    }
                }

                if (VerificationCompleted != null)
                {
                    VerificationCompleted(this, new EventArgs());
                }

                Log.Info("Begin: Prepare for software installation");
                // Returns once the process has started; the outcome arrives later through
                // SetupProcessExited.
                InstallSoftwareUpdate();
                Log.Info("End: Prepare for software installation");
            }
            catch (FileVerificationException ex)
            {
                Log.Error("General problem occured during file verification", ex);
                NotifyFailedHandler(ComponentStrings.FileVerificationErrorOccurred, ex);
            }
            catch (Exception ex)
            {
                Log.Error("General problem occured during verification and installation", ex);
                NotifyFailedHandler(ComponentStrings.Error_UpdateErrorOccurred, ex);
            }
        }

        private void CleanupDownloadedFiles()
        {
            try
            {
                Log.InfoFormat("Clean up - deleting {0}", _targetDownloadPathAndFileName);
                // Reached only after a matching version; on failure the file stays and
                // PathToSoftwareUpdateOnDisk keeps its value, with only a warning logged.
                File.Delete(_targetDownloadPathAndFileName);
                PathToSoftwareUpdateOnDisk = String.Empty;
            }
            catch (Exception e)
            {
                Log.Warn("Exception occured during file cleanup", e);
            }
        }

        public void Execute()
        {
            // Returns as soon as the asynchronous download starts; every later stage runs from
            // handlers, so results arrive only through the events.
            Log.Info("Begin: download software and installation process");
            DownloadSoftware();
        }

        private void InstallSoftwareUpdate()
        {
            Log.Info("Begin: running the installation process");

            ProcessStartInfo processInfo = new ProcessStartInfo
            {
                CreateNoWindow = IxnoLia.Properties.CommonSettings.Default.CreateNoWindow,
                FileName = PathToSoftwareUpdateOnDisk,
                UseShellExecute = IxnoLia.Properties.CommonSettings.Default.UseShellExecute,

                //
                // Silent mode for the installer process
                //
                Arguments = "-s"
            };

            // EnableRaisingEvents must be true or Exited never fires and the version check never
            // runs.
            _setupProcess = new Process {StartInfo = processInfo, EnableRaisingEvents = true};
            _setupProcess.Exited += SetupProcessExited;

			if (InstallStarted != null)
			{
				InstallStarted(this, new EventArgs());
			}

            _setupProcess.Start();
        }

        private void SetupProcessExited(object sender, EventArgs e)
        {
			// A non-zero exit code ends the update at once, without checking the version or
			// deleting the download.
			if (_setupProcess.ExitCode != 0)
			{
				Log.ErrorFormat("Error installing upgrade.  Status code = {0} from installer", _setupProcess.ExitCode);
				_setupProcess.Dispose();
				NotifyFailedHandler(ComponentStrings.Error_UpdateErrorOccurred, null);
				return;
			}
			_setupProcess.Dispose();

			Log.Info("Setup process completed.  Verifying installed version...");

			try
			{
				Version installedVersion = null;
				// Up to 120 reads with 1000 ms sleeps, about two minutes at most, blocking the
				// thread that raised Exited; it stops early when FileUtil.CompareVersions returns
				// 0, and missing version info just retries.
				for (int i = 0; i < MaximumVersionCheckAttempts; i++)
				{
					FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(this._pathToExeToBeUpdated);
					if (fileVersion != null && fileVersion.FileVersion != null)
					{
						// An unparsable FileVersion throws here, and GetVersionInfo throws
						// FileNotFoundException if the executable is absent; both go to the catch
						// below with no retry.
						installedVersion = new Version(fileVersion.FileVersion);
						Log.InfoFormat("Verifying updated version: {0}", installedVersion);

						if (FileUtil.CompareVersions(installedVersion, _expectedVersion) == 0)
						{
							break;
						}
					}
					else
					{
						Log.Info("No updated version info found.  Retrying...");
					}

					Thread.Sleep(VersionCheckSleepInterval);
				}

				// Version's != compares values; installedVersion holds the last version read, or
				// null if none was found, and either mismatch is reported as retryable.
				if (installedVersion != _expectedVersion)
				{
					Log.ErrorFormat("Error installing upgrade.  Updated version '{0}' does not match expected version '{1}' for {2}", installedVersion, _expectedVersion, _pathToExeToBeUpdated);
					NotifyFailedHandler(ComponentStrings.Error_RetryableUpdateErrorOccurred, null);
					return;
				}
			}
			catch (Exception ex)
			{
				Log.Error("An error occurred while trying to get the version of the relaunch executable", ex);
				NotifyFailedHandler(ComponentStrings.Error_UpdateErrorOccurred, ex);
				return;
			}

			Log.Info("Setup process completed.  Installed version matches expected version.");
            CleanupDownloadedFiles();
			
			if (InstallCompleted != null)
			{
				// The sender passed on here is the setup Process, not this object.
				InstallCompleted(sender, e);
			}
        }

        private void DownloadSoftware()
        {
            Log.Info("Begin: Start downloading software");
            PathToSoftwareUpdateOnDisk = string.Empty;
            _webClient.DownloadFileAsync(new Uri(_urlToSoftware), 
                _targetDownloadPathAndFileName);
			_downloadState = DownloadState.Downloading;
			// The due time comes from the DownloadTimeout setting in milliseconds; with an
			// Infinite period it fires at most once unless a progress event calls Change.
			_downloadTimer = new Timer(DownloadTimedOut, null, ComponentProperties.Default.DownloadTimeout, Timeout.Infinite);
        }

		/// <summary>
		/// Only clears the handlers; the WebClient is left untouched on this path.
		/// </summary>
		~DownloadInstaller()
		{
			if (!_disposed)
			{
				this.Dispose(false);
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool _disposed;
		/// <summary>
		/// Nulling the delegates drops the references to subscribers; _disposed makes a second call
		/// do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				DownloadFileCompleted = null;
				DownloadProgressChanged = null;
				VerificationStarted = null;
				VerificationCompleted = null;
				InstallCompleted = null;
				InstallStarted = null;
				UpdateFailed = null;

				if (disposing)
				{
					_webClient.Dispose();
				}
				_disposed = true;
			}
		}
	}
}
