using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>What the Enter key does in the programs' forms.</summary>
    public static class KeyDownHelper
    {
        /// <summary>Enter clicks the button, when it is enabled.</summary>
        public static void SubmitOnEnter(object sender, KeyEventArgs e, Button button)
        {
            if (e.Key == Key.Enter && button.IsEnabled)
            {
                e.Handled = true;
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            }
        }

        /// <summary>Enter moves the focus to the next field.</summary>
        public static void NextOnEnter(object sender, KeyEventArgs e)
        {
            var element = sender as UIElement;
            if (e.Key == Key.Enter && element != null)
            {
                e.Handled = true;
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
    }
}
