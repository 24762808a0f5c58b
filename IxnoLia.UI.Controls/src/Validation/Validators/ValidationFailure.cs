namespace IxnoLia.UI.Controls.Validation.Validators
{
    /// <summary>
    /// One field a validator found wrong: the view model property it names and why.
    /// </summary>
    public class ValidationFailure
    {
        public ValidationFailure(string propertyName, string errorMessage)
        {
            PropertyName = propertyName;
            ErrorMessage = errorMessage;
        }

        public string PropertyName { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>The line shown for it in the list of errors.</summary>
        public override string ToString()
        {
            string field = IxnoLia.UI.Resources.Resources.ResourceManager.GetString("ValidationField_" + PropertyName) ?? PropertyName;
            return string.Format(IxnoLia.UI.Resources.Resources.ValidationFailure_Text, field, ErrorMessage);
        }
    }
}
