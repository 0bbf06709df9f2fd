// 替代：LANBETEC 手机（设备）及其上的服务应用 com.lanbetec.pcassistant（设备端口 tcp:8961）。
// 手机的数据在内存（PhoneData，由 seed.xml 初始化）和代表 SD 卡的文件夹里，写进去的东西可以再读出来。
// 只监听 127.0.0.1。
//
// 如何增加一个模块的处理：新建一个文件（如 stubs/Phone/Pim.cs），写
//
//     public partial class PhoneStandIn
//     {
//         [Command(3, 0x22)]                        // (模块, 命令)，可以写多个
//         private static void LoadContacts(Request r)
//         {
//             lock (r.Phone.Data) { ... }           // 数据在 r.Phone.Data，SD 卡文件用 r.Phone.MapPath(手机路径)
//             r.Reply(count, ps => { ... });        // 回复头部回显请求的模块和命令
//         }
//     }
//
// 启动时按 [Command] 特性收集 PhoneStandIn 的所有静态方法，不用改这个文件。请求的负载在 r.Payload
// （ProtocalStream，从头读起），r.Stream 是这条连接，可以连续回复多个包（r.Reply 多次）或收发裸数据（r.ReadRaw/r.WriteRaw）。
// 处理方法返回后，同一连接上继续读下一个请求，直到电脑关闭连接；抛出异常则关闭连接。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Elvidor.Phone.Internal;

namespace Elvidor.Stubs
{
    /// <summary>
    /// 标记处理某个 (模块, 命令) 请求的静态方法：static void X(Request r)。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(int module, int command)
        {
            Module = (byte)module;
            Command = (byte)command;
        }

        public byte Module { get; private set; }
        public byte Command { get; private set; }
    }

    /// <summary>
    /// 一个请求：头部、负载，以及用来回复的连接。
    /// </summary>
    public sealed class Request
    {
        internal Request(PhoneStandIn phone, Stream stream, byte module, byte command, int recordCount, ProtocalStream payload)
        {
            Phone = phone;
            Stream = stream;
            Module = module;
            Command = command;
            RecordCount = recordCount;
            Payload = payload;
        }

        public PhoneStandIn Phone { get; private set; }
        public Stream Stream { get; private set; }
        public byte Module { get; private set; }
        public byte Command { get; private set; }
        public int RecordCount { get; private set; }
        public ProtocalStream Payload { get; private set; }

        /// <summary>
        /// 回复一个包：头部回显请求的模块和命令，records 为记录数，write 写负载（可为 null）。
        /// </summary>
        public void Reply(int records, Action<ProtocalStream> write = null)
        {
            using (ProtocalStream ps = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = Module, CommandId = Command, RecordCount = records }.WriteToProtocalStream(ps);
                if (write != null)
                    write(ps);
                ps.RewritePayloadLength();
                WriteRaw(ps.ReadRaw());
            }
        }

        /// <summary>
        /// 恰好 count 个字节；连接先关闭则抛出 EndOfStreamException。
        /// </summary>
        public byte[] ReadRaw(int count)
        {
            return PhoneStandIn.ReadExactly(Stream, count);
        }

        public void WriteRaw(byte[] data)
        {
            Stream.Write(data, 0, data.Length);
            Stream.Flush();
        }
    }

    public partial class PhoneStandIn : IDisposable
    {
        public const string ServicePackage = "com.lanbetec.pcassistant";

        private static readonly Dictionary<int, Action<Request>> s_handlers = CollectHandlers();

        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private volatile bool _stopped;

        private PhoneStandIn(string dataFolder, PhoneData data, string serial)
        {
            DataFolder = dataFolder;
            Data = data;
            Serial = serial;
        }

        /// <summary>
        /// 在 dataFolder 下建一部手机：SD 卡目录为 dataFolder/sdcard，其余的手机文件在 dataFolder/root；
        /// 数据取自 seed.xml（dataFolder 里没有时用程序旁边的那份），setup 可以在插上之前改它。
        /// serial 默认取 seed.xml 的，同一进程里同时插着的手机序列号要不同。usb 为 true 时插到本进程的 adb 服务端上
        /// （AdbServerPort）；为 false 时只能通过 Wi-Fi（ConnectWifi）连上。Dispose = 拔掉。
        /// </summary>
        public static PhoneStandIn Start(string dataFolder, string serial = null, Action<PhoneData> setup = null, bool usb = true)
        {
            System.IO.Directory.CreateDirectory(dataFolder);
            PhoneData data = PhoneData.Load(dataFolder);
            if (setup != null)
                setup(data);
            PhoneStandIn phone = new PhoneStandIn(dataFolder, data, serial ?? data.Serial);
            phone.SeedFiles();
            if (usb)
                PlugIn(phone);
            return phone;
        }

        public string DataFolder { get; private set; }
        public PhoneData Data { get; private set; }
        public string Serial { get; private set; }
        /// <summary>
        /// 本进程的 adb 服务端（插着的手机共用，如同电脑上的 adb server）的端口，交给桥替身：MISAVAN_PHONE_ADB=127.0.0.1:端口。
        /// </summary>
        public static int AdbServerPort
        {
            get { return StartAdbServer(); }
        }

        /// <summary>
        /// SD 卡所在的本地文件夹。
        /// </summary>
        public string SdCardFolder
        {
            get { return Path.Combine(DataFolder, "sdcard"); }
        }

        /// <summary>
        /// 拔掉手机：关闭所有连接和监听（长连接断开，ADB 不再列出这部手机）。
        /// </summary>
        public void Dispose()
        {
            _stopped = true;
            Unplug(this);
            ServiceRunning = false;
            lock (_listeners)
            {
                _listeners.ForEach(l => l.Stop());
                _listeners.Clear();
            }
            lock (_clients)
            {
                _clients.ForEach(c =>
                {
                    // shutdown 立即发出 FIN，即使另一个线程还阻塞在这个连接上
                    try { c.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                    c.Close();
                });
                _clients.Clear();
            }
        }

        /// <summary>
        /// 在 127.0.0.1:port（0 = 空闲端口）上监听，每个连接在自己的线程上交给 serve；返回端口。
        /// </summary>
        internal int Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (_listeners)
            {
                if (_stopped)
                {
                    listener.Stop();
                    throw new ObjectDisposedException("PhoneStandIn");
                }
                _listeners.Add(listener);
            }
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() => Serve(client, serve));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        internal void Serve(TcpClient client, Action<TcpClient> serve)
        {
            lock (_clients)
            {
                if (_stopped)
                {
                    client.Close();
                    return;
                }
                _clients.Add(client);
            }
            try
            {
                serve(client);
            }
            finally
            {
                client.Close();
                lock (_clients)
                {
                    _clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// 服务应用的一条连接：读 15 字节头部和负载，按 (模块, 命令) 分派，直到电脑关闭连接。
        /// 服务没在运行（没装或没启动）时连接立即被关闭，如同转发到一个没人监听的端口。
        /// </summary>
        internal void ServeService(TcpClient client)
        {
            if (!ServiceRunning)
                return;
            NetworkStream stream = client.GetStream();
            while (true)
            {
                byte[] raw = ReadExactlyOrNull(stream, ProtocalStream.HEADERSIZE);
                if (raw == null)
                    return;
                ProtocalHeader header = new ProtocalHeader(raw);
                using (ProtocalStream payload = new ProtocalStream())
                {
                    byte[] data = ReadExactly(stream, (int)header.PayloadLength);
                    payload.WriteRaw(data, 0, data.Length);
                    Action<Request> handler;
                    if (!s_handlers.TryGetValue(Key(header.ModuleId, header.CommandId), out handler))
                    {
                        Console.Error.WriteLine("PhoneStandIn: no handler for {0}/{1}", header.ModuleId, header.CommandId);
                        return;
                    }
                    handler(new Request(this, stream, header.ModuleId, header.CommandId, header.RecordCount, payload));
                }
            }
        }

        internal static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = ReadExactlyOrNull(stream, count);
            if (buffer == null)
                throw new EndOfStreamException();
            return buffer;
        }

        /// <summary>
        /// 恰好 count 个字节，对方先关闭连接时为 null。
        /// </summary>
        internal static byte[] ReadExactlyOrNull(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0, n; done < count; done += n)
            {
                if ((n = stream.Read(buffer, done, count - done)) <= 0)
                    return null;
            }
            return buffer;
        }

        internal static void Run(Action action)
        {
            new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    if (!(e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException))
                        Console.Error.WriteLine("PhoneStandIn: " + e);
                }
            }) { IsBackground = true }.Start();
        }

        private static int Key(byte module, byte command)
        {
            return module << 8 | command;
        }

        private static Dictionary<int, Action<Request>> CollectHandlers()
        {
            var handlers = new Dictionary<int, Action<Request>>();
            foreach (MethodInfo method in typeof(PhoneStandIn).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (CommandAttribute command in method.GetCustomAttributes(typeof(CommandAttribute), false).Cast<CommandAttribute>())
                {
                    handlers.Add(Key(command.Module, command.Command), (Action<Request>)Delegate.CreateDelegate(typeof(Action<Request>), method));
                }
            }
            return handlers;
        }
    }
}
