/*
 * Checks a password string in a fixed order: first for an empty value, then for its length, then
 * for its content. The first check that fails returns its own localized message.
 */
using System.Globalization;
using System.Windows.Controls;
using IxnoLia.UI.Resources;
using Connected.Shared.Security;

namespace IxnoLia.UI.Pages.ViewModel
{
    public class PasswordBoxValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value,
                                                  CultureInfo cultureInfo)
        {
            // Any value that is not a string becomes null here, so it is reported as a missing
            // field.
            var input = value as string;
            if (string.IsNullOrEmpty(input))
            {
                return new ValidationResult(false, Resources.Resources.MissingRequiredFieldValidationError);
            }
            // Only the length is passed, so the too-short message is shown before any content rule
            // is checked.
            if(!PasswordUtil.IsPasswordLengthOk(input.Length))
            {
                return new ValidationResult(false, Resources.Resources.PasswordTooShortValidationError);
            }
            if (!PasswordUtil.IsValidPassword(input))
            {
                return new ValidationResult(false, Resources.Resources.PasswordInvalidValidationError);
            }
            return new ValidationResult(true, null);
        }
    }
}
