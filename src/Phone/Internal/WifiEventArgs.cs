/*
 * Carries one device's serial, brand, model, IP address and port as event data; the constructor is
 * the only place the five properties are set.
 */
using System;

namespace Elvidor.Phone.Internal
{
    public class WifiEventArgs : EventArgs
    {
        public WifiEventArgs(string serial, string brand, string model, string ipAddr, int port)
        {
            this.Serial = serial;
            this.Brand = brand;
            this.Model = model;
            this.IpAddr = ipAddr;
            this.Port = port;
        }

        public string Serial { get; private set; }
        public string Brand { get; private set; }
        public string Model { get; private set; }
        public string IpAddr { get; private set; }
        public int Port { get; private set; }
    }
}
