using System;
using System.Runtime.InteropServices;

namespace IxnoLia.UI.Controls.NotifyIcon.Interop
{
    /// <summary>
    /// The Windows calls the tray and the main window use.
    /// </summary>
    public static class WinApi
    {
        /// <summary>The top-level window of that class and title (either may be null); IntPtr.Zero when none.</summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        /// <summary>Brings the window to the front and gives it the keyboard.</summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr window);
    }
}
