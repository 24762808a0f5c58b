/*
 * Holds the choices for moving an account to this computer and binds them to the wizard pages.
 * UpdateFromUserAccount fills the migration ID, device serial, cluster servers, community,
 * configuration and certificate from a UserAccount. MigrateAccount sends these to the billing
 * service with the local hardware ID and computer name, and RegisterForFreeTrial subscribes the
 * cached credentials. The converter shows an element only in the UIMode named by its parameter.
 */
using System;
using System.ComponentModel;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source;
using IxnoLia.UI.Controls.Payment.ViewModel;
using System.Windows.Controls;
using log4net;
using System.Windows.Data;

namespace IxnoLia.UI.Pages.ViewModel {
    public class UIModeToVisibilityHiddenConverter : IValueConverter
    {
        /// <summary>
        ///   Returns Visibility.Visible if the passed parameter equals value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            MigrateAccountVM.UIMode operatingUIMode = (MigrateAccountVM.UIMode) value;
            // The converter parameter must be the exact name of a UIMode member, such as
            // "RecoverDevice"; any other string makes Enum.Parse throw. A bound value that is not
            // a UIMode fails the cast.
            MigrateAccountVM.UIMode mode = (MigrateAccountVM.UIMode) Enum.Parse(typeof (MigrateAccountVM.UIMode), (string) parameter);
            // A mismatch gives Collapsed, so the element takes no layout space.
            return mode == operatingUIMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: nothing is written back to the source.
            return null;
        }
    }
    /// <summary>
    /// Every setter raises PropertyChanged even when the value is unchanged, so bound controls
    /// refresh on each assignment.
    /// </summary>
    public class MigrateAccountVM : INotifyPropertyChanged {
        private string _computerName;
        public string ComputerName {
            get { return _computerName; }
            set { _computerName = value; OnPropertyChanged("ComputerName"); }
        }

        public MigrateAccountVM() {
            // Defaults to this machine's name, which MigrateAccount sends as the computer name.
            ComputerName = Environment.MachineName;
        }

        private string _accountMigrationID;
        public string AccountMigrationID {
            get { return _accountMigrationID; }
            set { _accountMigrationID = value; OnPropertyChanged("AccountMigrationID"); }
        }

        private string _parentAccountID;
        public string ParentAccountID {
            get { return _parentAccountID; }
            set { _parentAccountID = value; OnPropertyChanged("ParentAccountID"); }
        }

        private string _deviceSerialNumber;
        public string DeviceSerialNumber {
            get { return _deviceSerialNumber; }
            set { _deviceSerialNumber = value; OnPropertyChanged("DeviceSerialNumber"); }
        }

        private int _communityID;
        public int CommunityID {
            get { return _communityID; }
            set { _communityID = value; OnPropertyChanged("CommunityID"); }
        }

        private int _configurationID;
        public int ConfigurationID {
            get { return _configurationID; }
            set { _configurationID = value; OnPropertyChanged("ConfigurationID"); }
        }

        private string _primaryClusterServer;
        public string PrimaryClusterServer {
            get { return _primaryClusterServer; }
            set { _primaryClusterServer = value; OnPropertyChanged("PrimaryClusterServer"); }
        }

        private string _secondaryClusterServer;
        public string SecondaryClusterServer {
            get { return _secondaryClusterServer; }
            set { _secondaryClusterServer = value; OnPropertyChanged("SecondaryClusterServer"); }
        }

        private string _certificate;
        public string Certificate {
            get { return _certificate; }
            set { _certificate = value; OnPropertyChanged("Certificate"); }
        }

        private string _firstName;
        public string FirstName {
            get { return _firstName; }
            set { _firstName = value; OnPropertyChanged("FirstName"); }
        }

        private string _lastName;
        public string LastName {
            get { return _lastName; }
            set { _lastName = value; OnPropertyChanged("LastName"); }
        }

        /// <summary>
        /// Chosen through OperatingUIMode and read by UIModeToVisibilityHiddenConverter to decide
        /// which controls are shown.
        /// </summary>
        public enum UIMode
        {
            NewDevice,
            MigrateOrNewDevice,
            RecoverDevice
        }

        private UIMode _operatingUIMode;
        public UIMode OperatingUIMode
        {
            get { return _operatingUIMode; }
            set { _operatingUIMode = value; OnPropertyChanged("OperatingUIMode"); }
        }

        public ConnectedAccountNumStatus MigrateAccount(IBillingServiceApi billingServiceApi) {
            // Reads the local hardware ID on every call. The migration page treats a null result
            // or Success false as failure.
            return billingServiceApi.MigrateAccount(DeviceSerialNumber, HardwareIdentifier.ReadLocal().Id, AccountMigrationID, PrimaryClusterServer, SecondaryClusterServer, ComputerName);
        }

        public bool RegisterForFreeTrial(IBillingServiceApi service) {
            // Uses the cached credentials. With none cached, the method returns false without
            // calling the service.
            var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
            if (credentials == null) {
                return false;
            }

            return service.SubscribeUserToFreePlan(credentials.ID, credentials.Password, HardwareIdentifier.ReadLocal().Id);
        }

        public void UpdateFromUserAccount(UserAccount userAccount) {
            AccountMigrationID = userAccount.ID;
            DeviceSerialNumber = userAccount.DeviceSerialNumber;
            PrimaryClusterServer = userAccount.PrimaryClusterServer;
            SecondaryClusterServer = userAccount.SecondaryClusterServer;
            CommunityID = userAccount.CommunityID;
            ConfigurationID = userAccount.ConfigurationID;
            Certificate = userAccount.Certificate;
            // Names are set to empty rather than null. The migration page's Trim check then sees
            // an empty first name and fetches the contact's name from the billing service.
            FirstName = string.Empty;
            LastName = string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers the event is null and nothing is raised.
        /// </summary>
        public void OnPropertyChanged(string property) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
