using System;
using System.Reflection;
using System.Windows;
using Elvidor.Config;
using Elvidor.JobCenter;
using Elvidor.Local;
using Elvidor.Phone;
using Elvidor.PopupWnd;
using Elvidor.SystemUpdate;
using log4net;

namespace Elvidor
{
    /// <summary>
    /// 程序入口: 保证单实例, 启动各模块、WPF 应用和主窗口, 并向各模块发布程序生命周期的事件
    /// </summary>
    public class Program
    {
        public delegate void Win32DeviceChangedEventHandler(object sender, IntPtr wParam, IntPtr lParam);

        private const string UnhandledExceptionLogFileName = "unhandled_exception.log";

        private static ILog _logger = LogManager.GetLogger("App");
        private static Program s_instance;

        private volatile bool _isHalting;

        /// <summary>主窗口加载完成(sender 为主窗口)</summary>
        public event EventHandler MainWindowLoaded;
        /// <summary>主窗口加载完成后延迟一段时间, 后台业务开始工作</summary>
        public event EventHandler MainWindowLoadedDelaySeconds;
        /// <summary>主窗口收到 WM_DEVICECHANGE</summary>
        public event Win32DeviceChangedEventHandler Win32DeviceChanged;
        public event EventHandler MainWindowClosed;
        /// <summary>WPF 应用退出, 各模块释放自己</summary>
        public event EventHandler WpfApplicationExit;
        /// <summary>WPF 消息循环结束之后</summary>
        public event EventHandler AfterApplicationExit;

        private Program()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            AppVersionFull = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
        }

        public static Program Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// 程序正在退出, 后台线程据此停止工作
        /// </summary>
        public bool IsHalting
        {
            get { return _isHalting; }
        }

        public string AppVersionFull { get; private set; }

        public SingleProcess SingleProcess { get; private set; }

        [STAThread]
        public static void Main()
        {
            CommandLine.Init();
            s_instance = new Program();
            s_instance.Run();
        }

        private void Run()
        {
            using (SingleProcess singleProcess = new SingleProcess())
            {
                if (!singleProcess.IsFirstInstance)
                {
                    string[] args = Environment.GetCommandLineArgs();
                    singleProcess.HandOverToFirstInstance(string.Join(" ", args, 1, args.Length - 1), IsRegularStart());
                    return;
                }
                this.SingleProcess = singleProcess;

                Directory.ModuleInterface.Initialize();
                Directory.IDirectoryService directoryService = Directory.ModuleInterface.DirectoryService;
                Log.ModuleInterface.Initialize(directoryService.GetProgramAppDataPath());
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                _logger.Info("MisaVan " + AppVersionFull + " starts: " + Environment.CommandLine);

                ConfigService.Initialize(directoryService.GetInstalledPath(), directoryService.GetProgramAppDataPath());

                // 主窗口关闭即退出; 托盘和弹窗只在主窗口存在时有意义
                App app = new App();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                app.InitializeComponent();

                InitializeModules();
                SetupModules();

                app.Run();

                Raise(this.AfterApplicationExit, this);
                _logger.Info("MisaVan exits.");
            }
        }

        private static void InitializeModules()
        {
            Persistent.ModuleInterface.Initialize();
            PhoneModuleInterface.Initialize();
            LocalModuleInterface.Intialize();
            JobModuleInterface.Initialize();
            Backup.ModuleInterface.Initialize();
            OtaModuleInterface.Initialize();
            DeviceMonitor.ModuleInterface.Initialize();
            PopupModuleInterface.Initialize();
            Statis.ModuleInterface.Initialize();
        }

        /// <summary>
        /// 各模块订阅其他模块和程序的事件; Job 模块要用到 Phone 模块的对象, 弹窗请求之前日志器须已设置
        /// </summary>
        private static void SetupModules()
        {
            PhoneModuleInterface.Setup();
            LocalModuleInterface.Setup();
            JobModuleInterface.Setup();
            Backup.ModuleInterface.Setup();
            OtaModuleInterface.Setup();
            DeviceMonitor.ModuleInterface.Setup();
            Statis.ModuleInterface.Setup();
            PopupModuleInterface.Setup();
            Persistent.ModuleInterface.Setup();
        }

        /// <summary>
        /// 静默启动(USB 插入弹窗、N 天未扫描弹窗、安装后静默启动)之外都是常规启动
        /// </summary>
        private static bool IsRegularStart()
        {
            string openSource = CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource);
            return openSource != CommandLineConstants.KeyMainOpenSource_StartFromNDayNoScan
                && openSource != CommandLineConstants.KeyMainOpenSource_StartFromUsbPlugin
                && openSource != CommandLineConstants.KeyMainOpenSource_SilentStartAfterSetup;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            _logger.Fatal("Unhandled exception, the process terminates.", ex);

            UnhandledExceptionHelper helper = new UnhandledExceptionHelper(UnhandledExceptionLogFileName);
            helper.RecordException(ex);
            helper.ReleaseResources();
        }

        private static void Raise(EventHandler handler, object sender)
        {
            if (handler != null)
            {
                handler(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// App 启动完成: 创建并显示主窗口; 静默启动时主窗口大小为 0, 不出现在任务栏
        /// </summary>
        public void RaiseApplicationStartup(App app)
        {
            MainWindow mainWindow = new MainWindow(CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource));
            app.MainWindow = mainWindow;
            if (!mainWindow.IsRegularMode())
            {
                mainWindow.ShowInTaskbar = false;
            }
            mainWindow.Show();
        }

        public void RaiseApplicationExit(App app)
        {
            _isHalting = true;
            Raise(this.WpfApplicationExit, app);
        }

        public void RaiseMainWindowLoaded(MainWindow mainWindow)
        {
            Raise(this.MainWindowLoaded, mainWindow);
        }

        public void RaiseMainWindowLoadedDelaySeconds(MainWindow mainWindow)
        {
            Raise(this.MainWindowLoadedDelaySeconds, mainWindow);
        }

        public void RaiseWin32DeviceChanged(MainWindow mainWindow, IntPtr wParam, IntPtr lParam)
        {
            Win32DeviceChangedEventHandler handler = this.Win32DeviceChanged;
            if (handler != null)
            {
                handler(mainWindow, wParam, lParam);
            }
        }

        public void RaiseMainWindowClosing(MainWindow mainWindow)
        {
            //用户确认关闭主窗口(常规模式)
            _isHalting = true;
        }

        public void RaiseMainWindowClosed(MainWindow mainWindow)
        {
            _isHalting = true;
            Raise(this.MainWindowClosed, mainWindow);
        }
    }
}
