using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace Elvidor.Sockets
{
    /// <summary>
    /// 还能读取流式应答（ADB shell的输出）的整包socket：读一行，或一直读到对方关闭。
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
        /// 读到'\n'为止（含'\n'，或读满缓冲区）；readCount包括行尾。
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
        /// 把收到的全部写入sink，直到对方关闭；正常结束时返回ERR_REMOTECLOSED。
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
