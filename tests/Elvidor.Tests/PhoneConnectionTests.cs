using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Elvidor.Backup;
using Elvidor.Phone;
using Elvidor.Phone.Internal;
using Elvidor.Sockets;
using Xunit;

namespace Elvidor.Tests
{
    public class PhoneConnectionTests
    {
        private const string Serial = @"\\?\usb#vid_22d9&pid_2769&mi_01#1";

        static PhoneConnectionTests()
        {
            EventSocket.Initialize();
        }

        // A phone service: one request per connection, except the 49/0 long connection, which stays open.
        private static FakePhone Phone(Func<ProtocalHeader, byte[]> answer)
        {
            return new FakePhone(stream =>
            {
                byte[] raw;
                while ((raw = FakePhone.Read(stream, 15)) != null)
                {
                    var header = new ProtocalHeader(raw);
                    FakePhone.Read(stream, (int)header.PayloadLength);
                    byte[] reply = header.ModuleId == 49 ? Reply(49, 0, 1, ps => ps.WriteString("OK")) : answer(header);
                    stream.Write(reply, 0, reply.Length);
                    if (header.ModuleId != 49)
                        return;
                }
            });
        }

        private static byte[] Reply(byte module, byte command, int records, Action<ProtocalStream> payload)
        {
            using (var stream = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = module, CommandId = command, RecordCount = records }.WriteToProtocalStream(stream);
                payload(stream);
                stream.RewritePayloadLength();
                return stream.ReadRaw();
            }
        }

        // As AdbConnectionDeviceBase.OpenConnection: assert the service (49/0), keep that socket as the long connection.
        private static UsbConnection Connect(FakePhone phone, out AdbConnectionDevice device)
        {
            device = new AdbConnectionDevice(new ConnectionDeviceManager(null), ConnDeviceState.AdbOnline, Serial);
            string failMessage;
            EventSocket longSocket = new AdbComponent().ConnectAssert(phone.Port, out failMessage);
            Assert.NotNull(longSocket);
            return new UsbConnection(device, longSocket)
            {
                LocalPort = phone.Port,
                Serial = Serial,
                ConnType = device.ConnType,
                IP = "127.0.0.1",
            };
        }

        private static void WriteSms(ProtocalStream ps, long id, long time, bool read, SmsStatus status, string number, string content)
        {
            ps.WriteLong(id);
            ps.WriteLong(time);
            ps.WriteBool(read);
            ps.WriteByte((byte)status);
            ps.WriteByte(1);
            ps.WriteBool(false);
            ps.WriteString(number);
            ps.WriteString(content);
        }

        [Fact]
        public void LoadsTheSmsListFromTheConnectedPhone()
        {
            using (var phone = Phone(h => Reply(h.ModuleId, h.CommandId, 2, ps =>
            {
                WriteSms(ps, 7, 1700000000000, true, SmsStatus.SMS_RECEIVED, "+8613800138000", "晚上见 ok?");
                WriteSms(ps, 8, 1700000005000, false, SmsStatus.SMS_INIT, "10086", "");
            })))
            {
                AdbConnectionDevice device;
                var connection = Connect(phone, out device);
                var list = new List<SMS>();

                Assert.True(connection.PimLoadSMSList(list));
                Assert.Equal(2, list.Count);
                Assert.Equal(new object[] { 7L, 1700000000000L, true, SmsStatus.SMS_RECEIVED, "+8613800138000", "晚上见 ok?" },
                    new object[] { list[0].MessageId, list[0].Timestamp, list[0].ReadStatus, list[0].Status, list[0].PhoneNumber, list[0].Content });
                Assert.Equal(SmsStatus.SMS_INIT, list[1].Status);
                Assert.Equal("10086", list[1].PhoneNumber);
            }
        }

        [Fact]
        public void SmsListFailsOnAForeignReplyACutReplyOrNoListenerAndAcceptsAnEmptyOne()
        {
            Func<ProtocalHeader, byte[]> answer = null;
            using (var phone = Phone(h => answer(h)))
            {
                AdbConnectionDevice device;
                var connection = Connect(phone, out device);
                var list = new List<SMS>();

                answer = h => Reply(6, h.CommandId, 1, ps => WriteSms(ps, 1, 1, true, SmsStatus.SMS_RECEIVED, "1", "x"));
                Assert.False(connection.PimLoadSMSList(list));

                // the header promises 100 payload bytes, the phone sends 5 and closes
                answer = h =>
                {
                    byte[] full = Reply(h.ModuleId, h.CommandId, 1, ps => ps.WriteRaw(new byte[100], 0, 100));
                    Array.Resize(ref full, 15 + 5);
                    return full;
                };
                Assert.False(connection.PimLoadSMSList(list));

                answer = h => Reply(h.ModuleId, h.CommandId, 0, ps => { });
                Assert.True(connection.PimLoadSMSList(list));
                Assert.Empty(list);

                int deadPort;
                using (var gone = new FakePhone(s => { }))
                {
                    deadPort = gone.Port;
                }
                connection.LocalPort = deadPort;
                Assert.False(connection.PimLoadSMSList(list));
                string failMessage;
                Assert.Null(new AdbComponent().ConnectAssert(deadPort, out failMessage));
            }
        }

        [Fact]
        public void ReportsTheConnectionLostWhenThePhoneClosesTheLongConnection()
        {
            AdbConnectionDevice device;
            ConnectionDeviceAbstract lost = null;
            using (var phone = Phone(h => null))
            {
                var connection = Connect(phone, out device);
                connection.RemoteClosed += d => lost = d;
            }

            Assert.True(SpinWait.SpinUntil(() => device.ConnectionState == ConnectionState.SoketBroken, 10000));
            Assert.Same(device, lost);
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1 (free port) and runs serve on each accepted connection, closing it afterwards; Dispose stops it.
    /// </summary>
    internal sealed class FakePhone : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public FakePhone(Action<NetworkStream> serve)
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    Run(() =>
                    {
                        using (client)
                        {
                            serve(client.GetStream());
                        }
                    });
                }
            });
        }

        public int Port { get; private set; }

        /// <summary>
        /// Exactly count bytes, or null when the peer closes first.
        /// </summary>
        public static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int done = 0, n; done < count; done += n)
            {
                if ((n = stream.Read(buffer, done, count - done)) <= 0)
                    return null;
            }
            return buffer;
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c =>
                {
                    // shutdown sends the FIN at once, even while a reader thread still blocks on the socket
                    try { c.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                    c.Close();
                });
            }
        }

        private static void Run(Action action)
        {
            new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception)
                {
                    // the listener or a connection was closed
                }
            }) { IsBackground = true }.Start();
        }
    }
}
