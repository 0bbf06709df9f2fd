/*
 * Listens on a local named pipe on a background thread, one client at a time. Each connection gets
 * a single read of up to 512 bytes, decoded with the system default encoding. The text is routed
 * by prefix to one of two events, and the client is then disconnected before the next wait. Start
 * creates the pipe and thread, and Stop cancels and joins it. Events are raised on the pipe
 * thread, not on the UI thread.
 */
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System;

namespace Elvidor.IPC
{
    /// <summary>
    /// 管道通信服务端
    /// </summary>
    public class IPCServer
    {
        private NamedPipeServerStream _serverPipe;
        private Thread _daemonThread;
        private CancellationTokenSource _cancelTokenSource;

        public event IPCApkUtilEventHandler IPCApkUtilEvent;
        public event IPCOpenProcessEventHandler IPCOpenProcessEvent;

        public IPCServer()
        {
            _serverPipe = null;
            _daemonThread = null;
        }

        /// <summary>
        /// 开启服务端
        /// </summary>
        /// <returns>服务端开启成功返回true，否则返回false</returns>
        public bool Start()
        {
            // Start fails when the pipe cannot be created, for example when the single allowed
            // instance of this name already exists.
            bool bFail = false;
            try
            {
                _serverPipe = new NamedPipeServerStream("MisaVan_IPCPipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            catch (Exception)
            {
                bFail = true;
            }

            if (!bFail)
            {
                _cancelTokenSource = new CancellationTokenSource();
                _daemonThread = new Thread(Run);
                _daemonThread.Name = "IPCServer";
                _daemonThread.IsBackground = true;
                _daemonThread.Start();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 停止服务端运行
        /// </summary>
        public void Stop()
        {
            // Join blocks until Run notices the cancellation, which takes up to about a second
            // while it waits for a client.
            if (_daemonThread != null)
            {
                _cancelTokenSource.Cancel();
                _daemonThread.Join();
                _daemonThread = null;
            }
        }

        #region private_method
        /// <summary>
        /// 线程运行体
        /// </summary>
        private void Run()
        {
            try
            {
                CancellationToken cancelToken = _cancelTokenSource.Token;
                byte[] buffer = new byte[512];
                while (true)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Waiting asynchronously and polling once a second lets the loop check for
                    // cancellation between polls.
                    IAsyncResult asyncResult = _serverPipe.BeginWaitForConnection(null, null);
                    while (!asyncResult.IsCompleted)
                    {
                        Thread.Sleep(1000);

                        if (cancelToken.IsCancellationRequested)
                        {
                            // Only this path disposes the pipe; a later Start creates a new one.
                            _serverPipe.Dispose();
                            _serverPipe = null;
                            return;
                        }
                    }

                    if (asyncResult.IsCompleted)
                    {
                        _serverPipe.EndWaitForConnection(asyncResult);

                        //从客户端读消息
                        int recvCount = _serverPipe.Read(buffer, 0, buffer.Length);
                        if (recvCount > 0)
                        {
                            string response = Encoding.Default.GetString(buffer, 0, recvCount) ?? string.Empty;
                            if (response.StartsWith("MisaVanAppInstaller "))
                            {
                                // Drops the 20-character prefix including its trailing space; the
                                // 12-character branch below does the same for its prefix.
                                string val = response.Substring(20);
                                if (this.IPCApkUtilEvent != null)
                                {
                                    this.IPCApkUtilEvent(this, new IPCApkUtilEventArgs(val));
                                }
                            }
                            else if (response.StartsWith("MisaVan.exe "))
                            {
                                string val = response.Substring(12);
                                if (this.IPCOpenProcessEvent != null)
                                {
                                    this.IPCOpenProcessEvent(this, new IPCOpenSameProcessEventArgs(val));
                                }
                            }
                        }
                        // Disconnecting frees the single pipe instance for the next client; text
                        // with neither prefix is ignored.
                        _serverPipe.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                // If RethrowInGui returns false, the exception is rethrown on this background
                // thread, where an unhandled exception ends the process.
                if (!DispatchedException.RethrowInGui(ex, null))
                {
                    throw;
                }
            }
        }
        #endregion
    }
}
