/*
 * A tray balloon whose properties write straight into the named elements its XAML defines, so
 * InitializeComponent must run before any of them is set; the three-argument constructor chains to
 * the parameterless one for that. Button clicks are relayed to the two events when anyone
 * subscribes.
 */
using System;
using System.Windows;

namespace IxnoLia.UI.Controls.NotifyIcon
{
    /// <summary>
    /// A tray balloon (or tray tool tip): a picture, a header line (InfoText), a detail text, and up
    /// to two buttons whose clicks raise OnPrimaryButtonClicked / OnSecondaryButtonClicked.
    /// </summary>
    public partial class Balloon
    {
        private IconType _imageType;

        public event Action OnPrimaryButtonClicked;

        public event Action OnSecondaryButtonClicked;

        public Balloon()
        {
            InitializeComponent();
            // Sets the default picture, so a balloon built without arguments shows the information
            // glyph.
            ImageType = IconType.Information;
        }

        public Balloon(string header, string detail, IconType imageType)
            : this()
        {
            InfoText = header;
            DetailText = detail;
            ImageType = imageType;
        }

        public string InfoText
        {
            get { return infoTextBlock.Text; }
            set { infoTextBlock.Text = value; }
        }

        public string DetailText
        {
            get { return detailTextBlock.Text; }
            set { detailTextBlock.Text = value; }
        }

        public IconType ImageType
        {
            get { return _imageType; }
            set
            {
                _imageType = value;
                // Picks the glyph by type: Error, Alert and Refresh each get their own, and any
                // other value, Information included, falls back to the last one.
                iconTextBlock.Text = value == IconType.Error ? "\u2716" : value == IconType.Alert ? "\u26A0" : value == IconType.Refresh ? "\u27F3" : "\u2139";
            }
        }

        public bool HasPrimaryButton
        {
            get { return primaryButton.Visibility == Visibility.Visible; }
            // Collapsed rather than Hidden, so an absent button takes no room; the getter reports
            // true only for Visible.
            set { primaryButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool HasSecondaryButton
        {
            get { return secondaryButton.Visibility == Visibility.Visible; }
            set { secondaryButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string PrimaryButtonText
        {
            get { return primaryButton.Content as string; }
            set { primaryButton.Content = value; }
        }

        public string SecondaryButtonText
        {
            get { return secondaryButton.Content as string; }
            set { secondaryButton.Content = value; }
        }

        private void PrimaryButtonClick(object sender, RoutedEventArgs e)
        {
            // Reads the event into a local before the null check so the call uses the same handler
            // list that was checked; with no subscriber the click does nothing.
            Action handler = OnPrimaryButtonClicked;
            if (handler != null)
            {
                handler();
            }
        }

        private void SecondaryButtonClick(object sender, RoutedEventArgs e)
        {
            Action handler = OnSecondaryButtonClicked;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
