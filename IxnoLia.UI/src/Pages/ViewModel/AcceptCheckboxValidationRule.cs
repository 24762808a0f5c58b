using System.Globalization;
using System.Windows.Controls;

namespace IxnoLia.UI.Pages.ViewModel
{
    public class AcceptCheckboxValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value,
                                                  CultureInfo cultureInfo)
        {
            bool validationSuccesful = false;
            var bindingExpression = value as System.Windows.Data.BindingExpression;
            if (bindingExpression != null)
            {
                var dataItem = bindingExpression.DataItem as SignUpVM;
                if (dataItem != null)
                {
                    validationSuccesful = dataItem.AcceptedEula;    
                }
            }

            if (validationSuccesful) return new ValidationResult(true, null);
            return new ValidationResult(false, Resources.Resources.AcceptEULAValidationError);

        }
    }
}
