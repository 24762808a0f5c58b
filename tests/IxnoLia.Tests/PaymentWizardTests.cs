/*
 * Runs the purchase wizard's view model against BillingStandIn, from invoice to payment, and also
 * checks its form validation. WizardOfNewUser builds every wizard the same way: it creates a new
 * trial user on this computer, caches its credentials in the shared ApplicationContext, picks a
 * plan from the fetched list and types in a card. Each test then calls one wizard step and checks
 * both the step's return value and the account as Api reads it back. xUnit builds a fresh instance
 * per test, so each test gets its own BillingStandIn, released in Dispose.
 */
using System;
using System.Linq;
using Connected.ClusterAssignmentService.Datacontracts;
using IxnoLia.Pages.Payment;
using IxnoLia.UI.Controls.Payment.ViewModel;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Model;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.Utils;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>
    /// A9, the purchase wizard's review and purchase steps and its payment form's checks, through
    /// the client's own PaymentInformationViewModel and PaymentInfoWindowValidator (IxnoLia.exe),
    /// for the signed-in user of this computer, against the billing stand-in (which answers unpaid).
    /// </summary>
    public class PaymentWizardTests : IDisposable
    {
        private const string Password = "pa ss 2";
        /// <summary>
        /// Static, so the hardware id is read once per test run. The same id goes to NewUserOn, the
        /// cached credentials and every Api lookup, so all of them name one device.
        /// </summary>
        private static readonly string ThisComputer = HardwareIdentifier.ReadLocal().Id;
        private readonly BillingStandIn _billing = new BillingStandIn();
        private IBillingServiceApi Api => ZuoraBillingService.GetInstance();

        public void Dispose() => _billing.Dispose();

        /// <summary>
        /// A user on the free trial of this computer, signed in, at the wizard's payment step with
        /// the plan chosen and the card typed in.
        /// </summary>
        private PaymentInformationViewModel WizardOfNewUser(string plan, string state, out string email)
        {
            email = _billing.NewUserOn(ThisComputer, Password);
            // ApplicationContext is process-wide, so this replaces whatever user an earlier test
            // cached. It is set before the plans are fetched and before the PaymentInfoVM is
            // built.
            ApplicationContext.Instance.CacheCredentials(new Credentials { ID = email, Password = Password, DeviceId = ThisComputer });

            PaymentPlanVM plans = PaymentPlanVM.FetchAvailablePlans(null, true, false);
            // Single throws unless the fetched list offers the plan id exactly once, so a plan
            // missing from the billing service fails the test here.
            plans.SelectedPlan = plans.AvailablePlans.Single(p => p.ProductRatePlanId == plan);
            var wizard = new PaymentInformationViewModel { PaymentInfoViewModel = new PaymentInfoVM(email, Password, isOnlinePurchase: true, plan: plans) };
            PaymentTests.TypeCard(wizard.PaymentInfoViewModel, state: state);
            return wizard;
        }

        /// <summary>
        /// Each row pairs a plan with the billing state that TypeCard is given and the tax expected
        /// on the invoice. An OR address, for instance, must come back as 0.00 rather than as a
        /// missing tax.
        /// </summary>
        [Theory]
        [InlineData("yearly", "CA", "4.35")]
        [InlineData("yearly", "OR", "0.00")]
        [InlineData("monthly", "NY", "0.24")]
        public void ReviewInvoicesThePlanWithTheTaxOfTheBillingAddress(string plan, string state, string tax)
        {
            PaymentInformationViewModel wizard = WizardOfNewUser(plan, state, out string email);

            InvoiceInfo invoice = wizard.GenerateInvoice();

            Assert.True(invoice.Success);
            Assert.Equal(tax, invoice.Tax?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Only the last four digits survive masking, and they are read back from the account,
            // so generating the invoice must have left the typed card on file.
            Assert.Equal("************1111", Api.GetPaymentInfo(email, Password, ThisComputer).CreditCardNumber);
        }

        [Fact]
        public void PurchaseIsRefusedUnpaidAndAcceptedOnceTheTestSetsPaid()
        {
            PaymentInformationViewModel wizard = WizardOfNewUser("monthly", "CA", out string email);
            Assert.True(wizard.GenerateInvoice().Success);
            Assert.False(wizard.DeviceRequiresRegistration());

            PurchaseStatus refused = wizard.PayForPlan();

            Assert.False(refused.Success);
            Assert.Equal("Declined", refused.TransactionStatus);
            _billing.SetPaid(email);
            // The same wizard that was declined pays once SetPaid changes the account, so a
            // declined PayForPlan leaves the wizard able to try again.
            PurchaseStatus accepted = wizard.PayForPlan();
            Assert.True(accepted.Success);
            Assert.False(string.IsNullOrEmpty(accepted.PaymentNumber));
            Assert.Equal(5.99m, Api.GetUserSubscriptionPlan(email, Password, ThisComputer).ListPrice);
            Assert.True(wizard.SaveAutoRenewal(false));
            Assert.False(Api.GetUserSubscriptionPlan(email, Password, ThisComputer).AutoRenew);
        }

        /// <summary>
        /// The settings' payment tab of a user whose account holds no plan on this computer: a
        /// change of card given up puts the card on file back.
        /// </summary>
        [Fact]
        public void CancelledCardChangeWithNoPlanOnThisComputerPutsTheCardBack()
        {
            // The user is created on another device, so the account holds no plan for
            // ThisComputer. The card is put on file through a PaymentInfoVM made without a plan.
            string email = _billing.NewUserOn("ANOTHER-PC", Password);
            var onFile = new PaymentInfoVM(email, Password);
            PaymentTests.TypeCard(onFile);
            Assert.True(onFile.SetPaymentInfo());
            var tab = new PaymentInformationViewModel();

            tab.RetrievePaymentInformation(email, Password);
            Assert.Null(tab.PaymentInfoViewModel.PlanVM.SelectedPlan);
            tab.PaymentInfoViewModel.CreditCardInfo.NameOnCreditCard = "Bob Jones";
            tab.UpdateWithOldPaymentInfo();

            // The expected name is the one TypeCard types by default, which shows that the edited
            // name was discarded.
            Assert.Equal("Ann Smith", tab.PaymentInfoViewModel.CreditCardInfo.NameOnCreditCard);
        }

        /// <summary>
        /// Each row starts from the valid card and address that WizardOfNewUser typed, overwrites
        /// every field, and lists the properties expected to fail. The failing inputs are a number
        /// differing only in its last digit, a past year (which flags month and year together), a
        /// zero month, a two-digit code, blank or null texts, and a null state with a four-digit
        /// zip.
        /// </summary>
        [Theory]
        [InlineData("4111 1111 1111 1111", "12", "2099", "123", "Ann", "1 Main St", "Town", "CA", "90001", "")]
        [InlineData("4111 1111 1111 1112", "12", "2099", "123", "Ann", "1 Main St", "Town", "CA", "90001", "CreditCardNumber")]
        [InlineData("4111 1111 1111 1111", "12", "2020", "123", "Ann", "1 Main St", "Town", "CA", "90001", "ExpirationDateMonth ExpirationDateYear")]
        [InlineData("4111 1111 1111 1111", "0", "2099", "123", "Ann", "1 Main St", "Town", "CA", "90001", "ExpirationDateMonth")]
        [InlineData("4111 1111 1111 1111", "12", "2099", "12", "Ann", "1 Main St", "Town", "CA", "90001", "SecurityCode")]
        [InlineData("4111 1111 1111 1111", "12", "2099", "", " ", "", null, "CA", "90001", "NameOnCard SecurityCode BillingAddress1 City")]
        [InlineData("4111 1111 1111 1111", "12", "2099", "123", "Ann", "1 Main St", "Town", null, "9000", "State Zip")]
        public void PaymentFormChecksTheCardAndAddress(string number, string month, string year, string code, string name,
            string address1, string city, string state, string zip, string failures)
        {
            PaymentInformationViewModel wizard = WizardOfNewUser("monthly", "CA", out _);
            CreditCardVM card = wizard.PaymentInfoViewModel.CreditCardInfo;
            card.CreditCardNumber = number;
            card.ExpirationDateMonth = month;
            card.ExpirationDateYear = year;
            card.SecurityCode = code;
            card.NameOnCreditCard = name;
            BillingInfoVM address = wizard.PaymentInfoViewModel.BillingInfo;
            address.BillingAddress1 = address1;
            address.City = city;
            address.State = state;
            address.Zip = zip;

            wizard.Validate();

            // Distinct keeps each property's first error and drops its repeats, in the order the
            // validator reported them, so the expected string also fixes that order. An empty
            // string means no error at all.
            Assert.Equal(failures, string.Join(" ", wizard.ValidationErrors.Select(f => f.PropertyName).Distinct()));
        }
    }
}
