using System;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source.AsyncHelpers;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using Resource = IxnoLia.UI.Resources.Resources;

namespace IxnoLia.UI.Controls.CredentialControls.ViewModel
{
    /// <summary>
    /// What the user types into a login window, and the service's answer to it: the sign-in is
    /// authentic when the billing service's status for this device is one the mode accepts.
    /// </summary>
    public class CredentialsLoginViewModel : ViewModelBase
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(CredentialsLoginViewModel));

        private readonly AuthenticationMode _mode;
        private string _id;
        private string _password;
        private bool _keepLoggedIn;
        private string _errorMessage;

        public CredentialsLoginViewModel(AuthenticationMode mode)
        {
            _mode = mode;
        }

        public string ID
        {
            get { return _id; }
            set { _id = value; OnPropertyChanged("ID"); }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; OnPropertyChanged("Password"); }
        }

        public bool KeepLoggedIn
        {
            get { return _keepLoggedIn; }
            set { _keepLoggedIn = value; OnPropertyChanged("KeepLoggedIn"); }
        }

        /// <summary>Why the last sign-in was refused; empty when it was not.</summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set { _errorMessage = value; OnPropertyChanged("ErrorMessage"); }
        }

        public bool IsUserAuthentic { get; private set; }

        /// <summary>The service's answer to the last sign-in.</summary>
        public DeviceStatus Status { get; private set; }

        public bool IsAccountLocked()
        {
            return Status == DeviceStatus.LockedAccount;
        }

        /// <summary>
        /// Checks the ID and password with the billing service for this device, in the background;
        /// completed then runs through the dispatcher (a WPF Dispatcher, or null for the worker thread).
        /// </summary>
        public void Authenticate(object dispatcher, Action completed)
        {
            IsUserAuthentic = false;
            ErrorMessage = string.Empty;
            ZuoraBillingService.GetInstance().IsDeviceRegisteredAsync(ID, Password, HardwareIdentifier.ReadLocal().Id, dispatcher,
                (sender, e) =>
                {
                    Evaluate(e);
                    completed();
                });
        }

        /// <summary>The credentials given, for this device.</summary>
        public Credentials ToCredentials()
        {
            return new Credentials { ID = ID, Password = Password, DeviceId = HardwareIdentifier.ReadLocal().Id, UserDeviceAssociationStatus = Status };
        }

        private void Evaluate(AsyncEventArgsGeneric<DeviceStatus> e)
        {
            if (e.Error != null || e.Canceled)
            {
                Log.Warn("Could not validate the credentials", e.Error);
                Status = DeviceStatus.Invalid;
                ErrorMessage = Resource.InvalidCredentialsMessage;
                return;
            }
            Status = e.ResultData;
            switch (Status)
            {
                case DeviceStatus.Registered:
                    IsUserAuthentic = _mode != AuthenticationMode.UnAuthenticated;
                    ErrorMessage = IsUserAuthentic ? string.Empty : Resource.Error_AlreadyRegisteredError;
                    break;
                case DeviceStatus.Unregistered:
                    IsUserAuthentic = _mode == AuthenticationMode.UnAuthenticated;
                    ErrorMessage = IsUserAuthentic ? string.Empty : Resource.Error_NotRegistered;
                    break;
                case DeviceStatus.UserAccountMigration:
                    IsUserAuthentic = _mode == AuthenticationMode.UnAuthenticated;
                    ErrorMessage = IsUserAuthentic ? string.Empty : Resource.InvalidCredentialsForThisDeviceMessage;
                    break;
                case DeviceStatus.LockedAccount:
                    ErrorMessage = Resource.Error_AccountLocked;
                    break;
                case DeviceStatus.ConnectionFailure:
                    ErrorMessage = Resource.CouldNotConnectToServers;
                    break;
                default:
                    ErrorMessage = Resource.InvalidCredentialsMessage;
                    break;
            }
        }
    }
}
