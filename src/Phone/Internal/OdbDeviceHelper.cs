/*
 * Classifies device serial strings by which known PID tokens appear near their start, and reports
 * connection statistics while remembering one pending serial. NeedToFilter tests for an ADB token.
 * StatOdbDeviceConnect ignores ODB-only serials. For other serials it compares the incoming serial
 * with the stored one under a lock, then reports and keeps, replaces or clears the stored value.
 * Serials are compared with a fixed six-character span at index 25 removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Helper for odb device, especially for I'm
    /// </summary>
    public class OdbDeviceHelper
    {
        /// <summary>
        /// Tokens are stored in upper case because both matchers compare them against an
        /// upper-cased copy of the serial.
        /// </summary>
        public OdbDeviceHelper()
        {
            _adbIdList = new List<string>();
            _adbIdList.Add("PID_2776");
            _adbIdList.Add("PID_2777");
            _adbIdList.Add("PID_2778");
            _adbIdList.Add("PID_2779");
            _adbIdList.Add("PID_277A");
            _adbIdList.Add("PID_277B");
            _adbIdList.Add("PID_2782");

            _odbIdList = new List<string>();
            _odbIdList.Add("PID_277C");
            _odbIdList.Add("PID_277D");
            _odbIdList.Add("PID_277E");
            _odbIdList.Add("PID_277F");
            _odbIdList.Add("PID_2780");
            _odbIdList.Add("PID_2781");

            _statSerialNum = null;
        }

        public bool NeedToFilter(string serialNum)
        {
            ////这个函数是一个过滤函数，当手机获得ADB接口后，会有两个连接请求，一个是ADB调试接口的，一个是ODB调试接口，由于ODB调试调试过程中会断开该请求而建立另外一个新的，所以在处理这个阶段的请求时，应该过滤掉，只在调试结束后，ADB设备被拔掉后再连接的时候，才需要处理 
            if (string.IsNullOrEmpty(serialNum)) return false;
            var idString = serialNum.ToUpper();//目前OPPO ROM中的ADB pid是大写的，这里预防一下
            // A token counts only if its first occurrence starts after index 0 and before
            // removedIndex (25). For example, a token at index 4 matches, but one at index 0 or 30
            // does not.
            return _adbIdList.Any(item => (idString.Contains(item) && idString.IndexOf(item, StringComparison.Ordinal) > 0 && idString.IndexOf(item, StringComparison.Ordinal) < removedIndex));
        }

        public void StatOdbDeviceConnect(string serial, bool isOdb)
        {//LANBETEC ROM中，手机同时存在ADB接口于ODB的开启状态时，会出先两个手机设备，这个方法的处理规则如下：
            ////1. 这里的接口，只练习Assistant存在同时的状态，手机ODB 连接或ADB连接都会触发
            ////2. 会判断是否同一个手机，如果是同一个手机，则认为之前的可能是无效的连接
            ////3. 手机连接，记录连接状态，如果后面再接收到消息，如果是同一台手机信息，并且是ADB设备，则认为是手机ADB状态的真正连接
            ////4. 如果是非同一台手机，则认为之前的信息不真正的连接状态，重新记录为手机连接
            if (string.IsNullOrEmpty(serial)) return;
            // ODB-only serials return here without being reported and without changing
            // _statSerialNum.
            if (OnlyOdbDevice(serial)) return;
            // The lock object is static, so every instance shares it, even though _statSerialNum
            // belongs to each instance.
            lock (_statSerialLock)
            {
                if (string.IsNullOrEmpty(_statSerialNum))
                {
                    _statSerialNum = serial;
                    Statis.ModuleInterface.Action(10026, 1, 0, isOdb ? "ODB" : "ADB", serial);
                }
                else 
                {
                    // An identical serial also passes IsSameModelDevice below, so it is reported
                    // here and again there, and the stored serial is then cleared.
                    if (string.Compare(_statSerialNum, serial, StringComparison.Ordinal) == 0)
                    {//若两条信息的serialNumber一致，则这条信息是后面重新建立连接的请求信息
                        Statis.ModuleInterface.Action(10026, 1, 0, isOdb ? "ODB" : "ADB", serial);
                    }
                    if (IsSameModelDevice(_statSerialNum, serial))
                    {
                        Statis.ModuleInterface.Action(10026, 1, 0, isOdb ? "ODB" : "ADB", serial);
                        // With the stored serial cleared, the next call takes the first-connection
                        // branch and records its serial afresh.
                        _statSerialNum = null;//统计过重置一次，若多个手机快速切换时会出现一次漏统计的现象
                    }
                    else
                    {
                        _statSerialNum = serial;
                        Statis.ModuleInterface.Action(10026, 1, 0, isOdb ? "ODB" : "ADB", serial);
                    }
                }
            }
        }

        private bool IsSameDevice(string serial1, string serial2)
        {
            // Only the text from index 32 onward is compared, and Substring throws for a serial
            // shorter than 32 characters.
            var s1 = serial1.Substring(separateLen);
            var s2 = serial2.Substring(separateLen);
            if (string.Compare(s1, s2, StringComparison.Ordinal) == 0) return true;
            return false;
        }

        /// <summary>
        /// 判断连接的两台手机的modelserialnumber是否一致，3.6.5需求
        /// </summary>
        /// <param name="serial1"></param>
        /// <param name="serial2"></param>
        /// <returns></returns>
        private bool IsSameModelDevice(string serial1, string serial2)
        {
            // Remove throws ArgumentOutOfRangeException for strings shorter than 31 characters.
            // Two serials that differ only in characters 25 through 30 compare as equal.
            var s1 = serial1.Remove(removedIndex, removedCount);//通过删除DEVICEITEMS或者DeviceItems字符串来获取真实的ModelSerialNum
            var s2 = serial2.Remove(removedIndex, removedCount);
            if (string.CompareOrdinal(s1, s2) == 0) return true;
            return false;
        }

        private bool OnlyOdbDevice(string serialNum)
        {
            if (string.IsNullOrEmpty(serialNum)) return false;
            var idString = serialNum.ToUpper();
            // Uses the same position rule as NeedToFilter, but checks the ODB token list.
            return _odbIdList.Any(item => (idString.Contains(item) && idString.IndexOf(item, StringComparison.Ordinal) > 0 && idString.IndexOf(item, StringComparison.Ordinal) < removedIndex));
        }

        private static readonly object _statSerialLock = new object();
        
        const int separateLen = 32;
        private const int removedIndex = 25;
        private const int removedCount = 6;

        private List<string> _adbIdList;
        private List<string> _odbIdList;
        /// <summary>
        /// Null or empty means no serial is pending, so the next counted connection is treated as
        /// the first.
        /// </summary>
        private string _statSerialNum;//可能是因为调试程序导致的统计准确性问题，这里需要记录之前保存的serialNum,以便过滤掉它,
    }
}
