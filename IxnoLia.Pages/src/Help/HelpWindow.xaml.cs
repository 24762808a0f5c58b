/*
 * Opens a window whose browser control loads a help page built from the configured URL format, the
 * running assembly's folder and the caller's context suffix.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Reflection;

namespace IxnoLia.Pages.Help
{
    public partial class HelpWindow : Window
    {
        public HelpWindow(string context)
        {
            InitializeComponent();
            string url = string.Format(Properties.Settings.Default.HelpUrl,
                System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // Turns the Windows path separators into forward slashes so the folder can sit inside
            // a URL.
            url = url.Replace("\\", "/");

            this.wbHelp.Source = new Uri(url + context);
        }
    }
}
