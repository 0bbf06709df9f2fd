using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using log4net;

namespace Elvidor.Sockets
{
    /// <summary>
    /// 按整包（确切的字节数）在超时内收发的TCP客户端socket。
    /// 各调用成功返回0，否则返回某个ERR_*错误码或Winsock错误码；超时为负数时一直等待。
    /// </summary>
    public class PacketedSocket : IDisposable
    {
        public const int ERR_REMOTECLOSED = -1;  // 对方关闭（或重置）了连接
        public const int ERR_TIMEOUT = -2;
        public const int ERR_INTERRUPTED = -3;   // 等待中本地关闭了socket

        private const int kPollSliceMs = 200;
        private readonly ILog _logger = LogManager.GetLogger("ConnectionModule");

        // Initialize()与Cleanup()之间打开的socket；Cleanup()关闭其中仍打开的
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
                    _logger.Error("Connect before Initialize (or after Cleanup).");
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
                _logger.ErrorFormat("Connect {0}:{1} failed. {2}", ip, port, e.SocketErrorCode);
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
        /// 等待数据，最多接收count字节（至少一个）。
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

        // 分成小段轮询，别的线程调用Close()时能结束等待。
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
