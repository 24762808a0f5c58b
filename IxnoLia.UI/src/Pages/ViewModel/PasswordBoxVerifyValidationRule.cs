/*
 * Checks that a confirmation entry matches the Password property. Null on either side or an empty
 * entry fails as missing, a difference fails as a mismatch, and only an exact match passes.
 */
using System.Globalization;
using System.Windows.Controls;

namespace IxnoLia.UI.Pages.ViewModel {
    public class PasswordBoxVerifyValidationRule : ValidationRule {
        /// <summary>
        /// Must be set before validation runs; while it is null, every entry fails with the
        /// missing-field message.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// Make sure the user entered a value for our required fields.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            string passwordVerify = value as string;
            if ((passwordVerify != null) && (Password != null)) {
                if (passwordVerify.Length == 0) {
                    return new ValidationResult(false, Resources.Resources.MissingRequiredFieldValidationError);
                } else if (passwordVerify.Length != Password.Length || passwordVerify != Password) {
                    return new ValidationResult(false, Resources.Resources.PasswordMismatchValidationError);
                } else {
                    return new ValidationResult(true, null);
                }
            } else {
                return new ValidationResult(false, Resources.Resources.MissingRequiredFieldValidationError);
            }
        }
    }
}
