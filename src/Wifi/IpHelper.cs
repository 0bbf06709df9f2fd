/*
 * Finds the machine's first IPv4 address on a wireless or wired network interface and picks a free
 * port, keeping both on one shared singleton instance that other code reads. Update must run
 * before IPAddress and Port hold useful values; it sets the address first, then the port.
 */
using System.Net.NetworkInformation;
using System.Net;
using Elvidor.Phone.Internal;

namespace Elvidor.Wifi
{
    public class IpHelper
    {
        public static IpHelper Instance
        {
            get { return Singleton<IpHelper>.UniqueInstance; }
        }

        public string IPAddress { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Values stay as they were until the next call, so readers see whatever the last refresh
        /// produced.
        /// </summary>
        public void Update()
        {
            UpdateIp();
            UpdatePort();
        }

        private void UpdateIp()
        {
            NetworkInterface[] networks = NetworkInterface.GetAllNetworkInterfaces();

            // Interfaces are checked in the order the system returns them, and the first match
            // wins: if an Ethernet adapter is listed before a Wi-Fi one, its address is used.
            // Other interface types such as loopback are skipped.
            foreach (NetworkInterface ni in networks)
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    var properties = ni.GetIPProperties();
                    UnicastIPAddressInformationCollection ip_collection = properties.UnicastAddresses;

                    foreach (var ip in ip_collection)
                    {
                        // Only IPv4 addresses count; IPv6 entries on the same interface are passed
                        // over.
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            IPAddress = ip.Address.ToString();
                            return;
                        }
                    }
                }
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    var properties = ni.GetIPProperties();
                    UnicastIPAddressInformationCollection ip_collection = properties.UnicastAddresses;

                    foreach (var ip in ip_collection)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            IPAddress = ip.Address.ToString();
                            return;
                        }
                    }
                }
            }

            // Reached only when no wireless or Ethernet interface has an IPv4 address.
            IPAddress = null;
        }

        private void UpdatePort()
        {
            Port = NetHelper.GetFreePort();
        }
    }
}
