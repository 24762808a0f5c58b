/*
 * Fills the address combo boxes once the control is loaded, picks up the payment view model from
 * the data context, and adjusts the card-number input mask while the user types. The Loaded
 * handler must run before the card-number handler can change the mask: until then the cached view
 * model is null and the mask step is skipped. The security-code link opens a modal help window
 * over the window that hosts this control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxnoLia.Pages.Payment.Controls;
using IxnoLia.Pages.Payment.Model;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.Pages.Payment
{
    /// <summary>
    /// Interaction logic for NewPaymentInformation.xaml
    /// </summary>
    public partial class NewPaymentInformationControl : UserControl
    {
        #region Fields
        /// <summary>
        /// Cached from DataContext when the control loads. It stays null if the context is not a
        /// PaymentInformationViewModel, and mask updates are then skipped.
        /// </summary>
        PaymentInformationViewModel _viewModel;
        #endregion

        #region Constructor
        public NewPaymentInformationControl()
        {
            InitializeComponent();

            // The combo boxes and the view model are set up on Loaded rather than here, because a
            // DataContext inherited from a parent is only present once the control is in the
            // element tree.
            this.Loaded += NewPaymentInformationControl_Loaded;
        }

        private void NewPaymentInformationControl_Loaded(object sender, RoutedEventArgs e)
        {
            PopulateCountryComboBox();
            PopulateStatesComboBox();
            _viewModel = DataContext as PaymentInformationViewModel;
        }
        #endregion

        private void nextOnEnter_KeyDown(object sender, KeyEventArgs e)
        {
            KeyDownHelper.NextOnEnter(sender, e);
            // The key is left unhandled after the helper runs, so other KeyDown handlers further
            // along the route still receive it.
            e.Handled = false;
        }

        private void CreditCardNumberInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (CreditCardNumberInput.Value != null)
            {
                var ccValue = CreditCardNumberInput.Value as string;
                if (!string.IsNullOrEmpty(ccValue))
                {
                    // The mask is recomputed only when exactly two characters are present, for
                    // example after typing '4' then '1'. Any other length keeps the current mask.
                    if (ccValue.Length == 2)
                    {
                        if (_viewModel != null && _viewModel.PaymentInfoViewModel != null)
                        {
                            var mask = _viewModel.PaymentInfoViewModel.CreditCardInfo.SetCreditCardNumberMask();
                            // The mask is assigned only when it differs, so an equal mask is not
                            // set again.
                            if (!mask.Equals(CreditCardNumberInput.Mask))
                            {
                                CreditCardNumberInput.Mask = mask;
                            }
                        }
                    }
                }
            }
        }

        private void PopulateCountryComboBox()
        {
            try
            {
                // By name, which a culture with a custom LCID also has.
                var ri = new RegionInfo(new CultureInfo(CultureInfo.CurrentCulture.Name, false).Name);

                var regions = new List<string>();
                // Each specific culture is turned into its region's display name. Several cultures
                // can share a region, so names repeat: two languages of one country add that
                // country's name twice, and Distinct removes the duplicate later.
                foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                {
                    try
                    {
                        ri = new RegionInfo(new CultureInfo(culture.Name, false).LCID);
                        regions.Add(ri.DisplayName);
                    }
                    catch (ArgumentException)
                    {
                        // A culture with a custom LCID has no region by that number; the others are still listed.
                    }
                }
                // Only names equal to "United States", ignoring case, are kept, so after Distinct
                // the box holds at most that one entry.
                var countries = from name in regions where name.Equals("United States", StringComparison.InvariantCultureIgnoreCase) select name;
                this.CountryComboBox.ItemsSource = countries.Distinct();
            }
            catch (Exception)
            {

            }
        }

        private void PopulateStatesComboBox()
        {
            // Sample code snippet from http://stackoverflow.com/questions/210053/how-to-programatically-get-a-list-of-us-state-abbreviations
            this.stateComboBox.ItemsSource = UsStates.GetStates();
        }

        private void securityCodeQuestionLink_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            // The dialog is owned by the hosting window and centred over it. ShowDialog blocks
            // until the dialog is closed.
            var securityDetailWindow = new SecurityCodeDetailWindow { Owner = parentWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            securityDetailWindow.ShowDialog();
        }
    }
}
