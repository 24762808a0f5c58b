using System.Linq;

namespace IxnoLia.UI.Source.CreditCard
{
    /// <summary>
    /// A kind of card the billing service takes: the name it knows it by, the first digits that
    /// tell it, its number's length and the input mask of that number.
    /// </summary>
    public class CreditCardType
    {
        /// <summary>The mask while the kind of card is not yet known.</summary>
        public const string DefaultMask = "0000 0000 0000 0000";

        private static readonly CreditCardType[] Types =
        {
            new CreditCardType("Visa", 16, DefaultMask, "4"),
            new CreditCardType("MasterCard", 16, DefaultMask, "51", "52", "53", "54", "55", "22", "23", "24", "25", "26", "27"),
            new CreditCardType("AmericanExpress", 15, "0000 000000 00000", "34", "37"),
            new CreditCardType("Discover", 16, DefaultMask, "6011", "65", "644", "645", "646", "647", "648", "649")
        };

        private readonly string[] _prefixes;

        private CreditCardType(string cardType, int length, string mask, params string[] prefixes)
        {
            CardType = cardType;
            Length = length;
            Mask = mask;
            _prefixes = prefixes;
        }

        /// <summary>The name the billing service knows the card by.</summary>
        public string CardType { get; private set; }

        public int Length { get; private set; }

        public string Mask { get; private set; }

        /// <summary>The digits of a number as typed, without spaces, dashes or the mask's prompts.</summary>
        public static string Digits(string number)
        {
            return new string((number ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        /// <summary>The kind of card a number (or its first digits) belongs to, or null.</summary>
        public static CreditCardType FromNumber(string number)
        {
            string digits = Digits(number);
            return Types.FirstOrDefault(t => t._prefixes.Any(p => digits.StartsWith(p)));
        }

        /// <summary>
        /// Whether the number is a whole number of a known card: its length, and its check digit
        /// (Luhn).
        /// </summary>
        public static bool IsValidNumber(string number)
        {
            string digits = Digits(number);
            CreditCardType type = FromNumber(digits);
            if (type == null || digits.Length != type.Length || (number ?? string.Empty).Any(c => !char.IsDigit(c) && c != ' ' && c != '-'))
            {
                return false;
            }
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int digit = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                }
                sum += digit;
            }
            return sum % 10 == 0;
        }
    }
}
