using System;

namespace Elvidor.DeviceMonitor
{
    /// <summary>
    /// define the event of device monitoring
    /// </summary>
    public interface IDeviceMonitorModel
    {
        event Action DetectingDevice;
        event Action DetectingDeviceTimeout;
        /// <summary>
        /// Handlers receive an int code along with the device on each change.
        /// </summary>
        event Action<int, IMobileDevice> DeviceMonitorChanged;
    }
}
