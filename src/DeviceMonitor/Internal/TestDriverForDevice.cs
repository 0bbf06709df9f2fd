/*
 * Reads a device node's status word through WinDevice.GetDeviceNodeStatus and turns it into a
 * DevDriverStatus, logging every set bit under the DN_ name the code gives it. Only four bits
 * change the result, and they are checked in ascending order, so a later match overrides an
 * earlier one. Bit 0x2 gives Avaliable, 0x400 gives Problem, 0x400000 gives Bad and 0x20000000
 * gives Loading. If none of these bits is set, or the call does not return CR_SUCCESS, the result
 * stays DevDriverStatus_Unkonw. The problem code is fetched alongside the status, but only the
 * status word decides the result.
 */
using System;
using log4net;

namespace Elvidor.DeviceMonitor.Internal
{
    /// <summary>
    /// 通过cfgmgr32.h的接口检测手机是否安装了Driver
    /// </summary>
    class TestDriverForDevice
    {
        /// <summary>
        /// Created per instance in the constructor under the "DriverModule" logger name.
        /// </summary>
        private ILog _logger = null;

        public TestDriverForDevice()
        {
            _logger = log4net.LogManager.GetLogger("DriverModule");
        }

        /// <summary>
        /// As an example, status 0x0180200A has bits 0x2, 0x8, 0x2000, 0x800000 and 0x1000000 set,
        /// which gives Avaliable. Status 0x00000402 first sets Avaliable, and then 0x400 replaces
        /// it with Problem.
        /// </summary>
        public DevDriverStatus TestDriverStatus(NativeMethods.SP_DEVINFO_DATA devInfData)
        {
            UInt32 statusBuf = 0;
            UInt32 problemBuf = 0;
            UInt32 retVal = 0;
            DevDriverStatus retDriverSatatus = DevDriverStatus.DevDriverStatus_Unkonw;
            UInt64 tmp64 = 0;
            retVal = WinDevice.GetDeviceNodeStatus(devInfData, ref statusBuf, ref problemBuf);
            // The status word is logged before the return code is checked, so it is logged even
            // when the call fails.
            string debugInfo = string.Format("TestDriverForDevice::Device statue code is 0x{0:X8}",statusBuf);
            _logger.Info(debugInfo);
            // The bits are examined only when the call returns CR_SUCCESS.
            if (WinDeviceBase.CR_SUCCESS == retVal)
            {
                // statusBuf is widened to the 64-bit type of tmp64 for each mask test, so the top
                // mask, 0x80000000, is compared without sign trouble.
                tmp64 = 0x00000001;
                if (tmp64 == (statusBuf & tmp64))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_ROOT_ENUMERATED");
                }

                tmp64 = 0x00000002;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    retDriverSatatus = DevDriverStatus.DevDriverStatus_Avaliable;
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_DRIVER_LOADED");
                }

                tmp64 = 0x00000004;
                if (tmp64 == (statusBuf & tmp64))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_ENUM_LOADED");
                }

                tmp64 = 0x00000008;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_STARTED");
                }

                tmp64 = 0x00000010;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_MANUAL");
                }

                tmp64 = 0x00000020;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_NEED_TO_ENUM");
                }

                tmp64 = 0x00000040;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_NOT_FIRST_TIME");
                }

                tmp64 = 0x00000080;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_HARDWARE_ENUM");
                }

                tmp64 = 0x00000100;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_LIAR");
                }

                tmp64 = 0x00000200;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_HAS_MARK");
                }

                tmp64 = 0x00000400;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    // A problem flag overrides Avaliable even when the driver-loaded bit is also
                    // set.
                    retDriverSatatus = DevDriverStatus.DevDriverStatus_Problem;
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_HAS_PROBLEM");
                }

                tmp64 = 0x00000800;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_FILTERED");
                }

                tmp64 = 0x00001000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_MOVED");
                }

                tmp64 = 0x00002000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_DISABLEABLE");
                }

                tmp64 = 0x00004000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_REMOVABLE");
                }

                tmp64 = 0x00008000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_PRIVATE_PROBLEM");
                }

                tmp64 = 0x00010000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_MF_PARENT");
                }

                tmp64 = 0x00020000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_MF_CHILD");
                }

                tmp64 = 0x00040000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_WILL_BE_REMOVED");
                }

                tmp64 = 0x00080000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_NOT_FIRST_TIMEE");
                }

                tmp64 = 0x00100000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_STOP_FREE_RES");
                }

                tmp64 = 0x00200000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_REBAL_CANDIDATE");
                }

                tmp64 = 0x00400000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    // This check comes after the 0x400 check, so a status with both bits set ends
                    // up Bad.
                    retDriverSatatus = DevDriverStatus.DevDriverStatus_Bad;
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_BAD_PARTIAL");
                }

                tmp64 = 0x00800000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_NT_ENUMERATOR");
                }

                tmp64 = 0x01000000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_NT_DRIVER");
                }

                tmp64 = 0x02000000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_NEEDS_LOCKING");
                }

                tmp64 = 0x04000000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_ARM_WAKEUP");
                }

                tmp64 = 0x08000000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_APM_ENUMERATOR");
                }

                tmp64 = 0x10000000;
                if (tmp64 == ((statusBuf & tmp64)))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_APM_DRIVER");
                }

                tmp64 = 0x20000000;
                if (tmp64 == (statusBuf & tmp64))
                {
                    // This is the last check that changes the result, so Loading wins over every
                    // other outcome when this bit is set.
                    retDriverSatatus = DevDriverStatus.DevDriverStatus_Loading;
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_SILENT_INSTALL");
                }

                tmp64 = 0x40000000;
                if (tmp64 == (statusBuf & tmp64))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_NO_SHOW_IN_DM");
                }

                tmp64 = 0x80000000;
                if (tmp64 == (statusBuf & tmp64))
                {
                    _logger.Info("TestDriverForDevice::DeviceNodeState == DN_BOOT_LOG_PROB");
                }

            }
            else
            {
                // The result stays DevDriverStatus_Unkonw on this path.
                _logger.Info("TestDriverForDevice::Call GetDeviceNodeStatus failed.");
            }
            return retDriverSatatus;
        }

    }
}
