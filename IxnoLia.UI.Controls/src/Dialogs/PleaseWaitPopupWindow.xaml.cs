using System.Windows;

namespace IxnoLia.UI.Controls.Dialogs
{
    /// <summary>
    /// A window with a spinner that tells the user to wait; its owner closes it when the work is done.
    /// </summary>
    public partial class PleaseWaitPopupWindow
    {
        public PleaseWaitPopupWindow()
        {
            InitializeComponent();
        }

        public string PleaseWaitHeadingText
        {
            get { return headingTextBlock.Text; }
            set { headingTextBlock.Text = value; }
        }

        /// <summary>
        /// The window's title, also shown above the description.
        /// </summary>
        public string PleaseWaitTitle
        {
            get { return Title; }
            set { Title = value; titleTextBlock.Text = value; }
        }

        public string PleaseWaitDescription
        {
            get { return descriptionTextBlock.Text; }
            set { descriptionTextBlock.Text = value; }
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            spinner.StartAnimation();
        }
    }
}
