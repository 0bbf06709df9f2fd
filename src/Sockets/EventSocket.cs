using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace Elvidor.Sockets
{
    /// <summary>
    /// Packeted socket that can also read stream-like replies (ADB shell output): one line, or all until the peer closes.
    /// </summary>
    public class EventSocket : PacketedSocket
    {
        public EventSocket()
        {
        }

        internal EventSocket(Socket accepted)
            : base(accepted)
        {
        }

        /// <summary>
        /// Reads up to and including '\n' (or until the buffer is full); readCount counts the line end too.
        /// </summary>
        public int ReceiveUtilNewline2(byte[] buffer, int timeout, ref int readCount)
        {
            readCount = 0;
            Stopwatch watch = Stopwatch.StartNew();
            while (readCount < buffer.Length)
            {
                int n;
                int err = ReceiveSome(buffer, readCount, 1, timeout, watch, out n);
                if (err != 0)
                    return err;
                readCount += n;
                if (buffer[readCount - 1] == (byte)'\n')
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Copies everything into sink until the peer closes; a normal end returns ERR_REMOTECLOSED.
        /// </summary>
        public int ReceiveUtilClose2(MemoryStream sink, int timeout, ref int readCount)
        {
            readCount = 0;
            byte[] chunk = new byte[8192];
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                int n;
                int err = ReceiveSome(chunk, 0, chunk.Length, timeout, watch, out n);
                if (err != 0)
                    return err;
                sink.Write(chunk, 0, n);
                readCount += n;
            }
        }
    }
}
