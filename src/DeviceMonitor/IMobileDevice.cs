namespace Elvidor.DeviceMonitor
{
    /// <summary>
    /// Represents a mobile phone connected to the computer.
    /// </summary>
    public interface IMobileDevice
    {
        /// <summary>
        /// Gets the brand of the mobile
        /// </summary>
        string Brand { get; }

        /// <summary>
        /// Gets the model of the phone
        /// </summary>
        string Model { get; }

        /// <summary>
        /// Gets the device instance ID.
        /// For USB device, returns the PNP device instance id.
        /// For wireless device, returns wireless device id.
        /// </summary>
        string InstanceId { get; }

        /// <summary>
        /// Gets the device compatible id.
        /// </summary>
        string CompatiableId { get; }

        /// <summary>
        /// 设备路径, 唯一标识该设备
        /// </summary>
        string DevicePath { get; }

        /// <summary>
        /// 判断手机设备是否为复合设备
        /// </summary>
        bool IsCompositeDevice { get; }

        /// <summary>
        /// Is USB Debug Mode TurnOn or not
        /// </summary>
        bool IsTurnOnUsbDebug { get; }

        /// <summary>
        /// Is USB Driver of this device avaliable.
        /// </summary>
        bool IsDriverAvaliable { get; }

        /// <summary>
        /// Is the device has an odb interface
        /// </summary>
        bool IsHasOdb { get; }
    }
}
