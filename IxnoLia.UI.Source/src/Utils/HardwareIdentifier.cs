using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// The ID by which the billing service knows this computer (a device).
    /// </summary>
    public class HardwareIdentifier
    {
        private HardwareIdentifier(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        /// <summary>
        /// This computer's ID: the same on each call, made from its name and the hardware addresses
        /// of its wired and wireless network adapters.
        /// </summary>
        public static HardwareIdentifier ReadLocal()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0)
                .OrderBy(a => a, StringComparer.Ordinal);
            string source = Environment.MachineName.ToUpperInvariant() + "|" + string.Join("|", addresses);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                return new HardwareIdentifier(new Guid(hash.Take(16).ToArray()).ToString().ToUpperInvariant());
            }
        }
    }
}
