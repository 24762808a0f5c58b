using System.Linq;

namespace Connected.Shared.Security
{
    /// <summary>
    /// The rules a new password must meet.
    /// </summary>
    public static class PasswordUtil
    {
        public const int MinimumLength = 8;

        public static bool IsPasswordLengthOk(int length)
        {
            return length >= MinimumLength;
        }

        /// <summary>At least one letter and one digit, and no spaces.</summary>
        public static bool IsValidPassword(string password)
        {
            return password != null && password.Any(char.IsLetter) && password.Any(char.IsDigit) && !password.Any(char.IsWhiteSpace);
        }
    }
}
