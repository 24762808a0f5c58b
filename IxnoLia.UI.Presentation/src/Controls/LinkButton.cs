using System.Windows.Controls;
using System.Windows.Input;

namespace IxnoLia.UI.Presentation.Controls
{
    /// <summary>
    /// A button that looks like a hyperlink (its look: UiResources.xaml).
    /// </summary>
    public class LinkButton : Button
    {
        public LinkButton()
        {
            Cursor = Cursors.Hand;
        }
    }
}
