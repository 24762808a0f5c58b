using System;
using System.Security.Cryptography;
using System.Text;

namespace IxnoLia.UI.Source.Model.Service
{
    /// <summary>
    /// Helps build the requests sent to the billing service.
    /// </summary>
    public static class PreRegistrationHelper
    {
        /// <summary>
        /// The form in which a password travels in purchase requests and is kept by the service:
        /// the SHA-256 of its UTF-8 bytes, in Base64.
        /// </summary>
        public static string GetPasswordHash(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty)));
            }
        }
    }
}
