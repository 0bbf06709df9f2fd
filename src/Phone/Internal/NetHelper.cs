/*
 * Finds a TCP port that is free at the moment of the call by binding a socket to port 0 so the
 * system picks one, reading that port back and closing the socket; a failed bind returns 0.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Net;
using System.Net.Sockets;

namespace Elvidor.Phone.Internal
{
    static class NetHelper
    {
        public static int GetFreePort()
        {
            int port = 0;

            IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                sock.Bind(endPoint);
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                IPEndPoint localEndPoint = sock.LocalEndPoint as IPEndPoint;
                port = localEndPoint.Port;
            }
            catch (SocketException)
            {
                port = 0;
            }
            finally
            {
                sock.Dispose();
            }

            return port;
        }
    }
}
