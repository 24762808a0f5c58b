using System.Windows;
using IxnoLia.UI.Presentation.Controls;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// Tells the user that their free trial or subscription was cancelled.
    /// </summary>
    public partial class SubscriptionCancelledWindow : AutonomyWindow
    {
        private bool _freeTrial;

        public SubscriptionCancelledWindow()
        {
            InitializeComponent();
            FreeTrial = false;
        }

        /// <summary>What was cancelled was the free trial.</summary>
        public bool FreeTrial
        {
            get { return _freeTrial; }
            set
            {
                _freeTrial = value;
                messageTextBlock.Text = value ? IxnoLia.UI.Resources.Resources.SubscriptionCancelled_FreeTrialMessage : IxnoLia.UI.Resources.Resources.SubscriptionCancelled_Message;
            }
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
