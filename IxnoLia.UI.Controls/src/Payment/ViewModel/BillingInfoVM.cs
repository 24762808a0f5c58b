using System;
using System.Text.RegularExpressions;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Controls.Explorer.ViewModel;

namespace IxnoLia.UI.Controls.Payment.ViewModel
{
    /// <summary>
    /// The billing address of the card, and whether each part of it is valid.
    /// </summary>
    public class BillingInfoVM : ViewModelBase
    {
        private const string UnitedStates = "United States";

        private string _billingAddress1;
        private string _billingAddress2;
        private string _city;
        private string _state;
        private string _zip;
        private string _country;

        public BillingInfoVM(PaymentInfo paymentInfo)
        {
            if (paymentInfo != null)
            {
                BillingAddress1 = paymentInfo.CreditCardAddress1;
                BillingAddress2 = paymentInfo.CreditCardAddress2;
                City = paymentInfo.CreditCardCity;
                State = paymentInfo.CreditCardState;
                Zip = paymentInfo.CreditCardPostalCode;
                Country = paymentInfo.CreditCardCountry;
            }
        }

        public string BillingAddress1
        {
            get { return _billingAddress1; }
            set { _billingAddress1 = value; OnPropertyChanged("BillingAddress1"); }
        }

        public string BillingAddress2
        {
            get { return _billingAddress2; }
            set { _billingAddress2 = value; OnPropertyChanged("BillingAddress2"); }
        }

        public string City
        {
            get { return _city; }
            set { _city = value; OnPropertyChanged("City"); }
        }

        /// <summary>The state's two-letter abbreviation (for an address in the United States).</summary>
        public string State
        {
            get { return _state; }
            set { _state = value; OnPropertyChanged("State"); }
        }

        public string Zip
        {
            get { return _zip; }
            set { _zip = value; OnPropertyChanged("Zip"); }
        }

        /// <summary>The country's name.</summary>
        public string Country
        {
            get { return _country; }
            set { _country = value; OnPropertyChanged("Country"); }
        }

        private bool InUnitedStates
        {
            get { return string.Equals((Country ?? string.Empty).Trim(), UnitedStates, StringComparison.OrdinalIgnoreCase); }
        }

        public bool BillingAddress1Valid
        {
            get { return !string.IsNullOrWhiteSpace(BillingAddress1); }
        }

        public bool CityValid
        {
            get { return !string.IsNullOrWhiteSpace(City); }
        }

        public bool CountryValid
        {
            get { return !string.IsNullOrWhiteSpace(Country); }
        }

        /// <summary>An address in the United States names its state.</summary>
        public bool StateValid
        {
            get { return !InUnitedStates || !string.IsNullOrWhiteSpace(State); }
        }

        /// <summary>A ZIP code in the United States is five digits, or five and four (12345-6789).</summary>
        public bool ZipValid
        {
            get { return InUnitedStates ? Regex.IsMatch(Zip ?? string.Empty, @"^\s*\d{5}(-\d{4})?\s*$") : !string.IsNullOrWhiteSpace(Zip); }
        }

        /// <summary>Takes the values of another address (a copy kept to undo the user's changes).</summary>
        public void Update(BillingInfoVM other)
        {
            BillingAddress1 = other.BillingAddress1;
            BillingAddress2 = other.BillingAddress2;
            City = other.City;
            State = other.State;
            Zip = other.Zip;
            Country = other.Country;
        }
    }
}
