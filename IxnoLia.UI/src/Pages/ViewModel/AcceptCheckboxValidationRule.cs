/*
 * Passes only when the bound data item is a SignUpVM whose AcceptedEula is true. It reads the
 * BindingExpression, which WPF supplies when ValidationStep is UpdatedValue or CommittedValue,
 * instead of a raw value. Any other input fails with the localized EULA error.
 */
using System.Globalization;
using System.Windows.Controls;

namespace IxnoLia.UI.Pages.ViewModel
{
    public class AcceptCheckboxValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value,
                                                  CultureInfo cultureInfo)
        {
            bool validationSuccessful = false;
            var bindingExpression = value as System.Windows.Data.BindingExpression;
            if (bindingExpression != null)
            {
                var dataItem = bindingExpression.DataItem as SignUpVM;
                if (dataItem != null)
                {
                    // Reads the view model's flag, not the incoming value, so the rule sees the
                    // state after the source update.
                    validationSuccessful = dataItem.AcceptedEula;    
                }
            }

            if (validationSuccessful) return new ValidationResult(true, null);
            return new ValidationResult(false, Resources.Resources.AcceptEULAValidationError);

        }
    }
}
