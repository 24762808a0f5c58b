using System;
using System.Runtime.InteropServices;
using System.Windows;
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
