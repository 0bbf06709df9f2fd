/*
 * Holds fixed USB compatible-ID strings, each pairing a class code with a subclass code, as named
 * static values that other code can compare device ID strings against.
 */
namespace Elvidor.DeviceMonitor.Internal
{
    class DeviceCompatiableType
    {
        /// <summary>
        /// Each doubled backslash in the source becomes a single backslash in the stored string;
        /// being static readonly rather than const, the values are read at run time, not copied
        /// into callers.
        /// </summary>
        public static readonly string RemovableDevice_Composite = "USB\\DEVCLASS_00&SUBCLASS_00";
        public static readonly string RemovableDevice_Adb = "USB\\CLASS_FF&SUBCLASS_42";
        public static readonly string RemovableDevice_ODB = "USB\\CLASS_FF&SUBCLASS_45";
        public static readonly string RemovableDevice_UStorage = "USB\\CLASS_08&SUBCLASS_06";
        public static readonly string RemovableDevice_MTP = "USB\\CLASS_FF&SUBCLASS_FF";
        public static readonly string RemovableDevice_PTP = "USB\\CLASS_06&SUBCLASS_01";
        public static readonly string RemovableDevice_UsbModem = "USB\\CLASS_02&SUBCLASS_02";
        public static readonly string RemovableDevice_Binding = "USB\\CLASS_E0&SUBCLASS_01";
        public static readonly string RemovableDevice_Other = "USB\\CLASS_FF&SUBCLASS_F0";
    }
}
