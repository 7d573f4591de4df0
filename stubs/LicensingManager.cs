// Stand-in for the outside licensing component (a COM server) that LicensingManagerCOMWrapper
// wraps. That component is not served by any package registry, so this replacement knows no valid
// key: no key is installed, every key offered is refused, and no trial key can be had. What it does
// for real is work out this machine's hardware ID. It works with plain values; the wrapper in
// src/Licensing turns them into a LicenseKeyInfo.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace LicensingManagerLib
{
    public class LicensingManager
    {
        #region Public Methods
        /// <summary>
        /// The key installed on this machine: none, so an empty string.
        /// </summary>
        public string GetInstalledKey()
        {
            return string.Empty;
        }

        /// <summary>
        /// Whether the key is valid for the hardware ID: this stand-in holds nothing to check a key
        /// against, so no key is valid.
        /// </summary>
        public bool IsKeyValid(string LicenseKey, string HardwareID)
        {
            return false;
        }

        /// <summary>
        /// Installs the key only when it is valid; as no key is valid, none is installed and the
        /// answer is always false.
        /// </summary>
        public bool InstallKey(string LicenseKey)
        {
            return false;
        }

        /// <summary>
        /// A trial key for the hardware ID: there is no licensing service to ask, so none (an empty
        /// string).
        /// </summary>
        public string RequestTrialKey(string HardwareID)
        {
            return string.Empty;
        }

        /// <summary>
        /// This machine's hardware ID: a hash of its name and the physical addresses of its network
        /// interfaces, as five groups of hex digits.
        /// </summary>
        public string GetHardwareID()
        {
            string theAddresses = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .OrderBy(address => address));

            using (SHA256 theHash = SHA256.Create())
            {
                byte[] theBytes = theHash.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + theAddresses));
                string theHex = BitConverter.ToString(theBytes, 0, 10).Replace("-", "");
                return string.Join("-", Enumerable.Range(0, 5).Select(i => theHex.Substring(i * 4, 4)));
            }
        }
        #endregion
    }
}
