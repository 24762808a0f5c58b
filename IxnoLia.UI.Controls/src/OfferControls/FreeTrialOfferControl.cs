using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace IxnoLia.UI.Controls.OfferControls
{
    /// <summary>
    /// Shows the offer's text of its FreeTrialOfferViewModel (its DataContext).
    /// </summary>
    public class FreeTrialOfferControl : UserControl
    {
        public FreeTrialOfferControl()
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold };
            text.SetBinding(TextBlock.TextProperty, new Binding("OfferText"));
            Content = text;
        }
    }
}
