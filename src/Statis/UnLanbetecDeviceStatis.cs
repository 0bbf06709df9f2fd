/*
 * Decides whether a device state seen over ADB should be reported as event 10008 with the device
 * serial. A Device state is reported on every call. OpenFailed and AuthRequest are reported only
 * when the instance moves into them from a different state, and None clears that memory.
 */
using Elvidor.Phone.Internal;
using System;

namespace Elvidor.Statis
{
    public class UnLanbetecDeviceStatis
    {
        /// <summary>
        /// The lock is static, so calls through every instance are serialized. The remembered
        /// state, however, belongs to each instance.
        /// </summary>
        private static readonly object _statLock = new object();

        /// <summary>
        /// The failure state last reported. Device here means no failure state is remembered.
        /// </summary>
        private AdbDeviceModel _tempDeviceModel;

        public UnLanbetecDeviceStatis()
        {
            _tempDeviceModel = AdbDeviceModel.Device;
        }

        /// <summary>
        /// Returns true only when an event was sent. For example, the sequence OpenFailed,
        /// OpenFailed, None, OpenFailed returns true, false, false, true.
        /// </summary>
        public bool StatUnLanbetecDevice(string serial, AdbDeviceModel deviceModel)
        {
            lock (_statLock)
            {
                bool ret = false;

                if (AdbDeviceModel.Device == deviceModel)
                {
                    ModuleInterface.Action(10008, 1, 0, "非OPPO", serial);
                    ret = true;
                }
                else if (AdbDeviceModel.OpenFailed == deviceModel)
                {
                    if (AdbDeviceModel.OpenFailed != _tempDeviceModel)
                    {
                        ModuleInterface.Action(10008, 1, 0, "非OPPO", serial);
                        _tempDeviceModel = AdbDeviceModel.OpenFailed;
                        ret = true;
                    }
                }
                else if (AdbDeviceModel.AuthRequest == deviceModel)
                {
                    if (AdbDeviceModel.AuthRequest != _tempDeviceModel)
                    {
                        ModuleInterface.Action(10008, 1, 0, "非OPPO", serial);
                        _tempDeviceModel = AdbDeviceModel.AuthRequest;
                        ret = true;
                    }
                }
                else if (AdbDeviceModel.None == deviceModel)
                {
                    // Resetting to Device lets the next OpenFailed or AuthRequest be reported
                    // again.
                    _tempDeviceModel = AdbDeviceModel.Device;
                }
                return ret;
            }
        }
    }
}
