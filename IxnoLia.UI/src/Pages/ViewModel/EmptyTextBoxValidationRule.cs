/*
 * Validates a required field bound to a SignUpVM by reading the bound property through reflection
 * rather than using the value passed in. An empty or missing value fails as missing,
 * whitespace-only text fails with its own message, and any other text passes.
 */
using IxnoLia.UI.Controls.Payment.ViewModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace IxnoLia.UI.Pages.ViewModel {
    public class EmptyTextBoxValidationRule : ValidationRule {
        /// <summary>
        /// Make sure the user entered a value for our required fields.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            // WPF passes a BindingExpression only when the rule's ValidationStep is UpdatedValue
            // or CommittedValue. A raw value falls through to the missing-field error.
            BindingExpression bindingExp = value as BindingExpression;
            if (bindingExp != null) {
                SignUpVM signUpVM = bindingExp.DataItem as SignUpVM;
                if (signUpVM != null) {
                    //Get the bound property name so we can return an error for just that field.
                    string propertyName = bindingExp.ParentBinding.Path.Path;
                    //Get Current Property value
                    string propertyValue = signUpVM.GetType().GetProperty(propertyName).GetValue(signUpVM, null) as string;
                    //Check For Null or empty
                    if (!string.IsNullOrEmpty(propertyValue)) {
                        if (string.IsNullOrWhiteSpace(propertyValue)) {
                            return new ValidationResult(false, Resources.Resources.WhitespaceForRequiredFieldValidationError);
                        }

                        return new ValidationResult(true, null);
                    }
                }
            }
            return new ValidationResult(false, Resources.Resources.MissingRequiredFieldValidationError);            
        }
    }
}
