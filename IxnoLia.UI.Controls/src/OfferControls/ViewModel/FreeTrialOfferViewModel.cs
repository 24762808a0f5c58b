using System;
using IxnoLia.UI.Controls.Explorer.ViewModel;

namespace IxnoLia.UI.Controls.OfferControls.ViewModel
{
    /// <summary>
    /// The offer's text: the days left in the free trial, or, for a subscription that does not
    /// renew by itself, the days until it ends.
    /// </summary>
    public class FreeTrialOfferViewModel : ViewModelBase
    {
        /// <summary>The length of the free trial when its end is not yet known.</summary>
        public const int TrialPeriodDays = 30;

        private int _daysRemaining = TrialPeriodDays;
        private bool _subscribed;

        public int DaysRemaining
        {
            get { return _daysRemaining; }
            set
            {
                _daysRemaining = value;
                OnPropertyChanged("DaysRemaining");
                OnPropertyChanged("OfferText");
            }
        }

        public string OfferText
        {
            get
            {
                return string.Format(_subscribed ? IxnoLia.UI.Resources.Resources.FreeTrialOffer_SubscribedText : IxnoLia.UI.Resources.Resources.FreeTrialOffer_TrialText, DaysRemaining);
            }
        }

        /// <summary>From now on the text tells of the subscription's end rather than of the trial.</summary>
        public void MakeSubscribedOfferText()
        {
            _subscribed = true;
            OnPropertyChanged("OfferText");
        }

        /// <summary>
        /// The whole or part days from now until the end (until the start and the trial's length
        /// when no end is known); 0 once it has passed.
        /// </summary>
        public static int CalculateDaysRemaining(DateTime startDate, DateTime endDate)
        {
            DateTime end = endDate == DateTime.MinValue ? startDate.AddDays(TrialPeriodDays) : endDate;
            DateTime now = end.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now;
            return Math.Max(0, (int)Math.Ceiling((end - now).TotalDays));
        }
    }
}
