/*
 * Code-behind for an about window whose data context is an application view model, which is
 * initialized by a call queued on the dispatcher instead of inside the constructor. Each of the
 * two links opens an owned modal window centered on this one, and closes this window once that
 * modal is dismissed.
 */
using System;
using System.Windows.Controls;
using IxnoLia.UI.Controls;
using IxnoLia.UI.Controls.Dialogs;
using IxnoLia.UI.Controls.Setting.ViewModel;
using IxnoLia.UI.Presentation.Controls;

namespace IxnoLia.Pages.About {
    /// <summary>
    /// AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : AutonomyWindow {
        /// <summary>
        /// Created with the window and used as its DataContext; Initialize is not called until the
        /// dispatcher runs the call queued by the constructor.
        /// </summary>
        private readonly ApplicationViewModel _applicationViewModel = new ApplicationViewModel();

        /// <summary>
        /// Initializes a new instance of the <see cref="AboutWindow"/> class.
        /// </summary>
        public AboutWindow() {
            InitializeComponent();
            DataContext = _applicationViewModel;

            linkTermsAndConditions.Click += ShowTermsAndCondition;
            linkOpenSource.Click += ShowOpenSource;

            // BeginInvoke only queues the call, so Initialize runs after the constructor has
            // returned rather than during it.
            Dispatcher.BeginInvoke(new Action(GetAgentSummary));
        }

        private void GetAgentSummary() {
            _applicationViewModel.Initialize();
        }

        private void ShowTermsAndCondition(object sender, System.Windows.RoutedEventArgs routedEventArgs) {

            var eulaPopupWindow = new EulaPopupWindow
                {
                                       Owner =this,
                                       WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                                       ShowInTaskbar = false
                                   };


            eulaPopupWindow.ShowDialog();
            // ShowDialog blocks until the terms window is dismissed, so the about window closes
            // only afterwards.
            Close();
        }

        private void ShowOpenSource(object sender, System.Windows.RoutedEventArgs routedEventArgs) {

            var openSource = new OpenSourceWindow
                                 {
                                     Owner =this,
                                     WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                                     ShowInTaskbar = false
                                 };

            openSource.ShowDialog();
            // Same order as the terms link: this window closes only once the open-source window
            // has been dismissed.
            Close();
        }

        private void BtnCloseClick(object sender, System.Windows.RoutedEventArgs e) {
            Close();
        }
    }
}
