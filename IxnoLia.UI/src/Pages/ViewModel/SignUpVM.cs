/*
 * Holds what the user gives to register this computer: a new account (the sign-up page), or one
 * more computer for an account they logged in to (built from its credentials). CreateAccount makes
 * the billing account when it is new, then this computer's backup account on the cluster assigned,
 * and keeps the credentials for the rest of the wizard; RegisterForFreeTrial subscribes it.
 */
using System;
using System.ComponentModel;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Pages.ViewModel
{
    public class SignUpVM : INotifyPropertyChanged
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SignUpVM));

        private string _email;
        private string _password;
        private string _firstName;
        private string _lastName;
        private string _computerName;
        private bool _acceptedEula;

        /// <summary>A new account.</summary>
        public SignUpVM()
        {
            ComputerName = Environment.MachineName;
        }

        /// <summary>This computer, added to the account the user logged in to.</summary>
        public SignUpVM(string accountId, string computerName, Credentials credentials)
        {
            ComputerName = computerName;
            Email = credentials.ID;
            Password = credentials.Password;
            AddingToExistingAccount = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool AddingToExistingAccount { get; private set; }

        public string Email
        {
            get { return _email; }
            set { _email = value; OnPropertyChanged("Email"); }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; OnPropertyChanged("Password"); }
        }

        public string FirstName
        {
            get { return _firstName; }
            set { _firstName = value; OnPropertyChanged("FirstName"); }
        }

        public string LastName
        {
            get { return _lastName; }
            set { _lastName = value; OnPropertyChanged("LastName"); }
        }

        public string ComputerName
        {
            get { return _computerName; }
            set { _computerName = value; OnPropertyChanged("ComputerName"); }
        }

        public bool AcceptedEula
        {
            get { return _acceptedEula; }
            set { _acceptedEula = value; OnPropertyChanged("AcceptedEula"); }
        }

        /// <summary>
        /// Creates the billing account (unless adding to an existing one, whose contact name it then
        /// takes) and this computer's account on the cluster; false when either is refused.
        /// </summary>
        public bool CreateAccount(AgentConfiguration agentConfig)
        {
            if (agentConfig == null)
            {
                return false;
            }
            IBillingServiceApi billingService = ZuoraBillingService.GetInstance();
            if (AddingToExistingAccount)
            {
                ContactInfo contact = billingService.GetContactInfo(Email, Password);
                FirstName = contact.FirstName;
                LastName = contact.LastName;
            }
            else if (!billingService.CreateAccount(Email, Password, FirstName, LastName))
            {
                Log.ErrorFormat("The billing service refused to create the account of {0}", Email);
                return false;
            }
            string deviceId = HardwareIdentifier.ReadLocal().Id;
            if (!billingService.CreateDCAccount(deviceId, ComputerName, Email, FirstName, LastName, agentConfig.CommunityID,
                agentConfig.ConfigurationID, agentConfig.PrimaryIPaddress, agentConfig.SecondaryIPaddress))
            {
                Log.ErrorFormat("The billing service refused to create the backup account of device {0}", deviceId);
                return false;
            }
            ApplicationContext.Instance.CacheCredentials(
                new Credentials { ID = Email, Password = Password, DeviceId = deviceId, UserDeviceAssociationStatus = DeviceStatus.Registered }, true);
            return true;
        }

        /// <summary>Subscribes this computer's account to the free trial.</summary>
        public bool RegisterForFreeTrial()
        {
            return ZuoraBillingService.GetInstance().SubscribeUserToFreePlan(Email, Password, HardwareIdentifier.ReadLocal().Id);
        }

        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
