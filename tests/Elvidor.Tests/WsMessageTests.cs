using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Elvidor.WebService;
using Google.Protobuf;
using Xunit;

namespace Elvidor.Tests
{
    [Collection("WebServiceApi")]
    public class WsMessageTests
    {
        [Fact]
        public void SendsFeedbackToTheAdviceServiceAndReadsItsVerdict()
        {
            byte[] picture = { 0x89, 0x50, 0x4E, 0x47, 0x00, 0xFF };
            using (var service = new FakeWebService(ProtoWire.Encode((1, false), (2, "图片太大"), (15, "new field"))))
            {
                // Built as FeedbackDialog.AdviceService builds it; no phone connected, so no phone model.
                var builder = new ws.Advice.Builder();
                builder.SetClientVersion(typeof(WebServiceApi).Assembly.GetName().Version.ToString()); // the program's version
                builder.SetContent("安装失败; 请看\r\n截图");
                builder.SetPhonenumber("13800138000");
                builder.SetAdvicepicture(Google.ProtocolBuffers.ByteString.CopyFrom(picture));
                builder.SetPictureformat("png");
                builder.SetUserName("小王");
                builder.SetOsName("Windows 7");

                ws.AdviceReturn verdict = service.Use(() => WebServiceApi.AdviceApi(builder.Build(), 15000));

                Assert.StartsWith("POST /ws/advice ", service.RequestLine);
                Dictionary<int, ByteString> sent = ProtoWire.Decode(service.RequestBody);
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, sent.Keys.OrderBy(k => k));
                Assert.Equal("安装失败; 请看\r\n截图", sent[2].ToStringUtf8());
                Assert.Equal(picture, sent[4].ToByteArray());
                Assert.Equal("小王", sent[6].ToStringUtf8());

                Assert.False(verdict.Result);
                Assert.True(verdict.HasErrorMessage);
                Assert.Equal("图片太大", verdict.ErrorMessage);
            }
        }

        [Fact]
        public void ReadsTheCloudMemoryCleanConfigWithItsAppsAndRejectsABrokenOne()
        {
            byte[] config = ProtoWire.Encode(
                (1, ProtoWire.Encode((1, "com.tencent.mm"), (2, 1))),
                (9, 42),
                (1, ProtoWire.Encode((1, "com.sina.weibo"), (3, "unknown"), (2, 2))),
                (2, "2015-06-01 10:00:00"));
            using (var service = new FakeWebService(config))
            {
                // As LocalModel2.QueryMemoryCleanConfig asks for and reads the config.
                byte[] result = service.Use(() => WebServiceApi.QueryMemoryCleanConfigApi("2015-05-01 08:00:00", 5000));
                var entity = WebServiceApi.GetDataByBytes<ws.MemoryCleanConfig>(result);

                Assert.Equal("GET /ws/memorycleanconfig?updateTime=2015-05-01%2008%3A00%3A00 HTTP/1.1", service.RequestLine);
                Assert.Equal(new[] { "com.tencent.mm:1", "com.sina.weibo:2" },
                    entity.BodyList.Select(app => app.PackageName + ":" + app.OperationType));
                Assert.Equal("2015-06-01 10:00:00", entity.UpdateTime);
                Assert.Null(WebServiceApi.GetDataByBytes<ws.MemoryCleanConfig>(config.Take(config.Length - 5).ToArray()));
            }
        }
    }

    /// <summary>
    /// Protobuf wire bytes written and read with Google.Protobuf's coded streams, independent of the ws.* messages.
    /// Values: string, int, bool, byte[] (an embedded message or bytes field).
    /// </summary>
    internal static class ProtoWire
    {
        public static byte[] Encode(params (int Field, object Value)[] fields)
        {
            using (var stream = new MemoryStream())
            {
                var output = new CodedOutputStream(stream);
                foreach (var (field, value) in fields)
                {
                    switch (value)
                    {
                        case int number:
                            output.WriteTag(field, WireFormat.WireType.Varint);
                            output.WriteInt32(number);
                            break;
                        case bool flag:
                            output.WriteTag(field, WireFormat.WireType.Varint);
                            output.WriteBool(flag);
                            break;
                        case string text:
                            output.WriteTag(field, WireFormat.WireType.LengthDelimited);
                            output.WriteString(text);
                            break;
                        default:
                            output.WriteTag(field, WireFormat.WireType.LengthDelimited);
                            output.WriteBytes(ByteString.CopyFrom((byte[])value));
                            break;
                    }
                }
                output.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>The length-delimited fields of a message, by field number.</summary>
        public static Dictionary<int, ByteString> Decode(byte[] data)
        {
            var fields = new Dictionary<int, ByteString>();
            var input = new CodedInputStream(data);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                fields[WireFormat.GetTagFieldNumber(tag)] = input.ReadBytes();
            }
            return fields;
        }
    }

    /// <summary>
    /// The vendor web service on 127.0.0.1 (a free port): answers one request with the given bytes and keeps the
    /// request line and body. WebServiceApi points at it only while Use runs.
    /// </summary>
    internal sealed class FakeWebService : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly byte[] _answer;
        private readonly Task _serving;

        public FakeWebService(byte[] answer)
        {
            _answer = answer;
            _listener.Start();
            _serving = Task.Run(() => Serve());
        }

        public string RequestLine { get; private set; }

        public byte[] RequestBody { get; private set; }

        public T Use<T>(Func<T> call)
        {
            string original = WebServiceApi.BaseUrl;
            WebServiceApi.BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/ws/";
            try
            {
                return call();
            }
            finally
            {
                WebServiceApi.BaseUrl = original;
            }
        }

        private void Serve()
        {
            using (TcpClient client = _listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    head.Append((char)stream.ReadByte());
                }
                string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string length = lines.Select(l => l.Split(new[] { ':' }, 2))
                    .Where(h => h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    .Select(h => h[1].Trim()).FirstOrDefault() ?? "0";
                if (lines.Any(l => l.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase)))
                {
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                }
                var body = new byte[int.Parse(length)];
                for (int read = 0; read < body.Length;)
                {
                    read += stream.Read(body, read, body.Length - read);
                }
                RequestLine = lines[0];
                RequestBody = body;

                Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/x-protobuf\r\nContent-Length: "
                    + _answer.Length + "\r\nConnection: close\r\n\r\n"));
                Write(stream, _answer);
            }
        }

        private static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            _listener.Stop();
            try
            {
                _serving.Wait(2000);
            }
            catch (AggregateException)
            {
                // no request came (the test failed before its call), so Accept was cut off by Stop
            }
        }
    }
}
