/*
 * Checks a required secret-question choice or answer: a SecretQuestionVM is judged by its Id, and
 * any other value as a string. A null, empty or non-string value fails as missing, whitespace-only
 * text fails with its own message, and other text passes.
 */
using IxnoLia.UI.Controls.Payment.ViewModel;
using System.Windows.Controls;

namespace IxnoLia.UI.Pages.ViewModel {
    public class EmptyComboBoxValidationRule : ValidationRule {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
            // With no selection the value is null; it fails both casts and reaches ValidateText as
            // null, which reports the field as missing.
            var viewModel = value as SecretQuestionVM;
            if (viewModel != null) {
                return ValidateText(viewModel.Id);
            }

            var secretAnswer = value as string;
            return ValidateText(secretAnswer);
        }

        private ValidationResult ValidateText(string text) {
            if (!string.IsNullOrEmpty(text)) {
                if (string.IsNullOrWhiteSpace(text)) {
                    return new ValidationResult(false, Resources.Resources.WhitespaceForRequiredFieldValidationError);
                }

                return new ValidationResult(true, null);
            } else
                return new ValidationResult(false, Resources.Resources.MissingRequiredFieldValidationError);
        }
    }
}
