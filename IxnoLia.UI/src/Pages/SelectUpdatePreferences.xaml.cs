/*
 * Shows the wizard's third page and carries the sign-up and upload-option view models. It binds
 * the page to the upload options, sets the main window's step to 3 on each load, and passes both
 * models on to RegistrationProgressPage.
 */
using System.Windows;
using System.Windows.Controls;
using IxnoLia.UI.Pages.ViewModel;

namespace IxnoLia.UI.Pages
{
    /// <summary>
    /// Step 3 of a registration: back up at the next scheduled time or at once, then register.
    /// </summary>
    public partial class SelectUpdatePreferences : Page
    {
        private readonly SignUpVM _signUpSelections;
        private readonly UploadOptionVM _uploadOptionSelections;

        public SelectUpdatePreferences(SignUpVM signUpSelections, UploadOptionVM uploadOptionSelections)
        {
            InitializeComponent();
            // Loaded fires on each navigation to the page, including returning via Back, so the
            // step indicator is reset every time.
            Loaded += OnPageLoaded;
            _signUpSelections = signUpSelections;
            _uploadOptionSelections = uploadOptionSelections;
            DataContext = _uploadOptionSelections;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.Step = 3;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Back does nothing when there is no journal entry to return to.
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Both view models are passed on as they are, so the next page sees the selections
            // made on every earlier page.
            NavigationService.Navigate(new RegistrationProgressPage(_signUpSelections, _uploadOptionSelections));
        }
    }
}
