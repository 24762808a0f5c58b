/*
 * Shows the purchase wizard's steps as a row of numbered labels and puts the one StepNumber names
 * in bold; the constructor builds the labels once, and the setter only restyles them.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxnoLia.UI.Controls.Payment
{
    /// <summary>
    /// The steps of the purchase wizard (plan, payment, review, confirmation), the current one in bold.
    /// </summary>
    public class PaymentHeaderControl : UserControl
    {
        private readonly TextBlock[] _steps;
        private int _stepNumber;

        public PaymentHeaderControl()
        {
            string[] names = { IxnoLia.UI.Resources.Resources.PaymentHeader_Plan, IxnoLia.UI.Resources.Resources.PaymentHeader_Payment, IxnoLia.UI.Resources.Resources.PaymentHeader_Review, IxnoLia.UI.Resources.Resources.PaymentHeader_Confirmation };
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            _steps = new TextBlock[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Labels are numbered from 1, like StepNumber.
                _steps[i] = new TextBlock { Text = (i + 1) + ". " + names[i], Margin = new Thickness(0, 0, 16, 8) };
                panel.Children.Add(_steps[i]);
            }
            Content = panel;
            // This is set after the labels exist, because the setter walks _steps, so the wizard
            // opens with the first step in bold.
            StepNumber = 1;
        }

        /// <summary>The current step, from 1.</summary>
        public int StepNumber
        {
            get { return _stepNumber; }
            set
            {
                _stepNumber = value;
                for (int i = 0; i < _steps.Length; i++)
                {
                    // Step 2 bolds index 1; a value outside 1 to 4 is kept but leaves every label
                    // normal.
                    _steps[i].FontWeight = i + 1 == value ? FontWeights.Bold : FontWeights.Normal;
                }
            }
        }
    }
}
