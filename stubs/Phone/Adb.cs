// 替代：adb 服务端（主机一侧）加上手机的 adbd：AdbComponent 经本地桥（stubs/NativeModule）发来的 ADB 主机协议。
// 一个进程一个 adb 服务端（AdbServerPort），插着的手机都挂在它上面。
// 请求为 4 位十六进制长度 + 文本；回答 OKAY，或 FAIL + 4 位十六进制长度 + 消息。
// host:devices、host:transport:<serial>、shell:<命令>、sync:（STAT/SEND/DATA/DONE/RECV/QUIT，小端 32 位），
// host-serial:<serial>:forward:tcp:<本地端口>;tcp:8961（在 127.0.0.1:<本地端口> 上打开服务应用的协议）。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elvidor.Stubs
{
    public partial class PhoneStandIn
    {
        private const int kServicePort = 8961;
        private const int kSyncMaxData = 64 * 1024;

        // 这个进程里的 adb 服务端：插着的手机都在这里（如同一台电脑上的 adb server 和它的设备）
        private static readonly List<PhoneStandIn> s_plugged = new List<PhoneStandIn>();
        private static int s_adbPort;

        private static int StartAdbServer()
        {
            lock (s_plugged)
            {
                if (s_adbPort == 0)
                {
                    // 手动运行时可以用 MISAVAN_PHONE_ADB 定下端口，与交给程序的一样
                    string address = Environment.GetEnvironmentVariable("MISAVAN_PHONE_ADB");
                    int port = address == null ? 0 : int.Parse(address.Substring(address.LastIndexOf(':') + 1));
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    s_adbPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                    Run(() =>
                    {
                        while (true)
                        {
                            TcpClient client = listener.AcceptTcpClient();
                            Run(() => ServeAdb(client));
                        }
                    });
                }
                return s_adbPort;
            }
        }

        private static void PlugIn(PhoneStandIn phone)
        {
            StartAdbServer();
            lock (s_plugged)
                s_plugged.Add(phone);
        }

        private static void Unplug(PhoneStandIn phone)
        {
            lock (s_plugged)
                s_plugged.Remove(phone);
        }

        private static PhoneStandIn Find(string serial)
        {
            lock (s_plugged)
                return s_plugged.Find(p => serial == null || p.Serial == serial);
        }

        private static void ServeAdb(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string request = ReadAdbRequest(stream);
                if (request == null)
                    return;
                if (request == "host:devices" || request == "host:devices-l")
                {
                    string list;
                    lock (s_plugged)
                        list = string.Concat(s_plugged.Select(p => p.Serial + "\tdevice\n"));
                    byte[] text = Encoding.UTF8.GetBytes(list);
                    WriteAscii(stream, "OKAY" + text.Length.ToString("x4"));
                    stream.Write(text, 0, text.Length);
                    return;
                }
                string serial = request == "host:transport-any" ? null
                    : request.StartsWith("host:transport:") ? request.Substring("host:transport:".Length)
                    : request.StartsWith("host-serial:") && request.Contains(":forward:") ? request.Substring(12, request.LastIndexOf(":forward:", StringComparison.Ordinal) - 12)
                    : "";
                PhoneStandIn phone = serial == "" ? null : Find(serial);
                if (serial == "")
                    Fail(stream, "unknown service " + request);
                else if (phone == null)
                    Fail(stream, "device '" + serial + "' not found");
                else if (request.StartsWith("host-serial:"))
                    phone.Serve(client, c => phone.Forward(stream, request));
                else
                {
                    WriteAscii(stream, "OKAY");
                    phone.Serve(client, c => phone.ServeDevice(stream));
                }
            }
        }

        // host:transport 之后的一个请求：shell: 或 sync:
        private void ServeDevice(NetworkStream stream)
        {
            string request = ReadAdbRequest(stream);
            if (request != null && request.StartsWith("shell:"))
            {
                WriteAscii(stream, "OKAY");
                byte[] output = Encoding.UTF8.GetBytes(RunShell(request.Substring("shell:".Length)));
                stream.Write(output, 0, output.Length);
            }
            else if (request == "sync:")
            {
                WriteAscii(stream, "OKAY");
                Sync(stream);
            }
            else if (request != null)
                Fail(stream, "unknown service " + request);
        }

        // host-serial:<serial>:forward:tcp:<local>;tcp:<remote>，serial 里可以有 ':'（取最后的 ":forward:"）
        private void Forward(NetworkStream stream, string request)
        {
            int at = request.LastIndexOf(":forward:", StringComparison.Ordinal);
            string[] ends = request.Substring(at + ":forward:".Length).Split(';');
            int local;
            if (ends.Length != 2 || !ends[0].StartsWith("tcp:") || !int.TryParse(ends[0].Substring(4), out local) || ends[1] != "tcp:" + kServicePort)
            {
                WriteAscii(stream, "OKAY");
                Fail(stream, "cannot forward " + string.Join(";", ends));
                return;
            }
            try
            {
                Listen(local, ServeService);
            }
            catch (SocketException e)
            {
                WriteAscii(stream, "OKAY");
                Fail(stream, "cannot bind listener: " + e.Message);
                return;
            }
            WriteAscii(stream, "OKAYOKAY");
        }

        private void Sync(NetworkStream stream)
        {
            while (true)
            {
                byte[] head = ReadExactlyOrNull(stream, 8);
                if (head == null)
                    return;
                string id = Encoding.ASCII.GetString(head, 0, 4);
                int length = BitConverter.ToInt32(head, 4);
                if (id == "QUIT")
                    return;
                string path = Encoding.UTF8.GetString(ReadExactly(stream, length));
                if (id == "STAT")
                    SyncStat(stream, path);
                else if (id == "SEND")
                    SyncSend(stream, path);
                else if (id == "RECV")
                    SyncRecv(stream, path);
                else
                {
                    SyncFail(stream, "unknown sync request " + id);
                    return;
                }
            }
        }

        // STAT: 模式、大小、修改时间（秒）；不存在时全为 0
        private void SyncStat(Stream stream, string path)
        {
            string local = MapPath(path);
            int mode = 0, size = 0, time = 0;
            if (local != null && File.Exists(local))
            {
                mode = 0x81B0;  // 普通文件 0660
                size = (int)new FileInfo(local).Length;
                time = (int)new DateTimeOffset(File.GetLastWriteTimeUtc(local)).ToUnixTimeSeconds();
            }
            else if (local != null && System.IO.Directory.Exists(local))
            {
                mode = 0x41F8;  // 目录 0770
                time = (int)new DateTimeOffset(System.IO.Directory.GetLastWriteTimeUtc(local)).ToUnixTimeSeconds();
            }
            WriteAscii(stream, "STAT");
            WriteLe32(stream, mode);
            WriteLe32(stream, size);
            WriteLe32(stream, time);
        }

        // SEND "<path>,<mode>"，然后 DATA 块，DONE <修改时间>；回 OKAY 或 FAIL
        private void SyncSend(Stream stream, string pathAndMode)
        {
            int comma = pathAndMode.LastIndexOf(',');
            string path = comma < 0 ? pathAndMode : pathAndMode.Substring(0, comma);
            string local = MapPath(path);
            var content = new MemoryStream();
            while (true)
            {
                byte[] head = ReadExactly(stream, 8);
                string id = Encoding.ASCII.GetString(head, 0, 4);
                int value = BitConverter.ToInt32(head, 4);
                if (id == "DATA")
                {
                    byte[] data = ReadExactly(stream, value);
                    content.Write(data, 0, data.Length);
                    continue;
                }
                if (id != "DONE")
                {
                    SyncFail(stream, "unexpected " + id);
                    return;
                }
                if (local != null && !File.Exists(Path.GetDirectoryName(local)))
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(local));  // adbd 和 adb push 一样先建好上级目录
                if (local == null || !System.IO.Directory.Exists(Path.GetDirectoryName(local)) || System.IO.Directory.Exists(local))
                {
                    SyncFail(stream, "couldn't create file: " + (local == null ? "Permission denied" : "No such file or directory"));
                    return;
                }
                if (content.Length > FreeSpace(local))
                {
                    SyncFail(stream, "No space left on device");
                    return;
                }
                File.WriteAllBytes(local, content.ToArray());
                File.SetLastWriteTimeUtc(local, DateTimeOffset.FromUnixTimeSeconds((uint)value).UtcDateTime);
                WriteAscii(stream, "OKAY");
                WriteLe32(stream, 0);
                return;
            }
        }

        // RECV: DATA 块，然后 DONE；不存在时 FAIL
        private void SyncRecv(Stream stream, string path)
        {
            string local = MapPath(path);
            if (local == null || !File.Exists(local))
            {
                SyncFail(stream, "No such file or directory");
                return;
            }
            byte[] content = File.ReadAllBytes(local);
            for (int offset = 0; offset < content.Length; offset += kSyncMaxData)
            {
                int count = Math.Min(kSyncMaxData, content.Length - offset);
                WriteAscii(stream, "DATA");
                WriteLe32(stream, count);
                stream.Write(content, offset, count);
            }
            WriteAscii(stream, "DONE");
            WriteLe32(stream, 0);
        }

        private static void SyncFail(Stream stream, string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            WriteAscii(stream, "FAIL");
            WriteLe32(stream, text.Length);
            stream.Write(text, 0, text.Length);
        }

        private static string ReadAdbRequest(Stream stream)
        {
            byte[] length = ReadExactlyOrNull(stream, 4);
            if (length == null)
                return null;
            return Encoding.UTF8.GetString(ReadExactly(stream, Convert.ToInt32(Encoding.ASCII.GetString(length), 16)));
        }

        private static void Fail(Stream stream, string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            WriteAscii(stream, "FAIL" + text.Length.ToString("x4"));
            stream.Write(text, 0, text.Length);
        }

        private static void WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteLe32(Stream stream, int value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 4);
        }
    }
}
