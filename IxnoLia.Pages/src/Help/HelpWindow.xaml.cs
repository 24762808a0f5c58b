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
            string Url = string.Format(Properties.Settings.Default.HelpUrl,
                System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            Url = Url.Replace("\\", "/");

            this.wbHelp.Source = new Uri(Url + context);
        }
    }
}
