/*
 * Defines a 15-byte message header that can be parsed from a byte buffer or written to a
 * ProtocalStream, and a set of bit-flag constants for mobile file attributes. The value 15 is used
 * throughout as the header size: it is the minimum accepted buffer length and the default
 * TotalLength, and it is subtracted to get PayloadLength.
 */
using System;
using Google.ProtocolBuffers;
using log4net;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Header of one protocol message: module and command identifiers, total message length, an
    /// end-of-data flag and a record count, with helpers that log and report a module or command
    /// mismatch.
    /// </summary>
    class ProtocalHeader
    {
        public ProtocalHeader()
        {
            // An empty header has TotalLength 15, so its PayloadLength is 0.
            ModuleId = 0;
            CommandId = 0;
            TotalLength = 15;
            IsEof = true;
            RecordCount = 0;
        }

        public ProtocalHeader(byte[] buffer)
        {
            // Buffers shorter than the 15-byte header are rejected before any read.
            if (null == buffer || buffer.Length < 15)
            {
                throw new ArgumentException("Illegal buffer.");
            }

            using (ProtocalStream stream = new ProtocalStream())
            {
                // The whole buffer is loaded into the stream and the fields are read back in the
                // same order WriteToProtocalStream writes them, so both methods must change
                // together.
                stream.WriteRaw(buffer, 0, buffer.Length);

                ModuleId = stream.ReadByte();
                CommandId = stream.ReadByte();
                TotalLength = stream.ReadLong();
                // Only a flag byte of 1 reads as true; any other value means more data follows.
                IsEof = (1 == stream.ReadByte());
                RecordCount = stream.ReadInt();
            }
        }

        public void WriteToProtocalStream(ProtocalStream stream)
        {
            stream.WriteByte(ModuleId);
            stream.WriteByte(CommandId);
            stream.WriteLong(TotalLength);
            stream.WriteByte(IsEof ? (byte)1 : (byte)0);
            stream.WriteInt(RecordCount);
        }

        /// <summary>
        /// Logs the expected and actual values on mismatch and returns false, leaving the caller to
        /// decide how to react.
        /// </summary>
        public bool CheckModule(byte expectModule, ILog logger)
        {
            if (ModuleId != expectModule)
            {
                logger.Error("Expect module " + expectModule + ", actual is " + ModuleId);
                return false;
            }
            return true;
        }

        public bool CheckCommand(byte expectCommand, ILog logger)
        {
            if (CommandId != expectCommand)
            {
                logger.Error("Expect command " + expectCommand + ", actual is " + CommandId);
                return false;
            }
            return true;
        }

        public byte ModuleId { get; set; }
        public byte CommandId { get; set; }
        public long TotalLength { get; set; }
        public bool IsEof { get; set; }
        public int RecordCount { get; set; }
        /// <summary>
        /// For example, a TotalLength of 115 gives a PayloadLength of 100.
        /// </summary>
        public long PayloadLength { get { return (TotalLength - 15); } }
    }

    /// <summary>
    /// MobileFileAttributes.
    /// </summary>
    public class MobileFileAttributes
    {
        /// <summary>
        /// Flags are combined with bitwise OR, for example ReadOnly | Hidden = 0x3.
        /// </summary>
        public const long ReadOnly = 0x1L;
        public const long Hidden = 0x2L;
        public const long System = 0x4L;
        public const long Volume = 0x8L;
        public const long Directory = 0x10L;
        public const long Archive = 0x20L;
    }
}
