/*
 * Sends one write-only message to the local named pipe that IPCServer reads, in the form
 * "OpenSource" followed by a space and the given text.
 */
using System.IO.Pipes;
using System.Text;
using System;

namespace Elvidor.IPC
{
    class IPCOpenSourceClient
    {
        private NamedPipeClientStream _clientStream;
        public IPCOpenSourceClient()
        {
            // The "." server name means the local machine; WriteThrough asks for writes to reach
            // the other end before returning.
            _clientStream = new NamedPipeClientStream(".", "MisaVan_IPCPipe", PipeDirection.Out, PipeOptions.WriteThrough);
        }

        public void Dispose()
        {
            _clientStream.Close();
            _clientStream = null;
        }

        /// <summary>
        /// Waits up to 2000 ms to connect. Any failure, including a timeout, is swallowed, so the
        /// message is dropped without notice. Encoding.Default matches the server's decoding.
        /// </summary>
        public void SendToServer(string openSource)
        {
            //连接失败也没有办法了
            try
            {
                _clientStream.Connect(2000);
                //客户端往服务端写入消息
                string value = string.Format("{0} {1}", "OpenSource", openSource);
                byte[] buffer = Encoding.Default.GetBytes(value);
                _clientStream.Write(buffer, 0, buffer.Length);
                _clientStream.Flush();
            }
            catch (Exception)
            {
            }
        }
    }

}
