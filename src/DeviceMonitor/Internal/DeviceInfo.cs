/*
 * Carries one device's identifiers, driver state and model as a mutable record whose public
 * properties callers fill in after construction.
 */
namespace Elvidor.DeviceMonitor.Internal
{
    class DeviceInfo
    {
        public string HardwareId { get; set; }
        public string DeviceClass { get; set; }
        public string InstanceId { get; set; }
        public string CompatiableId { get; set; }
        public string ParentInstanceId { get; set; }
        public DevUsbModel DeviceModel { get; set; }
        public bool IsDriverOk { get; set; }

        /// <summary>
        /// Identifier strings start null, so readers must check them before use; IsDriverOk starts
        /// true and DeviceModel starts as ModelUnknow until a caller sets otherwise.
        /// </summary>
        public DeviceInfo()
        {
            HardwareId = null;
            DeviceClass = null;
            InstanceId = null;
            CompatiableId = null;
            ParentInstanceId = null;
            IsDriverOk = true;
            DeviceModel = DevUsbModel.ModelUnknow;
        }
    }
}
