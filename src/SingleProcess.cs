using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Elvidor
{
    /// <summary>
    /// 保证程序只运行一个实例: 后启动的实例把命令行经 IPC 管道交给已运行的实例,
    /// 并通知它的主窗口切换到常规模式(MainWindow.WndProc 处理 0x0401)
    /// </summary>
    public class SingleProcess : IDisposable
    {
        private const string MutexName = @"Local\MisaVan_SingleProcess";
        private const string WindowMapName = @"Local\MisaVan_SingleProcessWindow";
        private const string PipeName = "MisaVan_IPCPipe";
        private const string PipeCommandPrefix = "MisaVan.exe ";
        private const uint WM_SWITCH_TO_REGULAR = 0x0401;
        private const int PipeConnectTimeout = 2000;

        private readonly Mutex _mutex;
        private readonly MemoryMappedFile _windowMap;

        public SingleProcess()
        {
            bool createdNew;
            _mutex = new Mutex(true, MutexName, out createdNew);
            IsFirstInstance = createdNew;
            if (createdNew)
            {
                // 主窗口句柄放在共享内存里, 后启动的实例从中读取
                _windowMap = MemoryMappedFile.CreateNew(WindowMapName, sizeof(long));
            }
        }

        public bool IsFirstInstance { get; private set; }

        /// <summary>
        /// 记下本实例主窗口的句柄
        /// </summary>
        public void SetCurrentProcessWindow(IntPtr hWnd)
        {
            using (MemoryMappedViewAccessor accessor = _windowMap.CreateViewAccessor())
            {
                accessor.Write(0, hWnd.ToInt64());
            }
        }

        /// <summary>
        /// 由后启动的实例调用: 把命令行参数交给已运行的实例; activate 时让它的主窗口显示到前台
        /// </summary>
        public void HandOverToFirstInstance(string arguments, bool activate)
        {
            SendToFirstInstance(arguments);
            if (!activate)
            {
                return;
            }

            IntPtr hWnd = GetFirstInstanceWindow();
            if (hWnd == IntPtr.Zero)
            {
                return;
            }

            // 前台窗口属于本进程, 允许已运行的实例把自己的窗口切到前台
            uint processId;
            NativeMethods.GetWindowThreadProcessId(hWnd, out processId);
            NativeMethods.AllowSetForegroundWindow(processId);
            NativeMethods.PostMessage(new HandleRef(null, hWnd), WM_SWITCH_TO_REGULAR, IntPtr.Zero, IntPtr.Zero);
        }

        public void Dispose()
        {
            if (_windowMap != null)
            {
                _windowMap.Dispose();
            }
            if (IsFirstInstance)
            {
                _mutex.ReleaseMutex();
            }
            _mutex.Dispose();
        }

        private static IntPtr GetFirstInstanceWindow()
        {
            try
            {
                using (MemoryMappedFile map = MemoryMappedFile.OpenExisting(WindowMapName))
                using (MemoryMappedViewAccessor accessor = map.CreateViewAccessor())
                {
                    return new IntPtr(accessor.ReadInt64(0));
                }
            }
            catch (FileNotFoundException)
            {
                // 已运行的实例刚刚退出
                return IntPtr.Zero;
            }
        }

        private static void SendToFirstInstance(string arguments)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                try
                {
                    client.Connect(PipeConnectTimeout);
                }
                catch (TimeoutException)
                {
                    // 已运行的实例的主窗口还没有开启 IPC 服务
                    return;
                }

                byte[] buffer = Encoding.Default.GetBytes(PipeCommandPrefix + arguments);
                client.Write(buffer, 0, buffer.Length);
                client.Flush();
            }
        }
    }
}
