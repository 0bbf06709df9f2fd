using System;
using Elvidor.Phone.Internal;
using Xunit;

namespace Elvidor.Tests
{
    public class ProtocolHeaderTests
    {
        [Fact]
        public void HeaderWrittenToTheStreamReadsBack()
        {
            var header = new ProtocalHeader { ModuleId = 3, CommandId = 7, TotalLength = 15 + 1000, IsEof = false, RecordCount = 42 };
            byte[] raw;
            using (var stream = new ProtocalStream())
            {
                header.WriteToProtocalStream(stream);
                raw = stream.ReadRaw();
            }

            Assert.Equal(15, raw.Length);
            var back = new ProtocalHeader(raw);
            Assert.Equal(3, back.ModuleId);
            Assert.Equal(7, back.CommandId);
            Assert.Equal(1000, back.PayloadLength);
            Assert.False(back.IsEof);
            Assert.Equal(42, back.RecordCount);
        }

        [Fact]
        public void RefusesAShortBufferAndReportsAnotherModule()
        {
            Assert.Throws<ArgumentException>(() => new ProtocalHeader(new byte[14]));
            var header = new ProtocalHeader { ModuleId = 2, CommandId = 5 };
            var log = log4net.LogManager.GetLogger(typeof(ProtocolHeaderTests));
            Assert.False(header.CheckModule(3, log));
            Assert.True(header.CheckCommand(5, log));
        }

        [Fact]
        public void PayloadValuesReadBackInOrder()
        {
            var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            using (var stream = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = 1, CommandId = 2 }.WriteToProtocalStream(stream);
                stream.WriteString("联系人 a");
                stream.WriteString("");
                stream.WriteString(null);
                stream.WriteBuffer(new byte[] { 9, 8 });
                stream.WriteBool(true);
                stream.WriteLong(-5L);
                stream.WriteDateTime(when);
                stream.RewritePayloadLength();

                var received = new ProtocalStream();
                received.WriteRaw(stream.ReadRaw(), 0, stream.ReadRaw().Length);
                var header = new ProtocalHeader(received.ReadRaw());
                Assert.Equal(stream.ReadRaw().Length, header.TotalLength);
                for (int i = 0; i < ProtocalStream.HEADERSIZE; i++)
                {
                    received.ReadByte();
                }
                Assert.Equal("联系人 a", received.ReadString());
                Assert.Equal("", received.ReadString());
                Assert.Null(received.ReadString());
                Assert.Equal(new byte[] { 9, 8 }, received.ReadBuffer());
                Assert.True(received.ReadBool());
                Assert.Equal(-5L, received.ReadLong());
                Assert.Equal(when, received.ReadDateTime().ToUniversalTime());
            }
        }
    }
}
