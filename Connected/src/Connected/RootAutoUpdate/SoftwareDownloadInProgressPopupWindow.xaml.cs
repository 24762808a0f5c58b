/*
 * Shows a popup with a spinner while a DownloadInstaller runs, and closes it when the install
 * completes or fails. The constructor attaches handlers to the installer's events, and the Loaded
 * handler then starts the spinner and calls Execute. Completion and failure events are passed to
 * the window's Dispatcher, so closing the window and showing the error box happen on its UI
 * thread. Success starts true and turns false only on failure, so callers can check it after the
 * window closes.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Presentation.Controls;
using IxnoLia.UI.Resources;
using IxnoLia.UI.Source.Service;
using log4net;

namespace Connected.RootAutoUpdate
{
    public partial class SoftwareDownloadInProgressPopupWindow
    {
        private static readonly RootAutoUpdateApplicationContext Context = RootAutoUpdateApplicationContext.Instance;
        private readonly DownloadInstaller _downloadInstaller;
        private static readonly ILog Log = LogManager.GetLogger(typeof(UpdateSoftwareService));
        /// <summary>
        /// Set to true in the constructor and set to false only in InstallFailedUpdateUI.
        /// </summary>
        public bool Success { get; set; }

        public SoftwareDownloadInProgressPopupWindow(DownloadInstaller downloadInstaller)
        {
            InitializeComponent();
            _downloadInstaller = downloadInstaller;
            // The handlers are attached here, before WindowLoaded calls Execute, so no event
            // raised during the run is missed.
            _downloadInstaller.DownloadProgressChanged += DownloadProgressChanged;
            _downloadInstaller.DownloadFileCompleted += DownloadFileCompleted;
            _downloadInstaller.VerificationStarted += VerificationStarted;
            _downloadInstaller.VerificationCompleted += VerificationCompleted;
            _downloadInstaller.InstallStarted += InstallStarted;
            _downloadInstaller.InstallCompleted += InstallCompleted;
            _downloadInstaller.UpdateFailed += UpdateFailedHandler;
            Success = true;
            Loaded += WindowLoaded;
        }

        private void UpdateFailedHandler(object sender, UpdateFailedEventArgs e)
        {
            // Invoke blocks the thread that raised the event until the error has been shown and
            // the window has closed.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action<string>(InstallFailedUpdateUI), e.Message);
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            downloadingSpinnerControl.StartAnimation();
            // Execute runs only after the window has loaded, so the spinner is already animating.
            _downloadInstaller.Execute();
        }

        /// <summary>
        /// Verification, install-start and download events are subscribed but do nothing; only
        /// completion and failure affect the window.
        /// </summary>
        private void VerificationStarted(object sender, EventArgs e)
        {
        }

        private void VerificationCompleted(object sender, EventArgs e)
        {
        }

        private void InstallCompleted(object sender, EventArgs e)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(InstallCompletedUpdateUI));

        }

        private void InstallCompletedUpdateUI()
        {
            Close();
        }

        private void InstallFailedUpdateUI(string message)
        {
            Log.ErrorFormat("An error occurred while running the installer.");
            MessageUtil.ShowError(Application.Current.MainWindow, IxnoLia.UI.Resources.Resources.Error, message);
            // The installer is disposed only on this failure path; the completion path just closes
            // the window.
            _downloadInstaller.Dispose();
            Success = false;
            Close();
        }

        private void InstallStarted(object sender, EventArgs e)
        {
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
        }
    }
}
