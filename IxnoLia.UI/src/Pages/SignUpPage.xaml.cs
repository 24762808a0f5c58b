/*
 * Collects the sign-up fields for the first wizard step. Next pushes every bound field to the view
 * model to run its validation, then checks the password and its confirmation by hand. It shows the
 * first error found, and otherwise stores the password and moves on to SelectFileUpload.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IxnoLia.UI.Pages.ViewModel;

namespace IxnoLia.UI.Pages
{
    /// <summary>
    /// Step 1 of a new registration (the wizard's first page; a user with an account logs in above
    /// instead): the new account's name, email, password and computer name, and the licence.
    /// </summary>
    public partial class SignUpPage : Page
    {
        private readonly SignUpVM _vm;

        /// <summary>
        /// Starts a fresh SignUpVM, whose computer name defaults to the machine name.
        /// </summary>
        public SignUpPage() : this(new SignUpVM())
        {
        }

        public SignUpPage(SignUpVM signUpSelections)
        {
            InitializeComponent();
            Loaded += OnPageLoaded;
            _vm = signUpSelections;
            DataContext = _vm;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.Step = 1;
            }
            // PasswordBox.Password is not a dependency property and cannot be bound, so both boxes
            // are refilled from the view model on each load, for example after coming back from
            // the next page.
            PasswordBox.Password = _vm.Password ?? string.Empty;
            PasswordVerifyBox.Password = _vm.Password ?? string.Empty;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // The bound fields check themselves as they are written: write them all now.
            var bindings = new[]
            {
                BindingOperations.GetBindingExpression(FirstNameTextBox, TextBox.TextProperty),
                BindingOperations.GetBindingExpression(LastNameTextBox, TextBox.TextProperty),
                BindingOperations.GetBindingExpression(EmailTextBox, TextBox.TextProperty),
                BindingOperations.GetBindingExpression(ComputerNameTextBox, TextBox.TextProperty),
                BindingOperations.GetBindingExpression(AcceptEulaCheckBox, System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)
            };
            foreach (BindingExpression binding in bindings)
            {
                // UpdateSource writes each field to the view model and runs its validation rules,
                // setting HasError on the expression.
                binding.UpdateSource();
            }
            ValidationResult password = new PasswordBoxValidationRule().Validate(PasswordBox.Password, CultureInfo.CurrentCulture);
            ValidationResult verify = new PasswordBoxVerifyValidationRule { Password = PasswordBox.Password }
                .Validate(PasswordVerifyBox.Password, CultureInfo.CurrentCulture);
            // Errors are reported in array order, so an empty first name is shown before a bad
            // email; password errors are checked only when every bound field passes.
            BindingExpression failed = bindings.FirstOrDefault(b => b.HasError);
            if (failed != null)
            {
                ErrorText.Text = failed.ValidationError.ErrorContent.ToString();
                return;
            }
            if (!password.IsValid || !verify.IsValid)
            {
                // The password's own error is shown before the confirmation's.
                ErrorText.Text = (password.IsValid ? verify : password).ErrorContent.ToString();
                return;
            }
            ErrorText.Text = string.Empty;
            // The password reaches the view model only after every check passes.
            _vm.Password = PasswordBox.Password;
            NavigationService.Navigate(new SelectFileUpload(_vm, true));
        }
    }
}
