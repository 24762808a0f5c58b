/*
 * Drives the account step of the setup wizard, where the user either registers this computer as a
 * new device or picks an existing device's account to migrate or recover. The constructor picks
 * one of three UI modes from the account list it is given, and that mode later decides whether the
 * Next button runs AddAccount or MigrateAccount. AddAccount looks up the billing account ID and
 * moves on to file-upload selection. MigrateAccount caches credentials carrying the chosen
 * device's serial number and moves on to the migration progress page. Cancel logs out and
 * navigates back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using IxnoLia.UI;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Pages.ViewModel;
using IxnoLia.UI.Resources;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Pages
{
    public partial class MigrateAccountPage : Page
    {
        private static readonly IBillingServiceApi BillingServiceApi = ZuoraBillingService.GetInstance();
        /// <summary>
        /// Same list object the caller passed in, so in migrate mode it also holds the placeholder
        /// entry at index 0; stays null in new-device mode.
        /// </summary>
        readonly IList<UserAccount> _accounts;
        readonly MigrateAccountVM _vm = new MigrateAccountVM();
        MainWindow _main;

        public MigrateAccountPage(IList<UserAccount> userAccounts)
        {
            InitializeComponent();

            // With no accounts, _accounts is left null; this is only reached in NewDevice mode,
            // where BtnNextClick always goes to AddAccount and nothing indexes the list.
            if (userAccounts == null || userAccounts.Count == 0)
            {
                ConfigureForAddingNewAccount();
            }
            else
            {
                _accounts = userAccounts;

                // If this account was last processed on this computer, we are restoring.
                if (userAccounts[0].DeviceSerialNumber == HardwareIdentifier.ReadLocal().Id)
                {
                    ConfigureForRecoveringToThisMachine();
                }
                else
                {
                    // The placeholder is inserted into the caller's own list, which _accounts also
                    // refers to, so combo index 0 is the placeholder and index n is the caller's
                    // original account n-1.
                    ConfigureForMigratingFromAnotherMachine(userAccounts);
                }   
            }

            // Runs after the mode setup so every mode starts with this machine's name as the
            // default device name.
            _vm.ComputerName = Environment.MachineName;
            Loaded += OnLoaded;
            DataContext = _vm;
        }

        private void ConfigureForMigratingFromAnotherMachine(IList<UserAccount> userAccounts)
        {
            // We are going to migrate from another computer
            _vm.OperatingUIMode = MigrateAccountVM.UIMode.MigrateOrNewDevice;

            // Set focus to Computer Name
            MigrateOrNewDevice_ComputerNameTextBox.Focus();

            // Insert 'Select PC' placeholder
            userAccounts.Insert(
                0,
                new UserAccount { AccountName = IxnoLia.UI.Resources.Resources.ComboBox_PleaseSelectPC });

            // Bind combo contents to _accounts
            MigrateOrNewDevice_AccountListComboBox.ItemsSource = _accounts;
            // Selecting the placeholder forces a real choice; MigrateAccount rejects index 0 in
            // this mode.
            MigrateOrNewDevice_AccountListComboBox.SelectedIndex = 0;

        }

        private void ConfigureForRecoveringToThisMachine()
        {
            _vm.OperatingUIMode = MigrateAccountVM.UIMode.RecoverDevice;

            // No placeholder here, so index 0 is a real account, the one whose serial matched this
            // machine, and MigrateAccount accepts it.
            MigrateOrNewDevice_AccountListComboBox.ItemsSource = _accounts;
            MigrateOrNewDevice_AccountListComboBox.SelectedIndex = 0;

            RecoverDevice_ComputerNameTextBoxId.Focus();
        }

        private void ConfigureForAddingNewAccount()
        {
            _vm.OperatingUIMode = MigrateAccountVM.UIMode.NewDevice;
            NewDevice_ComputerNameTextBoxId.Focus();
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The window is only known once the page is shown; CancelMigrationWorkflow skips the
            // logout while _main is still null.
            _main = Window.GetWindow(this) as MainWindow;

            if (_main != null)
                _main.Step = 2;
        }

        /// <summary>
        /// User pressed the Next button.  Either we are Migrating an account, or
        /// we are adding a new account.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnNextClick(object sender, RoutedEventArgs e)
        {
            // Migrate mode with the free-trial radio checked is treated as a new device; recovery
            // mode, and migrate mode without free trial, both migrate.
            if (_vm.OperatingUIMode == MigrateAccountVM.UIMode.NewDevice ||
                (_vm.OperatingUIMode == MigrateAccountVM.UIMode.MigrateOrNewDevice && MigrateOrNewDevice_FreeTrialRadioButton.IsChecked == true))
            {
                AddAccount();
                return;
            }

            MigrateAccount();
        }

        private void AddAccount()
        {
            // User must specify a computer name
            if (string.IsNullOrWhiteSpace(NewDevice_ComputerNameTextBoxId.Text))
            {
                MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_RegistrationPage_NeedDeviceName);
                return;
            }

            if (NavigationService.CanGoForward)
            {
                NavigationService.GoForward();
            }

            // Credentials are re-read from the application context rather than kept on this page.
            var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);

            UserAccountID accountId = BillingServiceApi.GetUserAccountID(credentials.ID, credentials.Password);
            // A null or blank ID ends the whole workflow: the user is logged out and sent back
            // instead of staying on this page.
            if (accountId == null || string.IsNullOrWhiteSpace(accountId.ID))
            {
                MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_RegistrationPage_InternalErrorWithUserAccount);
                CancelMigrationWorkflow();
                return;
            }
            // The device name comes from the view model's ComputerName, not from the text box
            // checked above.
            var registrationVM = new SignUpVM(accountId.ID, _vm.ComputerName, credentials);
            NavigationService.Navigate(new SelectFileUpload(registrationVM, false));
        }

        private void MigrateAccount()
        {
            // The placeholder check applies only in migrate mode, because recovery mode has no
            // placeholder and its index 0 is valid.
            if (MigrateOrNewDevice_AccountListComboBox.SelectedIndex == 0 &&
                _vm.OperatingUIMode == MigrateAccountVM.UIMode.MigrateOrNewDevice)
            {
                MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_RegistrationPage_NeedToSelectAccount);
                return;
            }

            if (string.IsNullOrWhiteSpace(_vm.ComputerName))
            {
                MessageUtil.ShowError(this, IxnoLia.UI.Resources.Resources.Error, IxnoLia.UI.Resources.Resources.Error_RegistrationPage_NeedComputerName);
                return;
            }

            // The same selected index is used to read both the view model data and the device
            // serial below, so both describe one account.
            _vm.UpdateFromUserAccount(_accounts[MigrateOrNewDevice_AccountListComboBox.SelectedIndex]);

            var credentials = ApplicationContext.Instance.GetCredentials(true, null, null, true);
            // Tying the credentials to the selected device's serial is what turns this into a
            // migration of that device, not a new registration.
            credentials.DeviceId = _accounts[MigrateOrNewDevice_AccountListComboBox.SelectedIndex].DeviceSerialNumber;

            // Credentials are cached before navigation so the migration progress page can read
            // them with the device ID already set.
            ApplicationContext.Instance.CacheCredentials(credentials, true);

            if (NavigationService.CanGoForward)
            {
                NavigationService.GoForward();
            }

            NavigationService.Navigate(new MigrationProgressPage(_vm));
        }

        private void BtnCancelClick(object sender, RoutedEventArgs e)
        {
            CancelMigrationWorkflow();
        }

        private void CancelMigrationWorkflow()
        {
            if (_main != null)
            {
                _main.LogOut();
            }

            // NavigationService is checked for null here, unlike elsewhere, because this path can
            // also run from the error branch of AddAccount.
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
