/*
 * Exercises the client's payment and offer view models: PaymentInfoVM, with its plan, card and
 * billing parts, loads from the billing service and writes back to it for a user registered on
 * this computer's hardware id. Each test gets its own billing service, disposed afterward. The
 * card, address and days-remaining tests use CreditCardVM, BillingInfoVM and
 * FreeTrialOfferViewModel.CalculateDaysRemaining on their own, without the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.UI.Controls.OfferControls.ViewModel;
using IxnoLia.UI.Controls.Payment.ViewModel;
using IxnoLia.UI.Source.CreditCard;
using IxnoLia.UI.Source.Model.Service;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>
    /// A8 (payment tab) and A9 (purchase wizard, offer header): the client's payment view models
    /// for the user of this computer, against the billing stand-in (which answers unpaid).
    /// </summary>
    public class PaymentTests : IDisposable
    {
        /// <summary>
        /// Contains spaces, so the password is sent and hashed exactly as typed.
        /// </summary>
        private const string Password = "pa ss 1";
        /// <summary>
        /// Read once for the class, so every user in these tests is tied to the same device id.
        /// </summary>
        private static readonly string ThisComputer = HardwareIdentifier.ReadLocal().Id;
        private readonly BillingStandIn _billing = new BillingStandIn();
        private IBillingServiceApi Api => ZuoraBillingService.GetInstance();

        public void Dispose() => _billing.Dispose();

        /// <summary>What the user types into the payment form.</summary>
        internal static void TypeCard(PaymentInfoVM vm, string number = "4111 1111 1111 1111", string state = "CA")
        {
            vm.CreditCardInfo.NameOnCreditCard = "Ann Smith";
            vm.CreditCardInfo.CreditCardNumber = number;
            vm.CreditCardInfo.ExpirationDateMonth = "12";
            vm.CreditCardInfo.ExpirationDateYear = "2099";
            vm.CreditCardInfo.SecurityCode = "123";
            vm.BillingInfo.BillingAddress1 = "1 Main St";
            vm.BillingInfo.City = "Town";
            vm.BillingInfo.State = state;
            vm.BillingInfo.Zip = "90001";
            vm.BillingInfo.Country = "United States";
        }

        [Fact]
        public void PaymentTabShowsTheTrialAndChangesTheCardOnFile()
        {
            string email = _billing.NewUserOn(ThisComputer, Password);

            // The constructor loads the plan and payment details from the service; a new user has
            // a trial and no card on file.
            var vm = new PaymentInfoVM(email, Password);

            PaymentPlan trial = vm.PlanVM.SelectedPlan;
            Assert.True(trial.FreeTrial);
            Assert.False(trial.Expired);
            Assert.False(string.IsNullOrEmpty(trial.SubscriptionPlanId));
            Assert.Null(vm.PaymentInfo);
            Assert.Null(vm.CreditCardInfo.CreditCardNumber);

            TypeCard(vm, "5500 0000 0000 0004", "NY");
            Assert.True(vm.SetPaymentInfo());
            // Once the card is saved, ClearSensitiveData masks the number to its last four digits
            // and drops the security code.
            vm.CreditCardInfo.ClearSensitiveData();

            Assert.Equal("************0004", vm.CreditCardInfo.CreditCardNumber);
            Assert.Null(vm.CreditCardInfo.SecurityCode);
            // A fresh view model reloads from the service, so these checks show what was stored,
            // not what stays in the form.
            var shown = new PaymentInfoVM(email, Password);
            Assert.Equal("MasterCard", shown.PaymentInfo.CreditCardType);
            Assert.Equal("************0004", shown.CreditCardInfo.CreditCardNumber);
            Assert.Equal(2099, shown.CreditCardInfo.ExpirationDateYearInt);
            Assert.Equal("NY", shown.BillingInfo.State);
            Assert.Equal("United States", shown.BillingInfo.Country);
        }

        [Fact]
        public void PaymentTabSavesAutoRenewRenewsAndCancelsTheSubscription()
        {
            string email = _billing.NewUserOn(ThisComputer, Password);
            var vm = new PaymentInfoVM(email, Password);
            // Renewal fails while no card is on file.
            Assert.False(vm.RenewUserSubscription());
            TypeCard(vm);
            Assert.True(vm.SetPaymentInfo());
            // The user is marked as paid on the billing side before the upgrade to the yearly
            // plan, which sends the password as a hash.
            _billing.SetPaid(email);
            Assert.True(Api.UpgradeToPaidPlan(new UserSubscription
            {
                Email = email, PasswordHash = PreRegistrationHelper.GetPasswordHash(Password), DeviceId = ThisComputer,
                AutoRenew = true, ProductRatePlanId = "yearly", ProductRatePlanChargeId = "yearly-charge"
            }).Success);

            vm = new PaymentInfoVM(email, Password);
            PaymentPlan yearly = vm.PlanVM.SelectedPlan;
            Assert.Equal("Yearly", yearly.Name);
            Assert.False(yearly.FreeTrial);
            Assert.False(yearly.IsMonthly);
            Assert.True(yearly.AutoRenew);

            yearly.AutoRenew = false;
            // The change is saved from the plan object itself and then confirmed by reloading.
            Assert.True(vm.SaveAutoRenewal());
            Assert.False(new PaymentInfoVM(email, Password).PlanVM.SelectedPlan.AutoRenew);

            Assert.True(vm.RenewUserSubscription());
            // A renewal pushes the end date 12 months past the one loaded before it.
            Assert.Equal(yearly.SubscriptionEndDate.Value.AddMonths(12), new PaymentInfoVM(email, Password).PlanVM.SelectedPlan.SubscriptionEndDate);

            Assert.True(vm.CancelSubscription());
            Assert.True(new PaymentInfoVM(email, Password).PlanVM.SelectedPlan.Expired);
            // After cancelling, the plan reloads as expired and the account becomes eligible for
            // deletion.
            Assert.True(Api.GetConnectedAccountStatus(ThisComputer).IsDeletionEligible);
        }

        [Theory]
        [InlineData(null, "monthly")]
        [InlineData("yearly", "yearly")]
        public void PlanListOffersThePaidPlansWithTheCurrentOneChosen(string currentPlan, string chosen)
        {
            // The plan cache is cleared so this test's list comes from the service, not from an
            // earlier test's result.
            PaymentPlanVM.ClearCache();
            // With no current plan, monthly is chosen; with a current yearly plan, yearly is
            // chosen.
            SubscriptionPlan current = currentPlan == null ? null : new SubscriptionPlan { SubscriptionPlanId = "S1", ProductRatePlanId = currentPlan };

            PaymentPlanVM plans = PaymentPlanVM.FetchAvailablePlans(current, true, false);

            Assert.Equal(new[] { "monthly:5.99", "yearly:59.99" }, plans.AvailablePlans.Select(p => p.ProductRatePlanId + ":" + p.NetPrice));
            Assert.Equal(chosen, plans.SelectedPlan.ProductRatePlanId);
            Assert.True(plans.ShowCancelButton);
        }

        [Theory]
        [InlineData("4111 1111 1111 1111", "12", "2099", true, true, true, true)]
        [InlineData("4111-1111-1111-1111", "1", "99", true, true, true, true)]
        [InlineData("3782 822463 10005", "06", "2099", true, true, true, true)]
        [InlineData("4111 1111 1111", "12", "2099", false, true, true, true)]
        [InlineData("9111 1111 1111 1115", "12", "2099", false, true, true, true)]
        [InlineData("************1111", "12", "2099", false, true, true, true)]
        [InlineData("4111 1111 1111 1111", "13", "2099", true, false, true, false)]
        [InlineData("4111 1111 1111 1111", "", "2099", true, false, true, false)]
        [InlineData("4111 1111 1111 1111", "12", "209", true, true, false, false)]
        public void CardRules(string number, string month, string year, bool numberValid, bool monthValid, bool yearValid, bool notExpired)
        {
            // Spaces or dashes in the number are accepted, and 15 digits in 4-6-5 groups pass.
            // Twelve digits, an unknown leading digit or a masked number fail. Month 13 or an
            // empty month fails the month check and makes expiry invalid; "1" with year "99"
            // passes; a three-digit year fails both the year and the expiry check.
            var card = new CreditCardVM(null) { CreditCardNumber = number, ExpirationDateMonth = month, ExpirationDateYear = year };

            Assert.Equal(new[] { numberValid, monthValid, yearValid, notExpired },
                new[] { card.CreditCardNumberValid, card.ExpirationDateMonthValid, card.ExpirationDateYearValid, card.IsCreditCardExpirationValid });
        }

        [Fact]
        public void CardOfThisMonthIsValidAndOfLastMonthExpired()
        {
            DateTime now = DateTime.Now;
            // A card that expires in the current month still counts as valid.
            var card = new CreditCardVM(null) { ExpirationDateMonth = now.Month.ToString(), ExpirationDateYear = now.Year.ToString() };
            Assert.True(card.IsCreditCardExpirationValid);
            // AddMonths(-1) also moves the year back in January, so month and year stay
            // consistent.
            card.ExpirationDateMonth = now.AddMonths(-1).Month.ToString();
            card.ExpirationDateYear = now.AddMonths(-1).Year.ToString();
            Assert.False(card.IsCreditCardExpirationValid);
        }

        [Theory]
        [InlineData("41", CreditCardType.DefaultMask, "Visa")]
        [InlineData("37", "0000 000000 00000", "AmericanExpress")]
        [InlineData("6011", CreditCardType.DefaultMask, "Discover")]
        [InlineData("12", CreditCardType.DefaultMask, null)]
        public void CardNumberMaskFollowsTheKindOfCard(string firstDigits, string mask, string cardType)
        {
            // The mask and type come from the leading digits alone: prefix 37 gets the 4-6-5
            // grouping, other known prefixes get the default mask, and an unknown prefix gives the
            // default mask with no type.
            var card = new CreditCardVM(null) { CreditCardNumber = firstDigits };

            Assert.Equal(mask, card.SetCreditCardNumberMask());
            Assert.Equal(cardType, card.CardType?.CardType);
        }

        [Theory]
        [InlineData("United States", "CA", "90001", true, true)]
        [InlineData("United States", "CA", "90001-1234", true, true)]
        [InlineData("United States", "CA", "9000", true, false)]
        [InlineData("United States", "CA", "ABCDE", true, false)]
        [InlineData("Canada", "", "K1A 0B1", true, true)]
        [InlineData("Canada", "", " ", true, false)]
        public void AddressRules(string country, string state, string zip, bool stateValid, bool zipValid)
        {
            // A state is not required outside the United States. A US ZIP must be five digits or
            // five plus four, and a Canadian postal code passes unless it is blank.
            var address = new BillingInfoVM(null) { Country = country, State = state, Zip = zip };

            Assert.Equal(stateValid, address.StateValid);
            Assert.Equal(zipValid, address.ZipValid);
        }

        [Fact]
        public void OfferHeaderCountsDownTheDaysOfTheTrial()
        {
            string email = _billing.NewUserOn(ThisComputer, Password);
            PaymentPlan trial = new PaymentInfoVM(email, Password).PlanVM.SelectedPlan;

            // The count is the ceiling of the days from now to the trial's end, which for a new
            // trial falls between 28 and 31.
            int days = FreeTrialOfferViewModel.CalculateDaysRemaining(trial.SubscriptionStartDate.Value, trial.SubscriptionEndDate.Value);

            Assert.Equal((int)Math.Ceiling((trial.SubscriptionEndDate.Value - DateTime.Now).TotalDays), days);
            Assert.InRange(days, 28, 31);
        }

        [Theory]
        [InlineData(0, null, 30)]
        [InlineData(-40, null, 0)]
        [InlineData(-40, 5.5, 6)]
        public void DaysRemainingUntilTheEndOrTheTrialsLength(int startDays, double? endDays, int expected)
        {
            // A start of today with no end (MinValue) gives the full 30-day length. A start 40
            // days back with no end gives 0 rather than a negative number. An end 5.5 days ahead
            // gives its ceiling, 6, whatever the start.
            DateTime now = DateTime.UtcNow;
            DateTime end = endDays == null ? DateTime.MinValue : now.AddDays(endDays.Value);

            Assert.Equal(expected, FreeTrialOfferViewModel.CalculateDaysRemaining(now.AddDays(startDays), end));
        }
    }
}
