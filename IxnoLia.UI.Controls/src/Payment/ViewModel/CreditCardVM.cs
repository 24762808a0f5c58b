using System;
using System.Globalization;
using System.Linq;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source.CreditCard;

namespace IxnoLia.UI.Controls.Payment.ViewModel
{
    /// <summary>
    /// The card as the user types it (or as the billing service holds it: its number masked but
    /// for the last four digits), and whether each part of it is valid.
    /// </summary>
    public class CreditCardVM : ViewModelBase
    {
        private string _nameOnCreditCard;
        private string _creditCardNumber;
        private string _expirationDateMonth;
        private string _expirationDateYear;
        private string _securityCode;
        private bool _checkCardAlways;

        public CreditCardVM(PaymentInfo paymentInfo)
        {
            if (paymentInfo != null)
            {
                NameOnCreditCard = paymentInfo.CreditCardHolderName;
                CreditCardNumber = paymentInfo.CreditCardNumber;
                ExpirationDateMonth = paymentInfo.CreditCardExpirationMonth > 0 ? paymentInfo.CreditCardExpirationMonth.ToString(CultureInfo.InvariantCulture) : null;
                ExpirationDateYear = paymentInfo.CreditCardExpirationYear > 0 ? paymentInfo.CreditCardExpirationYear.ToString(CultureInfo.InvariantCulture) : null;
                SecurityCode = paymentInfo.CreditCardSecurityCode;
            }
        }

        public string NameOnCreditCard
        {
            get { return _nameOnCreditCard; }
            set { _nameOnCreditCard = value; OnPropertyChanged("NameOnCreditCard"); }
        }

        public string CreditCardNumber
        {
            get { return _creditCardNumber; }
            set { _creditCardNumber = value; OnPropertyChanged("CreditCardNumber"); OnPropertyChanged("CardType"); }
        }

        public string ExpirationDateMonth
        {
            get { return _expirationDateMonth; }
            set { _expirationDateMonth = value; OnPropertyChanged("ExpirationDateMonth"); }
        }

        public string ExpirationDateYear
        {
            get { return _expirationDateYear; }
            set { _expirationDateYear = value; OnPropertyChanged("ExpirationDateYear"); }
        }

        public string SecurityCode
        {
            get { return _securityCode; }
            set { _securityCode = value; OnPropertyChanged("SecurityCode"); }
        }

        /// <summary>Set once the user tried to go on with a card that did not validate.</summary>
        public bool CheckCardAlways
        {
            get { return _checkCardAlways; }
            set { _checkCardAlways = value; OnPropertyChanged("CheckCardAlways"); }
        }

        /// <summary>The kind of card its first digits tell, or null.</summary>
        public CreditCardType CardType
        {
            get { return CreditCardType.FromNumber(CreditCardNumber); }
        }

        public int ExpirationDateMonthInt
        {
            get { return ExpirationDateMonthValid ? int.Parse(ExpirationDateMonth.Trim(), CultureInfo.InvariantCulture) : 0; }
        }

        /// <summary>The year, a two-digit one taken as 20xx.</summary>
        public int ExpirationDateYearInt
        {
            get
            {
                if (!ExpirationDateYearValid)
                {
                    return 0;
                }
                int year = int.Parse(ExpirationDateYear.Trim(), CultureInfo.InvariantCulture);
                return year < 100 ? 2000 + year : year;
            }
        }

        public bool CreditCardNumberValid
        {
            get { return CreditCardType.IsValidNumber(CreditCardNumber); }
        }

        public bool ExpirationDateMonthValid
        {
            get
            {
                int month;
                return IsDigits(ExpirationDateMonth, 1, 2) && int.TryParse(ExpirationDateMonth.Trim(), out month) && month >= 1 && month <= 12;
            }
        }

        public bool ExpirationDateYearValid
        {
            get { return IsDigits(ExpirationDateYear, 2, 2) || IsDigits(ExpirationDateYear, 4, 4); }
        }

        /// <summary>The card is good until the end of its expiration month.</summary>
        public bool IsCreditCardExpirationValid
        {
            get
            {
                return ExpirationDateMonthValid && ExpirationDateYearValid
                       && new DateTime(ExpirationDateYearInt, ExpirationDateMonthInt, 1).AddMonths(1) > DateTime.Now;
            }
        }

        public bool NameOnCardValid
        {
            get { return !string.IsNullOrWhiteSpace(NameOnCreditCard); }
        }

        private static bool IsDigits(string text, int minLength, int maxLength)
        {
            string trimmed = (text ?? string.Empty).Trim();
            return trimmed.Length >= minLength && trimmed.Length <= maxLength && trimmed.All(char.IsDigit);
        }

        /// <summary>The input mask of the number, from the kind of card its first digits tell.</summary>
        public string SetCreditCardNumberMask()
        {
            CreditCardType type = CardType;
            return type == null ? CreditCardType.DefaultMask : type.Mask;
        }

        /// <summary>Takes the values of another card (a copy kept to undo the user's changes).</summary>
        public void Update(CreditCardVM other)
        {
            NameOnCreditCard = other.NameOnCreditCard;
            CreditCardNumber = other.CreditCardNumber;
            ExpirationDateMonth = other.ExpirationDateMonth;
            ExpirationDateYear = other.ExpirationDateYear;
            SecurityCode = other.SecurityCode;
        }

        /// <summary>Forgets the security code and all but the last four digits of the number, as the billing service keeps them.</summary>
        public void ClearSensitiveData()
        {
            string digits = CreditCardType.Digits(CreditCardNumber);
            CreditCardNumber = digits.Length > 4 ? new string('*', digits.Length - 4) + digits.Substring(digits.Length - 4) : null;
            SecurityCode = null;
        }
    }
}
