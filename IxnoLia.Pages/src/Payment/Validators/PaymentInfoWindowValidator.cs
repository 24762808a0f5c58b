/*
 * Checks the payment window's credit card and billing fields and publishes the result as a fresh
 * list of failures on the view model. Validate builds one collection, passes it first to the card
 * check and then to the billing check, and assigns it to ValidationErrors only after both have
 * run, so failures appear in card-then-billing order. Each failure pairs a field name with
 * "Invalid" or, for an expiration date in the past, "Expired".
 */
using System.Collections.ObjectModel;
using IxnoLia.UI.Controls.Validation.Validators;
using IxnoLia.UI.Source;

namespace IxnoLia.Pages.Payment.Validators
{
    public class PaymentInfoWindowValidator
    {
        #region Private Variables
        /// <summary>
        /// Set once by the constructor and may be null, in which case Validate does nothing.
        /// </summary>
        private readonly PaymentInformationViewModel _paymentInformationViewModel;
        #endregion

        #region Public Functions
        public PaymentInfoWindowValidator(PaymentInformationViewModel paymentInformationViewModel)
        {
            _paymentInformationViewModel = paymentInformationViewModel;
        }

        /// <summary>
        /// Replaces ValidationErrors with a new collection rather than clearing the old one, so an
        /// empty collection means every check passed; with a null view model the previous errors
        /// stay as they were.
        /// </summary>
        public void Validate()
        {
            ObservableCollection<ValidationFailure> localValidationErrors = new ObservableCollection<ValidationFailure>();

            if (_paymentInformationViewModel != null)
            {
                ValidateCreditCardInformation(localValidationErrors);
                ValidateBillingInformation(localValidationErrors);

                _paymentInformationViewModel.ValidationErrors = localValidationErrors;
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Reads the validity flags kept on CreditCardInfo and adds one failure per bad field;
        /// nothing is added when PaymentInfoViewModel is null.
        /// </summary>
        private void ValidateCreditCardInformation(ObservableCollection<ValidationFailure> localValidationErrors)
        {
            // Stays true only if both month and year pass their own checks, and gates the expiry
            // test below.
            bool expirationOk = true;

            if ( (_paymentInformationViewModel != null) &&
                 (_paymentInformationViewModel.PaymentInfoViewModel != null) )
            {
                if (!_paymentInformationViewModel.PaymentInfoViewModel.CreditCardInfo.CreditCardNumberValid)
                {
                    localValidationErrors.Add(new ValidationFailure("CreditCardNumber", "Invalid"));
                }

                if (!_paymentInformationViewModel.PaymentInfoViewModel.CreditCardInfo.ExpirationDateMonthValid)
                {
                    expirationOk = false;//If any portion of expiration datre is invalid, do not check whether date is in past or future
                    localValidationErrors.Add(new ValidationFailure("ExpirationDateMonth", "Invalid"));
                }

                if (!_paymentInformationViewModel.PaymentInfoViewModel.CreditCardInfo.ExpirationDateYearValid)
                {
                    expirationOk = false; //If any portion of expiration datre is invalid, do not check whether date is in past or future
                    localValidationErrors.Add(new ValidationFailure("ExpirationDateYear", "Invalid"));
                }

                //If year and month for expiration date are valid, check if it is expired per current date
                if ((expirationOk) && (!_paymentInformationViewModel.PaymentInfoViewModel.CreditCardInfo.IsCreditCardExpirationValid))
                {
                    // An expired date is reported on both the month and the year field. It never
                    // sits beside an "Invalid" entry for the same field, because an invalid month
                    // or year clears expirationOk first.
                    localValidationErrors.Add(new ValidationFailure("ExpirationDateMonth", "Expired"));
                    localValidationErrors.Add(new ValidationFailure("ExpirationDateYear", "Expired"));
                }

                if (!_paymentInformationViewModel.PaymentInfoViewModel.CreditCardInfo.NameOnCardValid)
                {
                    localValidationErrors.Add(new ValidationFailure("NameOnCard", "Invalid"));
                }

                // A null or empty code yields a single failure here, and the length test below
                // skips that case.
                if (string.IsNullOrEmpty(_paymentInformationViewModel.PaymentInfoViewModel.CreditCardInfo.SecurityCode))
                {
                    localValidationErrors.Add(new ValidationFailure("SecurityCode", "Invalid"));
                }

                string strCVV = _paymentInformationViewModel.PaymentInfoViewModel.CreditCardInfo.SecurityCode;

                // Catches codes of one or two characters: "12" adds a failure, "123" passes, and
                // "" was already handled above, so no code gets two SecurityCode entries.
                if (( string.IsNullOrEmpty(strCVV) == false) &&
                      (strCVV.Length > 0) && 
                      (strCVV.Length < 3) )
                {
                    localValidationErrors.Add(new ValidationFailure("SecurityCode", "Invalid"));
                }
             }
        }

        /// <summary>
        /// Each false flag on BillingInfo adds one "Invalid" failure keyed by field name, in the
        /// order address, city, country, state, zip.
        /// </summary>
        private void ValidateBillingInformation(ObservableCollection<ValidationFailure> localValidationErrors)
        {
            if ( (_paymentInformationViewModel != null) &&
                 (_paymentInformationViewModel.PaymentInfoViewModel != null) )
            {
                if (!_paymentInformationViewModel.PaymentInfoViewModel.BillingInfo.BillingAddress1Valid)
                {
                    localValidationErrors.Add(new ValidationFailure("BillingAddress1", "Invalid"));
                }

                if (!_paymentInformationViewModel.PaymentInfoViewModel.BillingInfo.CityValid)
                {
                    localValidationErrors.Add(new ValidationFailure("City", "Invalid"));
                }

                if (!_paymentInformationViewModel.PaymentInfoViewModel.BillingInfo.CountryValid)
                {
                    localValidationErrors.Add(new ValidationFailure("Country", "Invalid"));
                }

                if (!_paymentInformationViewModel.PaymentInfoViewModel.BillingInfo.StateValid)
                {
                    localValidationErrors.Add(new ValidationFailure("State", "Invalid"));
                }

                if (!_paymentInformationViewModel.PaymentInfoViewModel.BillingInfo.ZipValid)
                {
                    localValidationErrors.Add(new ValidationFailure("Zip", "Invalid"));
                }
            }
        }
        #endregion

    }
}
