/*
 * Holds the state every phone connection device shares: serial, device state, connection state,
 * the current connection and the phone configuration. Subclasses set these values and do the
 * connecting and cancelling. The connection type is worked out from the device state each time it
 * is read. ConnectionBroken clears the connection while holding a lock on the owning manager, the
 * same object subclasses lock when they change ConnectionState.
 */
using System;
using Elvidor.Log;
using Elvidor.Phone.Internal;

namespace Elvidor.Phone
{
    public abstract class ConnectionDeviceAbstract
    {
        public abstract bool OpenConnection();

        public abstract void CancelConnecting();

        /// <summary>
        /// Filled from the phone by ReadSystemInfo during OpenConnection. Because this is a struct,
        /// PhoneConfig hands callers a copy.
        /// </summary>
        public struct DeviceConfig
        {
            public string AndroidVersion;
            public string ScreenResolution;
            public string Imei;
            public string ModelName;
            public string FireVersion;
            public string SimStatus;
            public bool IsSinglePartition;
            public string CPU;
            public string Memory;
            public string Storage;
            public string Battery;
            public string ColorOS;
            public string Baseband;
            public string Kernel;
        }

        public DeviceConfig PhoneConfig { get; protected set; }

        public ConnectionDeviceManager DeviceManager { get; private set; }

        public log4net.ILog Logger { get; private set; }

        public ConnDeviceState DeviceState { get; protected set; }

        /// <summary>
        /// Worked out from DeviceState on every read: AdbOnline and AdbAuthRequest both give
        /// CT_ADB, OdbOnline gives CT_ODB, WifiRecognized gives CT_WIFI, and any other state gives
        /// CT_UNKNOWN.
        /// </summary>
        public ConnectionType ConnType
        {
            get
            {
                if (DeviceState == ConnDeviceState.AdbOnline || DeviceState == ConnDeviceState.AdbAuthRequest)
                    return ConnectionType.CT_ADB;
                else if (DeviceState == ConnDeviceState.OdbOnline)
                    return ConnectionType.CT_ODB;
                else if (DeviceState == ConnDeviceState.WifiRecognized)
                    return ConnectionType.CT_WIFI;

                return ConnectionType.CT_UNKNOWN;
            }
        }

        public bool IsAdbLanbetecVid
        {
            get
            {
                if (DeviceState == ConnDeviceState.AdbOnline || DeviceState == ConnDeviceState.AdbAuthRequest)
                {
                    if (!string.IsNullOrEmpty(Serial))
                    {
                        // True only in an ADB state when the lower-cased serial contains
                        // "vid_22d9" somewhere after its first character; a null or empty serial
                        // gives false.
                        return Serial.ToLower().IndexOf("vid_22d9") > 0;
                    }
                }
                return false;
            }
        }

        public string Serial { get; protected set; }

        public ConnectionState ConnectionState { get; protected set; }

        public IPhoneConnection CurrentConnection { get; protected set; }

        /// <summary>
        /// 对应的机器连接已经因为对方设备的原因中断
        /// </summary>
        public void ConnectionBroken()
        {
            // Takes the manager lock that subclasses take for ConnectionState writes, so clearing
            // the connection does not interleave with those writes.
            lock (DeviceManager)
            {
                CurrentConnection = null;
                ConnectionState = ConnectionState.SoketBroken;
            }
        }

        public ConnectionDeviceAbstract(ConnectionDeviceManager dm)
        {
            DeviceManager = dm;

            Logger = Elvidor.Log.ModuleInterface.GetLogger("ConnectionModule");
        }
    }
}
