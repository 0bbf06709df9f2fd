using System;
using System.IO;
using System.Text;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Builds and parses the packets of the phone service protocol (header + payload).
    /// Numbers are big-endian; bool is one byte; DateTime is a long of milliseconds since 1970 UTC;
    /// string (UTF-8) and buffer carry an int length before their bytes, -1 standing for null.
    /// Writes always append; reads start at the beginning and go on from where the last read stopped.
    /// </summary>
    public class ProtocalStream : IDisposable
    {
        public const int HEADERSIZE = 15;
        private const int kTotalLengthOffset = 2;  // ModuleId, CommandId, then the total length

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
        /// Everything written so far: the packet to send.
        /// </summary>
        public byte[] ReadRaw()
        {
            return _data.ToArray();
        }

        /// <summary>
        /// Puts the length of the whole packet (header + payload) into the header's TotalLength.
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

        // Reserves count unread bytes and returns where they start.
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
