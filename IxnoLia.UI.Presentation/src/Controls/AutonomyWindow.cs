using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace IxnoLia.UI.Presentation.Controls
{
    /// <summary>
    /// The base window of the programs' windows.
    /// </summary>
    public class AutonomyWindow : Window
    {
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// When set before the window is shown, the window has no close button (nor system menu).
        /// </summary>
        public bool HideClose { get; set; }

        /// <summary>
        /// While false, the window cannot be closed.
        /// </summary>
        public bool AllowClose { get; set; } = true;

        /// <summary>
        /// While true, the window moves with the mouse held down on it.
        /// </summary>
        public bool AllowDragging { get; set; }

        public AutonomyWindow()
        {
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeCommand));
        }

        /// <summary>
        /// Minimizes the window (the window's minimize command).
        /// </summary>
        protected virtual void OnMinimizeCommand(object sender, ExecutedRoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Shows the window again after MakeHidden.
        /// </summary>
        public void MakeVisible()
        {
            Show();
        }

        /// <summary>
        /// Hides the window without closing it.
        /// </summary>
        public void MakeHidden()
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = e.Cancel || !AllowClose;
            base.OnClosing(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (AllowDragging && e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// The help topic of what the window shows; empty when it has none.
        /// </summary>
        public virtual string HelpContextID
        {
            get { return string.Empty; }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            if (HideClose)
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                SetWindowLong(handle, GWL_STYLE, GetWindowLong(handle, GWL_STYLE) & ~WS_SYSMENU);
            }
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr window, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr window, int index, int value);
    }
}
