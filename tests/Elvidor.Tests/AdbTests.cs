using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Elvidor.Phone.Internal;
using Elvidor.Sockets;
using Xunit;

namespace Elvidor.Tests
{
    public class AdbTests
    {
        private const string Serial = @"\\?\usb#vid_22d9&pid_2769&mi_01#1";

        static AdbTests()
        {
            EventSocket.Initialize();
        }

        // Start() takes a free port and hands it to the native bridge; here the fake adb server's port is set instead.
        private class AdbAt : AdbComponent
        {
            public AdbAt(int port)
            {
                _port = port;
            }
        }

        // A service request of the adb host protocol: 4 hex digits of length, then the text.
        private static string ReadRequest(Stream stream)
        {
            byte[] length = FakePhone.Read(stream, 4);
            return length == null ? null : Encoding.UTF8.GetString(FakePhone.Read(stream, Convert.ToInt32(Encoding.ASCII.GetString(length), 16)));
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static byte[] Le32(int value)
        {
            return BitConverter.GetBytes(value);  // little-endian on the test machines
        }

        [Fact]
        public void ReadsThePhoneBrandThroughAnAdbShell()
        {
            var requests = new ConcurrentQueue<string>();
            using (var adb = new FakePhone(s =>
            {
                string request;
                while ((request = ReadRequest(s)) != null)
                {
                    requests.Enqueue(request);
                    Write(s, request.StartsWith("shell:") ? "OKAYLANBETEC\r\n" : "OKAY");
                }
            }))
            {
                string brand, failMessage;
                Assert.True(new AdbAt(adb.Port).ReadMobileBrand(Serial, out brand, out failMessage));
                Assert.Equal("LANBETEC", brand);
                Assert.Equal(new[] { "host:transport:" + Serial, "shell:getprop ro.product.brand" }, requests.ToArray());
            }
        }

        [Fact]
        public void ReadsAFileStateThroughAdbSync()
        {
            using (var adb = new FakePhone(s =>
            {
                Assert.Equal("host:transport:" + Serial, ReadRequest(s));
                Write(s, "OKAY");
                Assert.Equal("sync:", ReadRequest(s));
                Write(s, "OKAY");
                byte[] stat = FakePhone.Read(s, 8);
                string path = Encoding.UTF8.GetString(FakePhone.Read(s, BitConverter.ToInt32(stat, 4)));
                bool present = Encoding.ASCII.GetString(stat, 0, 4) == "STAT" && path == "/data/local/tmp/应用 1.apk";
                Write(s, "STAT");
                s.Write(Le32(present ? 0x81A4 : 0), 0, 4);
                s.Write(Le32(present ? 70000 : 0), 0, 4);
                s.Write(Le32(1700000000), 0, 4);
                FakePhone.Read(s, 8);  // QUIT
            }))
            {
                var adbComponent = new AdbAt(adb.Port);
                bool exists;
                int length;
                Assert.True(adbComponent.GetFileState(Serial, "/data/local/tmp/应用 1.apk", out exists, out length));
                Assert.True(exists);
                Assert.Equal(70000, length);

                Assert.True(adbComponent.GetFileState(Serial, "/data/local/tmp/missing.apk", out exists, out length));
                Assert.False(exists);
            }
        }

        [Fact]
        public void ReportsFailWhenTheAdbServerRefusesTheDeviceOrTheForward()
        {
            using (var adb = new FakePhone(s =>
            {
                string request = ReadRequest(s);
                Write(s, request.StartsWith("host:transport:") ? "FAIL0010device not found" : "OKAYFAIL0014cannot bind listener");
            }))
            {
                var adbComponent = new AdbAt(adb.Port);
                string brand, failMessage;
                Assert.False(adbComponent.ReadMobileBrand(Serial, out brand, out failMessage));
                Assert.Contains("device not found", failMessage);

                Assert.False(adbComponent.ForwardPort(Serial, 40000, 8961, out failMessage));
                Assert.Contains("cannot bind listener", failMessage);
            }
        }
    }
}
