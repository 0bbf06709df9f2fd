using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using Elvidor.Sockets;
using Elvidor.Wifi;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Wi-Fi connection service. The phone app connects to the PC on IpHelper's port (the address shown to the user)
    /// and announces itself with 49/16: str serial, str brand, str model, int port of its service; the PC answers
    /// with str "OK" and raises WifiNotify. The phone's service is then reached on the announced address and port,
    /// as the forwarded port is over USB.
    /// </summary>
    public class WifiServicer
    {
        private const byte kModuleConnect = 49;
        private const byte kCommandAssert = 0;
        private const byte kCommandAnnounce = 16;
        private const byte kModuleSystem = 19;
        private const byte kCommandSystemInfo = 16;
        private const int kTimeout = 5000;
        private const int kMaxPayloadSize = 4096;

        private static readonly ILog Log = LogManager.GetLogger(typeof(WifiServicer));

        private readonly object _lock = new object();
        private TcpListener _listener;
        private string _phoneIp;
        private int _phonePort;

        public static WifiServicer Instance
        {
            get { return Singleton<WifiServicer>.UniqueInstance; }
        }

        public event EventHandler<WifiEventArgs> WifiNotify;

        public void WifiStart()
        {
            lock (_lock)
            {
                if (_listener != null)
                    return;
                if (IpHelper.Instance.Port == 0)
                    IpHelper.Instance.Update();
                TcpListener listener = new TcpListener(IPAddress.Any, IpHelper.Instance.Port);
                listener.Start();
                _listener = listener;
                new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "WifiServicer" }.Start();
            }
        }

        /// <summary>
        /// 在 IpHelper 当前的端口（Wi-Fi 窗口显示给用户的端口）上重新监听。
        /// </summary>
        public void StartListen()
        {
            WifiStop();
            WifiStart();
        }

        public void WifiStop()
        {
            lock (_lock)
            {
                if (_listener == null)
                    return;
                _listener.Stop();
                _listener = null;
            }
        }

        /// <summary>
        /// Opens the long connection to the last announced phone and checks its service (49/0 answers "OK").
        /// </summary>
        public EventSocket ConnectAssert(out string failMessage)
        {
            EventSocket socket = Open(out failMessage);
            if (socket == null)
                return null;
            byte[] payload = Request(socket, kModuleConnect, kCommandAssert, out failMessage);
            if (payload != null)
            {
                using (ProtocalStream ps = new ProtocalStream())
                {
                    ps.WriteRaw(payload, 0, payload.Length);
                    if (ps.ReadString() == "OK")
                        return socket;
                }
                failMessage = "ConnectAssert failed. Received string is not OK";
            }
            socket.Dispose();
            return null;
        }

        public bool ReadSystemInfo(out string androidVersion, out string imei, out string fireVersion, out bool singlePartition, out string failMessage)
        {
            androidVersion = null;
            imei = null;
            fireVersion = null;
            singlePartition = false;
            EventSocket socket = Open(out failMessage);
            if (socket == null)
                return false;
            byte[] payload;
            using (socket)
            {
                payload = Request(socket, kModuleSystem, kCommandSystemInfo, out failMessage);
            }
            if (payload == null)
                return false;
            using (ProtocalStream ps = new ProtocalStream())
            {
                ps.WriteRaw(payload, 0, payload.Length);
                androidVersion = ps.ReadString();
                ps.ReadString();  // screen resolution
                imei = ps.ReadString();
                ps.ReadString();  // model name
                fireVersion = ps.ReadString();
                ps.ReadString();  // SIM status
                singlePartition = ps.ReadBool();
            }
            return true;
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                Socket accepted;
                try
                {
                    accepted = listener.AcceptSocket();
                }
                catch (SocketException)
                {
                    return;  // WifiStop
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                using (EventSocket socket = new EventSocket(accepted))
                {
                    try
                    {
                        ReadAnnouncement(socket, ((IPEndPoint)accepted.RemoteEndPoint).Address.ToString());
                    }
                    catch (EndOfStreamException e)
                    {
                        Log.Error("Bad announcement. " + e.Message);
                    }
                }
            }
        }

        private void ReadAnnouncement(EventSocket socket, string phoneIp)
        {
            int count = 0;
            byte[] header = new byte[ProtocalStream.HEADERSIZE];
            if (socket.Receive2(header, 0, header.Length, kTimeout, ref count) != 0)
                return;
            ProtocalHeader request = new ProtocalHeader(header);
            if (!request.CheckModule(kModuleConnect, Log) || !request.CheckCommand(kCommandAnnounce, Log)
                || request.PayloadLength <= 0 || request.PayloadLength > kMaxPayloadSize)
                return;
            byte[] payload = new byte[request.PayloadLength];
            if (socket.Receive2(payload, 0, payload.Length, kTimeout, ref count) != 0)
                return;

            string serial, brand, model;
            int port;
            using (ProtocalStream ps = new ProtocalStream())
            {
                ps.WriteRaw(payload, 0, payload.Length);
                serial = ps.ReadString();
                brand = ps.ReadString();
                model = ps.ReadString();
                port = ps.ReadInt();
            }
            byte[] reply;
            using (ProtocalStream ps = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = kModuleConnect, CommandId = kCommandAnnounce, RecordCount = 1 }.WriteToProtocalStream(ps);
                ps.WriteString("OK");
                ps.RewritePayloadLength();
                reply = ps.ReadRaw();
            }
            socket.Send2(reply, 0, reply.Length, kTimeout, ref count);

            lock (_lock)
            {
                _phoneIp = phoneIp;
                _phonePort = port;
            }
            Log.InfoFormat("Phone announced: serial={0}, brand={1}, model={2}, address={3}:{4}", serial, brand, model, phoneIp, port);
            EventHandler<WifiEventArgs> handler = WifiNotify;
            if (handler != null)
                handler(this, new WifiEventArgs(serial, brand, model, phoneIp, port));
        }

        private EventSocket Open(out string failMessage)
        {
            string ip;
            int port;
            lock (_lock)
            {
                ip = _phoneIp;
                port = _phonePort;
            }
            failMessage = null;
            EventSocket socket = new EventSocket();
            if (ip != null && socket.Connect(ip, port))
                return socket;
            failMessage = "EventSocket Connect failed.";
            socket.Dispose();
            return null;
        }

        // Sends a header-only request and returns the payload of the reply (null on failure).
        private byte[] Request(EventSocket socket, byte module, byte command, out string failMessage)
        {
            failMessage = null;
            int count = 0;
            byte[] request;
            using (ProtocalStream ps = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = module, CommandId = command }.WriteToProtocalStream(ps);
                request = ps.ReadRaw();
            }
            byte[] header = new byte[ProtocalStream.HEADERSIZE];
            int err = socket.Send2(request, 0, request.Length, kTimeout, ref count);
            if (err == 0)
                err = socket.Receive2(header, 0, header.Length, kTimeout, ref count);
            if (err != 0)
            {
                failMessage = "EventSocket failed. " + err;
                return null;
            }
            ProtocalHeader reply = new ProtocalHeader(header);
            if (!reply.CheckModule(module, Log) || !reply.CheckCommand(command, Log)
                || reply.PayloadLength <= 0 || reply.PayloadLength > kMaxPayloadSize)
            {
                failMessage = "Unexpected reply " + reply.ModuleId + "/" + reply.CommandId + ", length " + reply.TotalLength;
                return null;
            }
            byte[] payload = new byte[reply.PayloadLength];
            err = socket.Receive2(payload, 0, payload.Length, kTimeout, ref count);
            if (err != 0)
            {
                failMessage = "EventSocket Receive2 failed. " + err;
                return null;
            }
            return payload;
        }
    }
}
