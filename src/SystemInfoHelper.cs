/*
 * Supplies the Windows display name and the MAC address of an IP-enabled network adapter. Each
 * value is cached in a static field after it is first found, and later calls return the cached
 * value.
 */
using System;
using System.Management;
using System.Text.RegularExpressions;

namespace Elvidor
{
    class SystemInfoHelper
    {
        /// <summary>
        /// A null value means the item has not been found yet.
        /// </summary>
        private static string sCachedOsName = null;
        private static string sCachedMacAddress = null;

        static public void GetOSVersionName(out String osVersionName)
        {
            if (sCachedOsName != null)
            {
                osVersionName = sCachedOsName;
                return;
            }

            // Known major/minor pairs map to fixed names. For example, version 6.1 gives "Windows
            // 7". Any other pair falls back to the framework's full version string.
            Version version = Environment.OSVersion.Version;

            if (version.Major == 5 && version.Minor == 1)
            {
                osVersionName = "Windows XP";
            }
            else if (version.Major == 5 && version.Minor == 2)
            {
                osVersionName = "Windows XP(64bit)";
            }
            else if (version.Major == 6 && version.Minor == 0)
            {
                osVersionName = "Windows Vista";
            }
            else if (version.Major == 6 && version.Minor == 1)
            {
                osVersionName = "Windows 7";
            }
            else if (version.Major == 6 && version.Minor == 2)
            {
                osVersionName = "Windows 8";
            }
            else if (version.Major == 6 && version.Minor == 3)
            {
                osVersionName = "Windows 8.1";
            }
            else
            {
                osVersionName = Environment.OSVersion.VersionString;
            }

            // Every path above assigns a name, so the first call always fills the cache.
            sCachedOsName = osVersionName;
        }

        
        static public void GetMacAddress(out string macAddress)
        {
            if (sCachedMacAddress != null)
            {
                macAddress = sCachedMacAddress;
                return;
            }

            // The result stays null if no enabled adapter is found or the WMI query fails.
            macAddress = null;

            Regex reg = new Regex(@"\d{1,3}.\d{1,3}.\d{1,3}.\d{1,3}");

            try
            {
                ManagementClass cimobject2 = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc2 = cimobject2.GetInstances();
                foreach (ManagementObject mo in moc2)
                {
                    // Only adapters with IP enabled are considered, and the first one with a
                    // non-empty address is used.
                    if (Convert.ToBoolean(mo["IPEnabled"]) == true)
                    {
                        //MAC地址 
                        macAddress = mo["MacAddress"].ToString();
                        if (!string.IsNullOrEmpty(macAddress))
                        {
                            // Colons in the address become dashes.
                            macAddress = macAddress.Replace(':', '-');
                            mo.Dispose();
                            // Only a successful lookup is cached. After a failure, or when the
                            // last adapter seen had an empty address, the next call queries WMI
                            // again.
                            sCachedMacAddress = macAddress;
                            break;
                        }
                    }
                    mo.Dispose();
                }
                moc2.Dispose();
                cimobject2.Dispose();
            }
            catch
            {
            }
        }
    }
}
