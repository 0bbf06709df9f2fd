using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using Elvidor.Sockets;
using Elvidor.Wifi;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Wi-Fi连接服务。手机上的应用连到PC上IpHelper的端口（即显示给用户的地址），
    /// 用49/16报告自己：str序列号、str品牌、str型号、int服务端口；PC回复str "OK"并发出WifiNotify。
    /// 之后经报告的地址和端口访问手机的服务，如同USB时访问转发的端口。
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

        private readonly ILog _logger = LogManager.GetLogger("ConnectionModule");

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
        /// 打开到最近报告的手机的长连接，并检查其服务（49/0应答"OK"）。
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
                ps.ReadString();  // 屏幕分辨率
                imei = ps.ReadString();
                ps.ReadString();  // 型号名称
                fireVersion = ps.ReadString();
                ps.ReadString();  // SIM卡状态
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
                    return;  // WifiStop停止了监听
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
                    catch (Exception e)
                    {
                        _logger.Error("Bad announcement. " + e.Message);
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
            if (!request.CheckModule(kModuleConnect, _logger) || !request.CheckCommand(kCommandAnnounce, _logger)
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
            _logger.InfoFormat("Phone announced: serial={0}, brand={1}, model={2}, address={3}:{4}", serial, brand, model, phoneIp, port);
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

        // 发送只有包头的请求，返回应答的负载（失败时为null）。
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
            if (!reply.CheckModule(module, _logger) || !reply.CheckCommand(command, _logger)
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
