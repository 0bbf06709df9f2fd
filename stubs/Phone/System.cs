// 替代：服务应用的连接和系统模块：连接确认 49/0（这条连接留作长连接）、心跳 49/32、Wi-Fi 连接时向电脑报到 49/16、
// 服务版本 54/1、系统信息 19/16、关闭 19/65、存储空间（MODULE_SYS 和 SMI_SYSTEM）、shell 模块 59。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Elvidor.Phone.Internal;

namespace Elvidor.Stubs
{
    public partial class PhoneStandIn
    {
        private const int kHeartbeatPace = 1000;

        private readonly List<Stream> _longConnections = new List<Stream>();

        /// <summary>
        /// Wi-Fi：在自己的端口上打开服务，向电脑（WifiServicer 在 pcAddress:pcPort 上等着）报到：
        /// 49/16 {str 序列号, str 品牌, str 型号, int 服务端口}，电脑回 "OK"。返回服务端口。
        /// </summary>
        public int ConnectWifi(string pcAddress, int pcPort)
        {
            ServiceRunning = true;
            int servicePort = Listen(0, ServeService);
            using (TcpClient pc = new TcpClient(pcAddress, pcPort))
            using (ProtocalStream ps = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = 49, CommandId = 16, RecordCount = 1 }.WriteToProtocalStream(ps);
                ps.WriteString(Serial);
                ps.WriteString(Data.Brand);
                ps.WriteString(Data.Model);
                ps.WriteInt(servicePort);
                ps.RewritePayloadLength();
                byte[] request = ps.ReadRaw();
                NetworkStream stream = pc.GetStream();
                stream.Write(request, 0, request.Length);
                ProtocalHeader reply = new ProtocalHeader(ReadExactly(stream, ProtocalStream.HEADERSIZE));
                using (ProtocalStream answer = new ProtocalStream())
                {
                    byte[] payload = ReadExactly(stream, (int)reply.PayloadLength);
                    answer.WriteRaw(payload, 0, payload.Length);
                    if (answer.ReadString() != "OK")
                        throw new IOException("The PC refused the phone.");
                }
            }
            return servicePort;
        }

        [Command(49, 0)]
        private static void ConnectAssert(Request r)
        {
            lock (r.Phone._longConnections)
                r.Phone._longConnections.Add(r.Stream);
            r.Reply(1, ps => ps.WriteString("OK"));
        }

        // 心跳：电脑发 0，手机到时候回 1；电脑收到别的值时再发 1 确认（不用回）
        [Command(49, 32)]
        private static void Heartbeat(Request r)
        {
            if (r.Payload.ReadByte() != 0)
                return;
            Thread.Sleep(kHeartbeatPace);
            r.Reply(1, ps => ps.WriteByte(1));
        }

        [Command(54, 1)]
        private static void ServiceVersion(Request r)
        {
            PhoneApp service;
            lock (r.Phone.Data)
                service = r.Phone.Data.FindApp(ServicePackage);
            r.Reply(1, ps => ps.WriteString(service == null ? "" : service.VersionName));
        }

        [Command(19, 16)]
        private static void SystemInfo(Request r)
        {
            PhoneData d = r.Phone.Data;
            r.Reply(1, ps =>
            {
                foreach (string value in new[] { d.AndroidVersion, d.ScreenResolution, d.Imei, d.Model, d.FireVersion, d.SimStatus })
                    ps.WriteString(value);
                ps.WriteBool(d.SinglePartition);
                foreach (string value in new[] { d.Cpu, d.Memory, (d.SdCardCapacity >> 30) + "GB", d.Battery, d.ColorOS, d.Baseband, d.Kernel })
                    ps.WriteString(value);
            });
        }

        // 关闭：电脑要走了，会话结束，长连接关闭
        [Command(19, 65)]
        private static void Close(Request r)
        {
            r.Reply(0);
            lock (r.Phone._longConnections)
            {
                r.Phone._longConnections.ForEach(s => s.Close());
                r.Phone._longConnections.Clear();
            }
        }

        [Command((int)Module.MODULE_SYS, (int)SysCommand.COMMAND_SYS_QUERY_SDCARD_STORAGE_INFO)]
        private static void SdCardStorage(Request r)
        {
            long capacity = r.Phone.Data.SdCardCapacity, available = r.Phone.FreeSpace(r.Phone.SdCardFolder);
            r.Reply(1, ps =>
            {
                ps.WriteString("mounted");
                ps.WriteString(r.Phone.Data.SdCardPath);
                ps.WriteString(capacity.ToString());
                ps.WriteString(available.ToString());
            });
        }

        // 每个外部存储 9 个字符串：状态、路径、容量、可用、说明、文件系统、可移除、主存储、模拟
        [Command((int)Module.MODULE_SYS, (int)SysCommand.COMMAND_SYS_QUERY_ALL_EXTERNAL_STORAGE_INFO)]
        private static void AllExternalStorage(Request r)
        {
            long capacity = r.Phone.Data.SdCardCapacity, available = r.Phone.FreeSpace(r.Phone.SdCardFolder);
            r.Reply(1, ps =>
            {
                foreach (string value in new[] { "mounted", r.Phone.Data.SdCardPath, capacity.ToString(), available.ToString(), "SD卡", "vfat", "false", "true", "false" })
                    ps.WriteString(value);
            });
        }

        [Command((int)Module.MODULE_SYS, (int)SysCommand.COMMAND_SYS_QUERY_INTERNAL_MEM_STORAGE_INFO)]
        private static void MemoryStorage(Request r)
        {
            long capacity = r.Phone.Data.MemoryCapacity, available = r.Phone.FreeSpace(r.Phone.DataFolder);
            r.Reply(1, ps =>
            {
                ps.WriteString(capacity.ToString());
                ps.WriteString(available.ToString());
            });
        }

        // SD 卡和手机内存合起来
        [Command((int)SocketModuleId.SMI_SYSTEM, (int)SocketSystemCommandId.SSCI_QUERY_ALL_STORAGE)]
        private static void AllStorage(Request r)
        {
            PhoneData d = r.Phone.Data;
            long available = r.Phone.FreeSpace(r.Phone.SdCardFolder) + r.Phone.FreeSpace(r.Phone.DataFolder);
            r.Reply(1, ps =>
            {
                ps.WriteLong(d.SdCardCapacity + d.MemoryCapacity);
                ps.WriteLong(available);
            });
        }

        [Command((int)SocketModuleId.SMI_SYSTEM, (int)SocketSystemCommandId.SSCI_QUERY_ALL_MEMORY)]
        private static void AllMemory(Request r)
        {
            long capacity = r.Phone.Data.MemoryCapacity, available = r.Phone.FreeSpace(r.Phone.DataFolder);
            r.Reply(1, ps =>
            {
                ps.WriteLong(capacity);
                ps.WriteLong(available);
            });
        }

        // shell 模块：str 命令，回 str 输出（手机上的行尾是 "\n"）
        [Command((int)Module.MODULE_SHELL, 0)]
        private static void ShellCommand(Request r)
        {
            string output = r.Phone.RunShell(r.Payload.ReadString()).Replace("\r\n", "\n").TrimEnd('\n');
            r.Reply(1, ps => ps.WriteString(output));
        }
    }
}
