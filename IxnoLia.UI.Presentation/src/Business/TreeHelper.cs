using System.Windows;
using System.Windows.Media;

namespace IxnoLia.UI.Presentation.Business
{
    /// <summary>
    /// Finds the elements around an element of a window.
    /// </summary>
    public static class TreeHelper
    {
        /// <summary>
        /// The nearest element of type T that holds the element (visual tree first, then logical
        /// tree); null when there is none.
        /// </summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = child;
            do
            {
                DependencyObject visualParent = parent is Visual ? VisualTreeHelper.GetParent(parent) : null;
                parent = visualParent ?? LogicalTreeHelper.GetParent(parent);
            }
            while (parent != null && !(parent is T));
            return parent as T;
        }
    }
}
