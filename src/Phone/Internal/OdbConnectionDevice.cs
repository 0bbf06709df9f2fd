/*
 * Represents a device seen over ODB. It always starts in OdbOnline with ConnectionState Ready, so
 * the inherited OpenConnection uses the ODB component.
 */
using System;
using Elvidor.Sockets;

namespace Elvidor.Phone.Internal
{
    public class OdbConnectionDevice : AdbConnectionDeviceBase
    {
        public OdbConnectionDevice(ConnectionDeviceManager dm, String serialnumber)
            : base(dm)
        {
            DeviceState = ConnDeviceState.OdbOnline;
            Serial = serialnumber;

            ConnectionState = Elvidor.Phone.ConnectionState.Ready;
            CurrentConnection = null;
        }
    }
}
