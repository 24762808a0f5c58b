// STAND-IN for Xceed's Extended WPF Toolkit (Xceed.Wpf.Toolkit.dll), which no registry serves: the
// MaskedTextBox the payment form uses, with the members it uses (Mask, Value, and TextBox's
// TextChanged). What the user types is fitted to the mask by .NET's MaskedTextProvider ('0' a
// digit, other characters literals); Value is the text without the mask's prompts, as Xceed's is
// (here without the blanks after the last character typed, so that Backspace reaches it).
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class MaskedTextBox : TextBox
    {
        public static readonly DependencyProperty MaskProperty = DependencyProperty.Register("Mask", typeof(string), typeof(MaskedTextBox),
            new PropertyMetadata(string.Empty, (d, e) => ((MaskedTextBox)d).OnMaskChanged()));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(MaskedTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((MaskedTextBox)d).OnValueChanged()));

        private MaskedTextProvider _provider;
        private bool _updating;

        /// <summary>The input mask, as MaskedTextProvider reads it; empty for none.</summary>
        public string Mask
        {
            get { return (string)GetValue(MaskProperty); }
            set { SetValue(MaskProperty, value); }
        }

        /// <summary>The text as typed, without the mask's prompts (a string).</summary>
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private void OnMaskChanged()
        {
            _provider = string.IsNullOrEmpty(Mask) ? null : new MaskedTextProvider(Mask);
        }

        /// <summary>A value set from outside is shown as it is.</summary>
        private void OnValueChanged()
        {
            if (!_updating)
            {
                _updating = true;
                Text = Value == null ? string.Empty : Value.ToString();
                _updating = false;
            }
        }

        /// <summary>Fits what the user typed to the mask, then sets Value from it.</summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            if (!_updating)
            {
                _updating = true;
                if (_provider != null)
                {
                    _provider.Clear();
                    foreach (char c in Text)
                    {
                        if (!char.IsWhiteSpace(c))
                        {
                            _provider.Add(c);
                        }
                    }
                    Text = _provider.ToString(false, true).TrimEnd();
                    CaretIndex = Text.Length;
                }
                Value = Text;
                _updating = false;
            }
            base.OnTextChanged(e);
        }
    }
}
