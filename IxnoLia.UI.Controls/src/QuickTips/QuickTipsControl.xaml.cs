using System;
using System.Windows;

namespace IxnoLia.UI.Controls.QuickTips
{
    /// <summary>
    /// The quick tips shown over the main window, one at a time: made visible, it starts at the
    /// first tip (which points at the Help menu, where the tips can be opened again) and raises
    /// FirstQuickTipOpened; Close hides it and raises QuickTipsClosed.
    /// </summary>
    public partial class QuickTipsControl
    {
        private static readonly string[] Tips =
        {
            IxnoLia.UI.Resources.Resources.QuickTip_HelpMenu,
            IxnoLia.UI.Resources.Resources.QuickTip_Upload,
            IxnoLia.UI.Resources.Resources.QuickTip_Restore,
            IxnoLia.UI.Resources.Resources.QuickTip_Settings,
            IxnoLia.UI.Resources.Resources.QuickTip_Tray
        };

        private int _tip;

        public event Action FirstQuickTipOpened;

        public event Action QuickTipsClosed;

        public QuickTipsControl()
        {
            InitializeComponent();
            IsVisibleChanged += QuickTipsVisibleChanged;
        }

        /// <summary>
        /// Whether the tips are on screen at their first tip.
        /// </summary>
        public bool IsFirstQuickTipOn()
        {
            return IsVisible && _tip == 0;
        }

        private void QuickTipsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                ShowTip(0);
                Action handler = FirstQuickTipOpened;
                if (handler != null)
                {
                    handler();
                }
            }
        }

        private void ShowTip(int tip)
        {
            _tip = tip;
            tipTextBlock.Text = Tips[tip];
            tipNumberTextBlock.Text = string.Format(IxnoLia.UI.Resources.Resources.QuickTips_Number, tip + 1, Tips.Length);
            buttonNext.IsEnabled = tip < Tips.Length - 1;
        }

        private void ButtonNextClick(object sender, RoutedEventArgs e)
        {
            ShowTip(_tip + 1);
        }

        private void ButtonCloseClick(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Collapsed;
            Action handler = QuickTipsClosed;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
