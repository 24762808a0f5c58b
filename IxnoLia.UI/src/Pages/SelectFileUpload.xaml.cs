/*
 * Holds the upload-option step of sign-up, plus a converter that ties radio buttons to a nullable
 * bool. The constructor stores the sign-up selections and a registration flag, and creates a new
 * UploadOptionVM as the page's DataContext. On load the page sets the host MainWindow's Step. Back
 * returns to SignUpPage with the same selections during registration, and otherwise uses journal
 * history. Next passes both the selections and this page's view model on to
 * SelectUpdatePreferences.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using IxnoLia.UI.Pages.ViewModel;
using IxnoLia.UI.Presentation.UIAttributes;

namespace IxnoLia.UI.Pages
{
    /// <summary>
    ///   Interaction for SelectFileUpload.xaml
    /// </summary>
    [LoginNavigate(UriString = "Pages/MigrateAccountPage.xaml")]
    public partial class SelectFileUpload : Page
    {
        private readonly UploadOptionVM _vm;
        private readonly SignUpVM _signUpSelections;
        private readonly bool _isRegistration;


        public SelectFileUpload( SignUpVM signUpSelections, bool isRegistration)
        {
            InitializeComponent();
            Loaded += OnPageLoaded;
            _signUpSelections = signUpSelections;
            
            // Create ViewModel
            _vm = new UploadOptionVM();

            _isRegistration = isRegistration;
            // Bind
            DataContext = _vm;
        }

        /// <summary>
        /// Uses a fresh, empty SignUpVM and a false registration flag, so Back falls back to
        /// journal history.
        /// </summary>
        public SelectFileUpload() : this(new SignUpVM(), false)
        {
        }

        void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // The cast with as yields null for any host window that is not a MainWindow, and the
            // step update is then skipped.
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.Step = 2;
            }
        }

     

        #region Button Handlers

        void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRegistration)
            {
                NavigationService.Navigate(new SignUpPage(_signUpSelections));
            }
            else
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }
        }

        void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoForward)
                NavigationService.GoForward();
            // Hands _vm on, so the next page receives the upload choice made on this page.
            NavigationService.Navigate(new SelectUpdatePreferences(_signUpSelections, _vm));
        }

        #endregion
    }

    [ValueConversion(typeof (bool?), typeof (bool))]
    public class RadioBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // The converter parameter must be text that bool.Parse accepts, such as "True" or
            // "False".
            bool input = bool.Parse(parameter.ToString());
            // A button is checked only when the value matches its parameter. For example, true
            // with "True" gives !(true ^ true), which is true. A null value leaves every button
            // unchecked.
            return value != null && !((bool) value ^ input);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            bool input = bool.Parse(parameter.ToString());
            // Gives back the parameter when the button is checked: true with "False" gives !(true
            // ^ false), which is false.
            return !((bool) value ^ input);
        }
    }
}
