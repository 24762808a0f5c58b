using System;
using System.ComponentModel;
using System.Windows;

namespace IxnoLia.UI.Source.Utils
{
    public static class DependencyPropertyExtensions
    {
        /// <summary>Calls handler each time the property changes on that object.</summary>
        public static void AddValueChanged(this DependencyProperty property, object component, EventHandler handler)
        {
            DependencyPropertyDescriptor.FromProperty(property, component.GetType()).AddValueChanged(component, handler);
        }
    }
}
