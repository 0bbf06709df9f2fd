using System;
using Elvidor.Phone.Internal;
using Xunit;

namespace Elvidor.Tests
{
    public class ProtocolHeaderTests
    {
        // 按Protocal.cs读取的布局逐字节写出：模块、命令、总长(8字节大端)、结束标志、记录数(4字节大端)，
        // 负载中字符串为4字节大端长度加UTF-8字节，null为长度-1，时间为1970年起的毫秒数
        private static readonly byte[] Packet =
        {
            3, 7, 0, 0, 0, 0, 0, 0, 0, 35, 0, 0, 0, 0, 42,
            0, 0, 0, 2, (byte)'a', (byte)'b',
            0xff, 0xff, 0xff, 0xff,
            0, 0, 1, 0x8f, 0x4d, 0x3b, 0x36, 0x68,
            1, 0x90,
        };

        [Fact]
        public void HeaderAndPayloadFollowTheWireLayout()
        {
            // The instant that Packet's time bytes hold. Both sides are compared as UTC.
            var when = DateTimeOffset.FromUnixTimeMilliseconds(0x18f4d3b3668L).UtcDateTime;
            using (var stream = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = 3, CommandId = 7, IsEof = false, RecordCount = 42 }.WriteToProtocalStream(stream);
                stream.WriteString("ab");
                stream.WriteString(null);
                stream.WriteDateTime(when);
                stream.WriteBool(true);
                stream.WriteByte(0x90);
                // The length field is filled in only now: 35, the 15-byte header plus the 20
                // payload bytes.
                stream.RewritePayloadLength();
                Assert.Equal(Packet, stream.ReadRaw());
            }

            var header = new ProtocalHeader(Packet);
            Assert.Equal(3, header.ModuleId);
            Assert.Equal(7, header.CommandId);
            // The field holds the whole packet length; PayloadLength leaves out the 15-byte
            // header.
            Assert.Equal(35 - 15, header.PayloadLength);
            Assert.False(header.IsEof);
            Assert.Equal(42, header.RecordCount);
            using (var received = new ProtocalStream())
            {
                // Only the payload goes to the reader. Header bytes here would be read as the
                // first string's length.
                received.WriteRaw(Packet, 15, Packet.Length - 15);
                Assert.Equal("ab", received.ReadString());
                Assert.Null(received.ReadString());
                Assert.Equal(when, received.ReadDateTime().ToUniversalTime());
                Assert.True(received.ReadBool());
                Assert.Equal(0x90, received.ReadByte());
            }
        }

        [Fact]
        public void RefusesAShortBufferAndReportsAnotherModule()
        {
            // 14 bytes is one short of the 15-byte header.
            Assert.Throws<ArgumentException>(() => new ProtocalHeader(new byte[14]));
            var header = new ProtocalHeader { ModuleId = 2, CommandId = 5 };
            var log = log4net.LogManager.GetLogger(typeof(ProtocolHeaderTests));
            // A mismatched module (2 against 3) returns false rather than throwing.
            Assert.False(header.CheckModule(3, log));
            Assert.True(header.CheckCommand(5, log));
        }
    }
}
