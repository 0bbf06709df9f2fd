using System;
using System.IO;
using System.Text;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 组装和解析手机服务协议的数据包（包头+负载）。
    /// 数值为大端序；bool占一个字节；DateTime为1970年UTC起的毫秒数(long)；
    /// string（UTF-8）和buffer在字节前带一个int长度，-1表示null。
    /// 写总是追加；读从头开始，接着上一次读到的位置往下读。
    /// </summary>
    public class ProtocalStream : IDisposable
    {
        public const int HEADERSIZE = 15;
        private const int kTotalLengthOffset = 2;  // ModuleId、CommandId之后是总长度

        private readonly MemoryStream _data = new MemoryStream();
        private int _readPosition;

        public void WriteByte(byte value)
        {
            _data.WriteByte(value);
        }

        public void WriteBool(bool value)
        {
            _data.WriteByte(value ? (byte)1 : (byte)0);
        }

        public void WriteInt(int value)
        {
            WriteBigEndian(value, 4);
        }

        public void WriteLong(long value)
        {
            WriteBigEndian(value, 8);
        }

        public void WriteDateTime(DateTime value)
        {
            WriteLong(new DateTimeOffset(value).ToUnixTimeMilliseconds());
        }

        public void WriteString(string value)
        {
            WriteBuffer(value == null ? null : Encoding.UTF8.GetBytes(value));
        }

        public void WriteBuffer(byte[] value)
        {
            if (value == null)
            {
                WriteInt(-1);
                return;
            }
            WriteInt(value.Length);
            WriteRaw(value, 0, value.Length);
        }

        public void WriteRaw(byte[] buffer, int offset, int count)
        {
            _data.Write(buffer, offset, count);
        }

        public byte ReadByte()
        {
            return _data.GetBuffer()[Take(1)];
        }

        public bool ReadBool()
        {
            return ReadByte() != 0;
        }

        public int ReadInt()
        {
            return (int)ReadBigEndian(4);
        }

        public long ReadLong()
        {
            return ReadBigEndian(8);
        }

        public DateTime ReadDateTime()
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(ReadLong()).LocalDateTime;
        }

        public string ReadString()
        {
            int length = ReadInt();
            return length < 0 ? null : Encoding.UTF8.GetString(_data.GetBuffer(), Take(length), length);
        }

        public byte[] ReadBuffer()
        {
            int length = ReadInt();
            if (length < 0)
                return null;
            byte[] value = new byte[length];
            Buffer.BlockCopy(_data.GetBuffer(), Take(length), value, 0, length);
            return value;
        }

        /// <summary>
        /// 到目前为止写入的全部内容：即要发送的数据包。
        /// </summary>
        public byte[] ReadRaw()
        {
            return _data.ToArray();
        }

        /// <summary>
        /// 把整个数据包（包头+负载）的长度写入包头的TotalLength。
        /// </summary>
        public void RewritePayloadLength()
        {
            long total = _data.Length;
            _data.Position = kTotalLengthOffset;
            WriteLong(total);
            _data.Position = total;
        }

        public void Dispose()
        {
            _data.Dispose();
        }

        private void WriteBigEndian(long value, int size)
        {
            for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
            {
                _data.WriteByte((byte)(value >> shift));
            }
        }

        private long ReadBigEndian(int size)
        {
            byte[] buffer = _data.GetBuffer();
            int start = Take(size);
            long value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | buffer[start + i];
            }
            return value;
        }

        // 预取count个未读字节，返回它们的起始位置。
        private int Take(int count)
        {
            if (count > _data.Length - _readPosition)
                throw new EndOfStreamException("Protocal packet ends before the expected data.");
            int start = _readPosition;
            _readPosition += count;
            return start;
        }
    }
}
