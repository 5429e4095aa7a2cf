using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace SheetMetalDxfExporter.Licensing
{
    /// <summary>
    /// The machine ID a licence is bound to: SHA-256 of the machine name and the sorted physical
    /// addresses of the network adapters, shown as eight groups of four hex digits.
    /// </summary>
    public static class HardwareFingerprint
    {
        private static readonly Lazy<string> Value = new Lazy<string>(Compute);

        /// <summary>Never empty and never throws; computed once per process.</summary>
        public static string Get()
        {
            return Value.Value;
        }

        private static string Compute()
        {
            string machine = "unknown";
            var addresses = new List<string>();
            try
            {
                machine = Environment.MachineName.ToUpperInvariant();
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;
                    string address = nic.GetPhysicalAddress()?.ToString() ?? string.Empty;
                    if (address.Trim('0').Length > 0 && !addresses.Contains(address))
                        addresses.Add(address);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("HardwareFingerprint: " + ex.Message);
            }
            addresses.Sort(StringComparer.Ordinal);

            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machine + "|" + string.Join("|", addresses)));
            string hex = string.Concat(hash.Take(16).Select(b => b.ToString("X2")));
            return string.Join("-", Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4)));
        }
    }
}
