/*
 * Represents a device seen over ADB. It starts in the state the caller passes, with no connection
 * and ConnectionState Ready, and connects through the inherited OpenConnection.
 */
using System;
using Elvidor.Sockets;

namespace Elvidor.Phone.Internal
{
    public class AdbConnectionDevice : AdbConnectionDeviceBase
    {
        public AdbConnectionDevice(ConnectionDeviceManager dm, ConnDeviceState state, String serialnumber)
            : base(dm)
        {
            DeviceState = state;
            Serial = serialnumber;

            ConnectionState = Elvidor.Phone.ConnectionState.Ready;
            CurrentConnection = null;
        }

        /// <summary>
        /// Sets AdbOnline under the manager lock whatever the current state is.
        /// </summary>
        public void ChangeFromAuthRequestToOnline()
        {
            lock (DeviceManager)
            {
                DeviceState = ConnDeviceState.AdbOnline;
            }
        }
    }
}
