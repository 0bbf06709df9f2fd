using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using log4net;

namespace Elvidor.Sockets
{
    /// <summary>
    /// TCP client socket that sends and receives whole packets (exact byte counts) within a timeout.
    /// The calls return 0 on success, one of the ERR_* codes, or a Winsock error code; a negative timeout waits forever.
    /// </summary>
    public class PacketedSocket : IDisposable
    {
        public const int ERR_REMOTECLOSED = -1;  // the peer closed (or reset) the connection
        public const int ERR_TIMEOUT = -2;
        public const int ERR_INTERRUPTED = -3;   // the socket was closed locally while waiting

        private const int kPollSliceMs = 200;
        private static readonly ILog Log = LogManager.GetLogger(typeof(PacketedSocket));

        // Sockets opened between Initialize() and Cleanup(); Cleanup() closes those still open.
        private static readonly HashSet<PacketedSocket> s_openSockets = new HashSet<PacketedSocket>();
        private static bool s_initialized;

        private Socket _socket;
        private volatile bool _closed;

        public PacketedSocket()
        {
        }

        protected PacketedSocket(Socket connected)
        {
            _socket = connected;
            _socket.Blocking = false;
            Register();
        }

        public static void Initialize()
        {
            lock (s_openSockets)
            {
                s_initialized = true;
            }
        }

        public static void Cleanup()
        {
            List<PacketedSocket> open;
            lock (s_openSockets)
            {
                s_initialized = false;
                open = new List<PacketedSocket>(s_openSockets);
            }
            foreach (PacketedSocket socket in open)
            {
                socket.Close();
            }
        }

        public bool Connect(string ip, int port)
        {
            lock (s_openSockets)
            {
                if (!s_initialized)
                {
                    Log.Error("Connect before Initialize (or after Cleanup).");
                    return false;
                }
            }
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.NoDelay = true;
                socket.Connect(ip, port);
                socket.Blocking = false;
            }
            catch (SocketException e)
            {
                Log.ErrorFormat("Connect {0}:{1} failed. {2}", ip, port, e.SocketErrorCode);
                socket.Close();
                return false;
            }
            _socket = socket;
            Register();
            return true;
        }

        public int Send2(byte[] buffer, int offset, int count, int timeout, ref int bytesSent)
        {
            bytesSent = 0;
            Stopwatch watch = Stopwatch.StartNew();
            while (bytesSent < count)
            {
                int err = Wait(SelectMode.SelectWrite, timeout, watch);
                if (err != 0)
                    return err;
                SocketError error;
                int n = Transfer(true, buffer, offset + bytesSent, count - bytesSent, out error);
                if (error == SocketError.WouldBlock)
                    continue;
                if (error != SocketError.Success)
                    return ToErrorCode(error);
                bytesSent += n;
            }
            return 0;
        }

        public int Receive2(byte[] buffer, int offset, int count, int timeout, ref int bytesReceived)
        {
            bytesReceived = 0;
            Stopwatch watch = Stopwatch.StartNew();
            while (bytesReceived < count)
            {
                int n;
                int err = ReceiveSome(buffer, offset + bytesReceived, count - bytesReceived, timeout, watch, out n);
                if (err != 0)
                    return err;
                bytesReceived += n;
            }
            return 0;
        }

        public void Close()
        {
            _closed = true;
            lock (s_openSockets)
            {
                s_openSockets.Remove(this);
            }
            if (_socket != null)
                _socket.Close();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Waits for data and receives at most count bytes (at least one).
        /// </summary>
        protected int ReceiveSome(byte[] buffer, int offset, int count, int timeout, Stopwatch watch, out int received)
        {
            received = 0;
            while (true)
            {
                int err = Wait(SelectMode.SelectRead, timeout, watch);
                if (err != 0)
                    return err;
                SocketError error;
                received = Transfer(false, buffer, offset, count, out error);
                if (error == SocketError.WouldBlock)
                    continue;
                if (error != SocketError.Success)
                    return ToErrorCode(error);
                return received == 0 ? ERR_REMOTECLOSED : 0;
            }
        }

        private int Transfer(bool send, byte[] buffer, int offset, int count, out SocketError error)
        {
            try
            {
                return send
                    ? _socket.Send(buffer, offset, count, SocketFlags.None, out error)
                    : _socket.Receive(buffer, offset, count, SocketFlags.None, out error);
            }
            catch (ObjectDisposedException)
            {
                error = SocketError.Interrupted;
                return 0;
            }
        }

        // Polls in short slices so that a Close() from another thread ends the wait.
        private int Wait(SelectMode mode, int timeout, Stopwatch watch)
        {
            while (true)
            {
                if (_closed || _socket == null)
                    return ERR_INTERRUPTED;
                int slice = kPollSliceMs;
                if (timeout >= 0)
                {
                    long left = timeout - watch.ElapsedMilliseconds;
                    if (left <= 0)
                        return ERR_TIMEOUT;
                    slice = (int)Math.Min(left, kPollSliceMs);
                }
                try
                {
                    if (_socket.Poll(slice * 1000, mode))
                        return 0;
                }
                catch (ObjectDisposedException)
                {
                    return ERR_INTERRUPTED;
                }
                catch (SocketException e)
                {
                    return ToErrorCode(e.SocketErrorCode);
                }
            }
        }

        private int ToErrorCode(SocketError error)
        {
            if (_closed || error == SocketError.Interrupted || error == SocketError.OperationAborted)
                return ERR_INTERRUPTED;
            if (error == SocketError.ConnectionReset)
                return ERR_REMOTECLOSED;
            return (int)error;
        }

        private void Register()
        {
            lock (s_openSockets)
            {
                s_openSockets.Add(this);
            }
        }
    }
}
