/*
 * Holds the settings window state: a flag for the payment tab, flags for whether the payment
 * password check succeeded or was cancelled, and an Id filled from the user profile. The
 * constructor starts a BackgroundWorker that loads the profile through UserProfile.LoadFromSoap
 * off the calling thread. When the worker completes, the profile's email is copied into Id, so Id
 * stays unset until the load finishes.
 */
using System;
using System.ComponentModel;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Profile;
using IxnoLia.UI.Source.CreditCard;

namespace IxnoLia.Pages.Settings.ViewModel
{
    public class SettingsWindowViewModel : ViewModelBase
    {
        private UserProfile _userProfile;
        private bool _isPaymentTabSelected;
        private bool _paymentPasswordValidateSuccess;
        private bool _paymentValidationCancelled;

        private BackgroundWorker _backgroundWorker;

        /// <summary>
        /// Unlike the two payment flags, Id and IsPaymentTabSelected raise no change notification
        /// when set.
        /// </summary>
        public String Id { get; set; }

        public bool IsPaymentTabSelected
        {
            get { return _isPaymentTabSelected; }
            set { _isPaymentTabSelected = value; }
        }

        public bool PaymentPasswordValidateSuccess
        {
            get { return _paymentPasswordValidateSuccess; }
            set
            {
                _paymentPasswordValidateSuccess = value;
                OnPropertyChanged("PaymentPasswordValidateSuccess");
            }
        }

        public bool PaymentValidationCancelled
        {
            get { return _paymentValidationCancelled; }
            set
            {
                _paymentValidationCancelled = value;
                OnPropertyChanged("PaymentValidationCancelled");
            }
        }
        public SettingsWindowViewModel()
        {
            // These setters raise PropertyChanged during construction, before any listener can
            // attach.
            PaymentValidationCancelled = false;
            PaymentPasswordValidateSuccess = false;
            InitializeBackgroundWorker();
        }


        private void InitializeBackgroundWorker()
        {
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.DoWork += new DoWorkEventHandler(worker_GetUserProfileWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunUserProfileWorkerCompleted);
            // The load is already running when the caller receives the view model, so Id may still
            // be unset at that point.
            _backgroundWorker.RunWorkerAsync();
        }

        private void worker_GetUserProfileWork(object sender, DoWorkEventArgs e)
        {
            _userProfile = UserProfile.LoadFromSoap();
        }

        /// <summary>
        /// RunWorkerCompleted runs on the thread that started the worker when that thread has a
        /// synchronization context, such as a UI thread. An exception thrown by the load leaves
        /// _userProfile null.
        /// </summary>
        private void worker_RunUserProfileWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // With no profile (a failed load) the ID is left for the user to type.
            if (_userProfile != null)
            {
                Id = _userProfile.Email;
            }
        }
    }
}
