/*
 * Shows one of three message panels, chosen from the mode given to the constructor and the
 * application state read when the window loads. First mode reveals the first-start panel. Migrated
 * mode reveals the success panel when the state is MigrationNewSiteReady, and otherwise the
 * failure panel, with the continue button relabelled as exit. The continue button closes the
 * window, but first ends the whole process with exit code -2 if the state has reached
 * MigrationComplete.
 */
using System.Windows;
using IxnoLia.UI.Source;
using ResourceStrings = IxnoLia.UI.Resources.Resources;
namespace IxnoLia
{
    using System;

    public partial class WelcomeWindow 
    {

        protected WelcomeMode Mode { get; private set; }

        public WelcomeWindow(WelcomeMode mode)
        {
            Mode = mode;
            AllowClose = true;
            AllowDragging = false;
            AllowDrop = false;
            ResizeMode = ResizeMode.NoResize;
            InitializeComponent();
            // The panels start collapsed in XAML, so exactly one becomes visible here, and a mode
            // outside the enum leaves all of them hidden.
            Loaded += WelcomeWindowLoaded;
        }

        private void WelcomeWindowLoaded(object sender, RoutedEventArgs e)
        {
            switch (Mode)
            {
                case WelcomeMode.First:
                    FirstWelcomePanel.Visibility = Visibility.Visible;
                    break;
                case WelcomeMode.Migrated:
                {
                    if (Mode == WelcomeMode.Migrated)
                    {
                      AgentApplicationContext ctx =
                      AgentApplicationContext.Instance;
                        if (ctx.CurrentState == ApplicationState.MigrationNewSiteReady)
                        {
                            MigratedSuccessPanel.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // In any migrated state other than MigrationNewSiteReady, the failure
                            // panel shows and the same button now acts as exit.
                            ContinueButton.Content = ResourceStrings.ButtonExit_Content;
                            MigratedFailedPanel.Visibility = Visibility.Visible;
                        }
                    }
                    break;
                }
            }
        }

        private void ButtonContinueClick(object sender, RoutedEventArgs e)
        {
            var ctx = AgentApplicationContext.Instance;
            // The state is read again at click time rather than reused from Loaded, so a change
            // made while the window was open is honoured.
            if (ctx.CurrentState == ApplicationState.MigrationComplete)
            {
                // Environment.Exit terminates the process at once, so Close below is reached only
                // when the state is not MigrationComplete.
                Environment.Exit(-2);
            }
            Close();
        }

        public enum WelcomeMode
        {
            First = 0,
            Migrated = 1
        }

    }
}
