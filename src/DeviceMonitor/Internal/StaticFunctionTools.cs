/*
 * Stateless helpers for comparing device records and matching device id strings. DeviceInfo
 * records are equal when both instance id and model match, while MobileDevice records are compared
 * by InstanceId alone. The matching helpers cut a fixed-position slice from one id and search for
 * it, upper-cased, inside the other.
 */
using System.Collections.Generic;

namespace Elvidor.DeviceMonitor.Internal
{
    internal class StaticFunctionTools
    {
        /// <summary>
        /// CompareTo performs a culture-sensitive comparison. A null InstanceId on p1 throws.
        /// </summary>
        public static bool DevEqual(DeviceInfo p1, DeviceInfo p2)
        {
            return ((p1.InstanceId.CompareTo(p2.InstanceId) == 0) && (p1.DeviceModel == p2.DeviceModel));
        }

        public static bool FindDeviceInList(DeviceInfo dInfo,List<DeviceInfo> list)
        {
            foreach (DeviceInfo device in list)
            {
                if (DevEqual(dInfo, device) == true)
                {
                    return true;
                }
            }
            return false;
        }

        public static void FreeDeviceInfoList(List<DeviceInfo> list)
        {
            if (list != null)
            {
                list.Clear();
            }            
        }

        public static bool MobileDevEqual(MobileDevice p1,MobileDevice p2)
        {
            return p1.InstanceId.CompareTo(p2.InstanceId) == 0 ? true : false;

        }

        public static bool FindDeviceInMDList(MobileDevice mDevice, List<MobileDevice> list)
        {
            foreach (MobileDevice device in list)
            {
                if (MobileDevEqual(mDevice, device) == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each device's child list is emptied before the outer list is cleared.
        /// </summary>
        public static void FreeMobileDeviceList(List<MobileDevice> list)
        {
            if (list != null)
            {
                foreach (MobileDevice info in list)
                {
                    info.ReleaseSubDeviceList();
                }
                list.Clear();
            }
        }

        /// <summary>
        /// Takes the 8 characters starting at index 4 of targetId, so "abcdEFGH1234x" gives
        /// "EFGH1234". That slice is upper-cased, but waitingID is not, so the search is
        /// case-sensitive on that side. A targetId shorter than 12 characters throws.
        /// </summary>
        public static bool CompareMatchingInfo(string waitingID, string targetId)
        {
            string str1 = targetId.Substring(4, 8);
            str1 = str1.ToUpper();

            if (waitingID.Contains(str1))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Upper-cases the first HID_LEN characters of waitingId and takes DEV_PREFIX_LEN
        /// characters starting at offset DEV_PREFIX_LEN. It searches for that slice in the
        /// upper-cased targetId. If either slice falls out of range, it returns false instead of
        /// throwing.
        /// </summary>
        public static bool MatchingFunctionByDevicePath(string waitingId, string targetId)
        {
            string str1 = targetId.ToUpper();
            string str2 = string.Empty;

            try
            {
                string strTemp = waitingId.Substring(0, WinDeviceBase.HID_LEN).ToUpper();
                str2 = strTemp.Substring(WinDeviceBase.DEV_PREFIX_LEN, WinDeviceBase.DEV_PREFIX_LEN);
            }
            catch
            {
                return false;
            }

            if (str1.Contains(str2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This is the reverse of CompareMatchingInfo: the 8-character slice at index 4 comes from
        /// waitingId, and both sides are upper-cased. An id that is too short is not caught and
        /// throws.
        /// </summary>
        public static bool MatchingFunctionByInstanceId(string waitingId, string targetId)
        {
            string str1 = targetId.ToUpper();
            string str2 = waitingId.Substring(4, 8).ToUpper();

            if (str1.Contains(str2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drops everything from the last '#', drops the first 4 characters, and turns the
        /// remaining '#' characters into '\'. For example, \\?\USB#VID_1#SN#{guid} becomes
        /// USB\VID_1\SN. A path with no '#' makes Substring(0, -1) throw.
        /// </summary>
        public static string DevicePathToInstanceId(string devicePath)
        {
            string instanceId = null;
            int pos = devicePath.LastIndexOf('#');
            string prefix = devicePath.Substring(0, pos);
            instanceId = prefix.Substring(4);
            instanceId = instanceId.Replace('#', '\\');
            return instanceId;
        }
    }
}
