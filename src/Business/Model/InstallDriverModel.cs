/*
 * Downloads a driver setup program, installs it on a background thread, and exposes progress and
 * state as change-notifying properties for binding. BeginDownloadDriver joins any earlier worker,
 * then starts a thread running DoDownloadDriver. That method reuses a setup file already beside
 * the application, or fetches one through DownloadDriver into a cache folder and copies it there.
 * The worker then stops at ReadyToInstall unless DoInstallDriver has set the shared continue flag;
 * both sides check it under one lock. InstallDriver and RunExefile remove an earlier installation
 * and run the setup silently, while a timer moves InstallPercent forward and OnDriverStateChange
 * reports the outcome.
 */
using System;
using log4net;
using System.Windows;
using System.Windows.Media;
using Elvidor.Util;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Management;
using Elvidor.Config;
using Elvidor;
using Elvidor.Statis;

namespace Elvidor.Business.Model
{
    /// <summary>
    /// UniqueInstance hands out one shared instance, so every caller that uses it sees the same
    /// worker thread, state, flag and timer.
    /// </summary>
    internal class InstallDriverModel : ModelBase
    {
        /// <summary>
        /// Raised on the worker thread, not on the dispatcher, when a run ends in a download
        /// failure, an install result or an exception. A run that stops at ReadyToInstall raises
        /// nothing. Handlers that touch the UI must marshal to it themselves.
        /// </summary>
        public event DriverStateChange OnDriverStateChange;
        public delegate void DriverStateChange(DriverInstallState state);

        /// <summary>
        /// Worker started by BeginDownloadDriver. StopInstall joins it before a new one is created,
        /// so each call starts only after the previous run has ended.
        /// </summary>
        private Thread _installDriverThread;

        private DriverInstallState _driverState;

        private long _localFileSize;

        private int _downloadPercent;

        /// <summary>
        /// Exists only while DownloadDriver waits on the transfer. It is disposed and nulled
        /// afterwards, so CancleDownload has no effect outside that window.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource;

        private Dispatcher _dispatcher;

        private ILog _logger;

        private int _startGif;

        private bool _bBackgroundCancel;

        /// <summary>
        /// Device instance id given to BeginDownloadDriver and handed to DevconTools after a
        /// successful install. Retries started by DoInstallDriver pass null, which skips that step.
        /// </summary>
        private string _instanceId;

        /// <summary>
        /// Guards m_isContinueToInstall, together with the ReadyToInstall transition in
        /// DoDownloadDriver and the state checks in DoInstallDriver.
        /// </summary>
        private object m_isContinueToInstallLock = new object();
        /// <summary>
        /// Set only by DoInstallDriver. While it is false, the worker stops at ReadyToInstall once
        /// the file is in place, instead of running the installer.
        /// </summary>
        private bool m_isContinueToInstall = false;

        //driver file
        private string m_driverPath;
        /// <summary>
        /// Joined to the application base directory in the constructor. A file already at that path
        /// is installed without any download.
        /// </summary>
        private string m_driverFileExeName = "ODB_Driver_Setup.exe";
        private bool _disposed = false;

        private bool m_isCloseBtnEnable = false;

        /// <summary>
        /// Values 0 to 50 come from the download half; values from 50 upward come from the install
        /// half. StopInstall resets it to 0.
        /// </summary>
        private int _installPercent = 0;

        /// <summary>
        /// Created with an Infinite due time, so it stays idle until InstallDriver starts it. Its
        /// callback runs on a thread-pool thread.
        /// </summary>
        private Timer m_installDriverTimer;
        /// <summary>
        /// Cache-folder copy of the last download. It is deleted together with the local copy when
        /// the installer exits non-zero, so the next run downloads afresh.
        /// </summary>
        private string m_downloadPath;
        #region ctor

        /// <summary>
        /// Constructor
        /// </summary>
        public InstallDriverModel()
        {
            _dispatcher = Application.Current.Dispatcher;
            _logger = LogManager.GetLogger("InstallDriverModel");
            m_driverPath = AppDomain.CurrentDomain.BaseDirectory;
            m_driverPath = Path.Combine(m_driverPath, m_driverFileExeName);
            _logger.Error("Driver Path : " + m_driverPath);
            // Due time Infinite keeps the timer from firing until InstallDriver calls Change.
            m_installDriverTimer = new Timer(InstallDriverTimerCallBack, null, Timeout.Infinite, 1500);
        }

        protected override void Dispose(bool disposing)
        {
            // Repeat calls return early, so CancelSubscribes runs at most once.
            if (_disposed)
            {
                return;
            }

            CancelSubscribes();
            _disposed = true;
        }

        public override void CancelSubscribes()
        {
        }
        #endregion ctor
        #region Properties

        /// <summary>
        /// 取消是否在后台,如果在后台的话，进度界面需要显示“安装已取消”
        /// </summary>
        public bool BBackgroundCancel
        {
            get { return _bBackgroundCancel; }
            set { _bBackgroundCancel = value; }
        }
        public DriverInstallState DriverState
        {
            get
            {
                return _driverState;
            }

            protected set
            {
                // Acts only on a real change. The close button is disabled in ReadyToDownload and
                // installing and enabled in every other state, downloading included; then bindings
                // are notified.
                if (_driverState != value)
                {
                    _driverState = value;
                    if (_driverState == DriverInstallState.ReadyToDownload 
                        || _driverState == DriverInstallState.installing)
                    {
                        CloseBtnIsEnabled = false;
                    }
                    else
                        CloseBtnIsEnabled = true;
                    RaisePropertyChanged("DriverState");
                }
            }
        }

        public bool CloseBtnIsEnabled
        {
            get { return m_isCloseBtnEnable; }
            set
            {
                if (m_isCloseBtnEnable != value)
                {
                    m_isCloseBtnEnable = value;
                    RaisePropertyChanged("CloseBtnIsEnabled");
                }
            }
        }

        /// <summary>
        /// 提示的图片，根据win系列选择不同图片
        /// </summary>
        public System.Windows.Media.ImageSource PromptImage
        {
            get
            {
                BitmapImage bmp;
                // A new BitmapImage is built on every read.
                if (CommonUtil.IsWin7System())
                {
                    bmp = new BitmapImage(new Uri("pack://application:,,,/images/win7_warning.png", UriKind.Absolute));
                }
                else
                    bmp = new BitmapImage(new Uri("pack://application:,,,/images/xp_warning.png", UriKind.Absolute));
                return bmp;
            }
        }
        /// <summary>
        /// 提示文字，根据win系列不同
        /// </summary>
        public string PromptText
        {
            get
            {
                return (CommonUtil.IsWin7System()) ? "安装过程中可能会弹出下面的页面，请点击【始终安装此驱动】"
                    : "安装过程中可能会弹出下面的页面，请点击【下一步】";
            }
        }


        /// <summary>
        /// 获取或设置播放开关
        /// </summary>
        public int StartGif
        {
            get { return _startGif; }
            set
            {
                if (value != _startGif)
                {
                    _startGif = value;
                    RaisePropertyChanged("StartGif");
                }
            }
        }

        /// <summary>
        /// 获取下载进度
        /// </summary>
        public int DownloadPercent
        {
            get { return _downloadPercent; }

            private set
            {
                // The download fills the first half of the bar: InstallPercent becomes half the
                // download percent by integer division, so 80 gives 40 and 99 gives 49.
                if (_downloadPercent != value)
                {
                    _downloadPercent = value;
                    RaisePropertyChanged("DownloadPercent");
                    //The install percent is half of the longth.
                    InstallPercent = _downloadPercent / 2;
                }
            }
        }

        /// <summary>
        /// 安装的进度
        /// </summary>
        public int InstallPercent
        {
            get { return _installPercent; }
            private set
            {
                if (_installPercent != value)
                {
                    _installPercent = value;
                    RaisePropertyChanged("InstallPercent");
                }
            }
        }

        /// <summary>
        /// 定时器定时执行安装的进度
        /// </summary>
        /// <param name="state"></param>
        private void InstallDriverTimerCallBack(object state)
        {
                // Adds one per tick and has no cap of its own, so the value rises until the timer
                // is parked. Starting from 50, the seven ticks in the first ten seconds bring it
                // to 57.
                InstallPercent++;
        }

        /// <summary>
        /// 已下载大小
        /// </summary>
        public long LocalFileSize
        {
            get { return _localFileSize; }

            // Only stores the value; unlike the other properties it raises no change notification.
            protected set
            {
                if (_localFileSize != value)
                {
                    _localFileSize = value;
                }
            }
        }

        #endregion

        public static InstallDriverModel UniqueInstance
        {
            get
            {
                // The constructor reads Application.Current.Dispatcher, so the first access needs
                // a running WPF Application.
                return Singleton<InstallDriverModel>.UniqueInstance;
            }
        }

        private void StopInstall()
        {
            // Join blocks the caller until the previous worker has finished its whole download and
            // install, so a new run never overlaps an old one.
            if (_installDriverThread != null)
            {
                _installDriverThread.Join();
                _installDriverThread = null;
            }
            // Parking the timer and zeroing InstallPercent makes the next run start its bar from
            // 0.
            if(m_installDriverTimer!=null)
                m_installDriverTimer.Change(Timeout.Infinite, 1500);
            InstallPercent = 0;
        }

        /// <summary>
        /// 执行驱动下载工作
        /// </summary>
        private void DoDownloadDriver(string url)
        {
            // Setting downloading also re-enables the close button through the DriverState setter.
            DriverState = DriverInstallState.downloading;
            bool isNeedDownload = false;
            string driverPath = null;
            //确定驱动文件路径
            if (string.IsNullOrEmpty(m_driverPath))
            {
                // Reached only if m_driverPath is empty. The constructor always sets it, so the
                // current directory serves as a fallback.
                try
                {
                    //取第一候补路径
                    m_driverPath = Environment.CurrentDirectory;
                    m_driverPath = Path.Combine(m_driverPath, m_driverFileExeName);
                }
                catch (Exception ex)
                {
                    _logger.Error("Combine path failed: " + ex.Message);
                }
            }

            // An existing file at m_driverPath is used without downloading and without any check
            // of its contents.
            if (!File.Exists(m_driverPath))
            {
                isNeedDownload = true;
            }
            else
            {
                //本地已有驱动文件，直接使用
                driverPath = m_driverPath;
            }


            if (isNeedDownload)
            {
                //尝试从网上下载驱动文件
                _logger.Info("Need download and start to download.URL; " + url);

                //下载文件url
                if (Elvidor.Config.ConfigService.SysProfile.IsDebugWebServer())
                {
                    // The url argument is only logged. The address actually used comes from app
                    // settings, using the debug key when the debug web server is configured, which
                    // is why retries can pass null.
                    url = System.Configuration.ConfigurationManager.AppSettings["DriverDownloadUrlDebug"];
                }
                else
                {
                    url = System.Configuration.ConfigurationManager.AppSettings["DriverDownloadUrl"];
                }

                //得到驱动缓存路径
                string path = this.GetCacheDir();
                // The cache file name is the text after the last '/': for example,
                // .../drv/setup.exe gives setup.exe. A url with no '/' is used whole.
                string fileName = url.Substring(url.LastIndexOf('/') + 1);
                string driverFileExePath = string.Format("{0}\\{1}", path, fileName);
                m_downloadPath = driverFileExePath;
                //检查是否需要强制重新下载驱动文件,如果文件已存在则删除缓存目录中的文件,保证重新下载的驱动是最新的
                try
                {
                    // A failed delete is only logged, and the download still proceeds.
                    if (File.Exists(driverFileExePath))
                    {
                        File.Delete(driverFileExePath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Delete driver cache directory failed.Error: " + ex.Message);
                }


                //下载驱动文件
                if (!DownloadDriver(url, driverFileExePath))
                {
                    _logger.Debug("Download driver files failed.");
                    DriverState = DriverInstallState.download_failed;
                    return;
                }
                _logger.Debug("Download driver files finish.");
                // Checked again because a true result from DownloadDriver does not by itself show
                // that the file is on disk.
                if (!File.Exists(driverFileExePath))
                {
                    _logger.Error("Download driver file failed.Path: " + driverFileExePath);
                    DriverState = DriverInstallState.download_failed;
                    //写统计项
                    ModuleInterface.Action(10014, 1, 0, "FAILED", "1");
                    return;
                }

                //下载到本地缓存路径成功
                //将其copy 到父目录下，replace设为true
                try
                {
                    // Overwrites the setup file beside the application, so later runs find it and
                    // skip the download. A failed copy counts as a download failure.
                    File.Copy(driverFileExePath, m_driverPath, true);
                }
                catch (Exception ex)
                {
                    _logger.Error("Copy dirver file failed. error = " + ex.Message);
                    DriverState = DriverInstallState.download_failed;
                    //写统计项
                    ModuleInterface.Action(10014, 1, 0, "FAILED", "2");
                    return;
                }
                //写统计项
                ModuleInterface.Action(10014, 1, 0, "SUCCEED", "");
            }
            else
            {
                _logger.Info("No need to download and start to install driver.");
            }
            // From here the installer always runs from m_driverPath, whether the file was
            // downloaded or already there.
            driverPath = m_driverPath;

            //如果没有取消，开始安装
            lock (m_isContinueToInstallLock)
            {
                // ReadyToInstall is published inside the lock. Either DoInstallDriver has already
                // set the flag and installation continues here, or DoInstallDriver sees
                // ReadyToInstall afterwards and starts a fresh run, which finds the copied file
                // and skips the download.
                DriverState = DriverInstallState.ReadyToInstall;
                if (!m_isContinueToInstall)
                {
                    return;
                }
            }

            InstallDriver(driverPath);
            // InstallDriver never parks the timer itself, so it is parked here after every install
            // outcome.
            m_installDriverTimer.Change(Timeout.Infinite, 1500);
            // 驱动装好后拨插发现驱动问题的USB设备，让它用上新驱动
            if (DriverState == DriverInstallState.install_succeed && _instanceId != null)
            {
                DevconTools.StartDevconProcess(_instanceId);
            }
            // Copying the delegate to a local before the null check keeps a handler that
            // unsubscribes between the check and the call from causing a null invocation.
            DriverStateChange stateHandler = this.OnDriverStateChange;
            if (stateHandler != null)
            {
                stateHandler(this.DriverState);
            }
        }
        /// <summary>
        /// 获取驱动缓存目录
        /// </summary>
        /// <returns></returns>
        private string GetCacheDir()
        {
            // The folder lives under the program's app-data path. A creation failure is only
            // logged and the path is returned anyway, so later file steps can fail on a missing
            // folder.
            Elvidor.Directory.IDirectoryService directoryService = Elvidor.Directory.ModuleInterface.DirectoryService;
            string programDir = directoryService.GetProgramAppDataPath();
            string pathFile = Path.Combine(programDir, "driverCache");
            //本地存储路径不存在则创建
            if (!System.IO.Directory.Exists(pathFile))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(pathFile);
                }
                catch (Exception e)
                {
                    _logger.Error("CreateDirectory failed. Error : " + e.Message);
                }
            }
            return pathFile;
        }
        private int CalculatePercent(Int64 total, Int64 procceed)
        {
            // A non-positive total gives 0 instead of dividing by zero. Otherwise the
            // multiplication comes first to keep precision: for example, 50 of 200 gives 5000 /
            // 200 = 25.
            if (total <= 0)
            {
                return 0;
            }
            return (int)((procceed * 100) / total);
        }

        ///<summary>
        ///下载驱动文件
        ///</summary>
        ///<param name="url"></param>
        ///<param name="path"></param>
        ///<returns></returns>
        private bool DownloadDriver(string url, string path)
        {
            _logger.Error("Driver download path : " + path);
            // Zeroing DownloadPercent also zeroes InstallPercent through its setter, but only when
            // the old download value was non-zero.
            DownloadPercent = 0;
            LocalFileSize = 0;

            // Stored in the field so that CancleDownload, called from another thread, can cancel
            // the blocking Invoke below.
            _cancelTokenSource = new CancellationTokenSource();
            Yzf.Http.IHttpDownload operationDownload = Yzf.Http.Configurator.GetManager().CreateDownload("ContinuableDownloadStrategy");
            // Each progress report flows straight into DownloadPercent, and through its setter
            // into InstallPercent.
            operationDownload.ProgressChanged += new EventHandler<Yzf.Http.HttpProgressEventArgs>(
                   delegate(object sender, Yzf.Http.HttpProgressEventArgs e)
                   {
                       DownloadPercent = e.Percent;
                   });
            // Invoke blocks the worker until the transfer ends; only a true result counts as
            // success.
            if (operationDownload.Invoke(url, path, _cancelTokenSource.Token))
            {
                //download finish
                if (this._cancelTokenSource != null)
                {
                    this._cancelTokenSource.Dispose();
                    this._cancelTokenSource = null;
                }
                
                return true;
            }

            //log fail 
            this.DriverState = DriverInstallState.download_failed;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            if (this._cancelTokenSource != null)
            {
                this._cancelTokenSource.Dispose();
                this._cancelTokenSource = null;
            }
            String message = operationDownload.GetLastErrorMessage();
            //写统计项
            ModuleInterface.Action(10014, 1, 0, "FAILED", "0" + operationDownload.GetLastErrorMessage());
            return false;
        }

        /// <summary>
        /// 安装驱动
        /// </summary>
        /// <param name="installExe"></param>
        private void InstallDriver(string installExe)
        {
            // Empty only when called without a path; DoDownloadDriver always passes m_driverPath.
            if (string.IsNullOrEmpty(installExe))
            {
                //取第一候补路径
                installExe = Environment.CurrentDirectory;
                installExe = Path.Combine(installExe, m_driverFileExeName);
            }

            DriverState = DriverInstallState.installing;
            //安装进度从50可以开始
            InstallPercent = 50;
            // The timer fires one second later and then every 1.5 s, moving the bar past 50 while
            // the setup program runs.
            m_installDriverTimer.Change(1000, 1500);
            if (!File.Exists(installExe))
            {
                _logger.Error("Driver file is not exist.Path: " + installExe);
                DriverState = DriverInstallState.install_failed;
                return;
            }


            _logger.Info("AutoInstallDriver file is exist. and begin to run this.");

            //运行安装程序，直接进行安装，先删除命令
            if (!RunExefile(installExe))
            {
                // Any false result from RunExefile, whether a launch exception or a non-zero exit
                // code, is reported as install_failed.
                _logger.Error("Install driver failed.Start exe process failed.");
                DriverState = DriverInstallState.install_failed;
                //写统计项
                ModuleInterface.Action(10030, 1, 0, "0");
                return;
            }

            _logger.Info("Install driver succeed.");
            DriverState = DriverInstallState.install_succeed;
            InstallPercent = 100;
            //写统计项
            ModuleInterface.Action(10030, 1, 0, "1");
        }

        /// <summary>
        /// 运行参数安装文件
        /// </summary>
        /// <param name="installExe"></param>
        /// <returns></returns>
        private bool RunExefile(string installExe)
        {
            // Removes an earlier installation found through its Uninstall registry entry, then
            // runs the new setup and waits for it. Returns true only when setup exits with code 0.
            DriverState = DriverInstallState.installing;
            //先删除之前安装目录工具
            using (RegistryKey regFolder = CommonUtil.RegOpenLocalMachine())
            {
                if (regFolder != null)
                {
                    using (RegistryKey regSub = CommonUtil.RegOpenSubKey(regFolder, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5285EF7B-A781-488E-99DC-CF75F58196E4}_is1"))
                    {
                        if (regSub != null)
                        {
                            String uninstallExePath;
                            using (regSub)
                            {
                                uninstallExePath = (String)regSub.GetValue("UninstallString".ToString());
                                //字符串尾部有""
                                if (!String.IsNullOrEmpty(uninstallExePath) && uninstallExePath.LastIndexOf("\"") == uninstallExePath.Length - 1)
                                {
                                    uninstallExePath = uninstallExePath.Substring(1, uninstallExePath.Length - 2);
                                }
                            }
                            //driver has been installed
                            if (!String.IsNullOrEmpty(uninstallExePath) && File.Exists(uninstallExePath))
                            {
                                // The uninstaller runs silently and is waited for. An error is
                                // only logged, and the new setup still runs.
                                using (var processInstaller = new Process())
                                {
                                    try
                                    {
                                        processInstaller.StartInfo = new ProcessStartInfo(uninstallExePath);
                                        processInstaller.StartInfo.Arguments = " /VERYSILENT";
                                        processInstaller.StartInfo.UseShellExecute = false;
                                        processInstaller.StartInfo.CreateNoWindow = true;
                                        processInstaller.Start();
                                        processInstaller.WaitForExit();
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error("processUninstall driver execute failed. Error: " + ex.Message);
                                    }
                                    processInstaller.Close();
                                }
                            }
                        }
                    }
                }
            }
            
            //开始安装
            using (Process processInstall_isExist = new Process())
            {
                try
                {
                    // Setup runs from its own folder with no window and no restart, and
                    // WaitForExit holds the worker until setup ends.
                    processInstall_isExist.StartInfo = new ProcessStartInfo(installExe);
                    processInstall_isExist.StartInfo.WorkingDirectory = Path.GetDirectoryName(installExe);

                    processInstall_isExist.StartInfo.Arguments = "/sp- /verysilent /norestart";
                    processInstall_isExist.StartInfo.UseShellExecute = false;
                    processInstall_isExist.StartInfo.CreateNoWindow = true;
                    processInstall_isExist.StartInfo.ErrorDialog = true;
                    processInstall_isExist.Start();
                    processInstall_isExist.WaitForExit();
                    // A non-zero exit deletes both the local and the cached setup file, so the
                    // next attempt downloads a fresh copy. An exception returns false but keeps
                    // both files.
                    if (processInstall_isExist.ExitCode != 0)
                    {
                        if (!String.IsNullOrEmpty(m_driverPath) && File.Exists(m_driverPath))
                        {
                            File.Delete(m_driverPath);
                        }
                        if (!String.IsNullOrEmpty(m_downloadPath) && File.Exists(m_downloadPath))
                        {
                            File.Delete(m_downloadPath);
                        }
                        processInstall_isExist.Close();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("process instll drievr execute failed. Error: " + ex.Message);
                    return false;
                }
                processInstall_isExist.Close();
                return true;
            }

        }

        /// <summary>
        /// The call blocks until any previous run finishes, because StopInstall joins the old
        /// worker. It must not be called on the worker thread, for example from an
        /// OnDriverStateChange handler, since the thread would then join itself.
        /// </summary>
        public void BeginDownloadDriver(string url, string instanceId)
        {
            this._instanceId = instanceId;

            StopInstall();      
            
            _installDriverThread = new Thread(() =>
            {
                try
                {
                    // DoDownloadDriver returns early on download failure without raising the
                    // event, so it is raised here instead.
                    this.DoDownloadDriver(url);
                    // 下载失败也通知等待安装结果的窗口
                    DriverStateChange failedHandler = this.OnDriverStateChange;
                    if (this.DriverState == DriverInstallState.download_failed && failedHandler != null)
                    {
                        failedHandler(this.DriverState);
                    }
                }
                catch (Exception ex)
                {
                    // When RethrowInGui returns false, the exception is rethrown and leaves this
                    // thread unhandled. Otherwise the run is reported as install_failed.
                    if (!DispatchedException.RethrowInGui(ex, null))
                        throw;
                    this.DriverState = DriverInstallState.install_failed;
                    DriverStateChange stateHandler = this.OnDriverStateChange;
                    if (stateHandler != null)
                    {
                        stateHandler(this.DriverState);
                    }
                }
            });
            _installDriverThread.Name = "Dirver_InstallerThread";
            // As a background thread it does not keep the process alive if the application exits
            // mid-run.
            _installDriverThread.IsBackground = true;
            _installDriverThread.Start();
        }

        /// <summary>
        /// Has an effect only while DownloadDriver waits on Invoke, because the source is null at
        /// every other time.
        /// </summary>
        public void CancleDownload()
        {
            if (this._cancelTokenSource != null)
            {
                this._cancelTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Kills the first running process named AutoInstallDriver, compared case-insensitively,
        /// then stops looking. A failed kill is only logged.
        /// </summary>
        public void CancleInstallDriverProcess()
        {
            Process[] p = Process.GetProcesses();
            foreach(Process p1 in p)
            {
                if (p1.ProcessName.Equals("AutoInstallDriver", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        _logger.Info("Kill auto install driver process.");
                        p1.Kill();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Kill auto install driver process failed." + e.Message);
                    }
                    p1.Dispose();
                    p1.Close();
                    break;
                }
            }
        }

        /// <summary>
        /// Chooses by the current state, under the lock the worker also uses. Before the download
        /// starts, it only sets the flag for the worker to pick up. After a download failure, a
        /// finished install, or a ReadyToInstall stop, it sets the flag and starts a fresh run.
        /// During downloading or installing, or when already flagged in ReadyToInstall, it does
        /// nothing.
        /// </summary>
        public void DoInstallDriver()
        {
            try
            {
                lock (m_isContinueToInstallLock)
                {
                    if (this.DriverState == DriverInstallState.ReadyToDownload)
                    {
                        //还没开始下驱动， holder is in ReadyToDownload页面进度条
                        this.m_isContinueToInstall = true;
                        return;
                    }
                    if (this.DriverState == DriverInstallState.download_failed)
                    {
                        this.m_isContinueToInstall = true;
                        // Fresh runs pass null for the url, which DoDownloadDriver replaces from
                        // settings, and for the device id, so no device is re-plugged afterwards.
                        this.BeginDownloadDriver(null, null);
                        return;
                    }
                    if (this.DriverState == DriverInstallState.ReadyToInstall)
                    {
                        if (!m_isContinueToInstall)
                        {
                            m_isContinueToInstall = true;
                            // The file was already copied into place, so this run skips the
                            // download and goes straight to installing.
                            this.BeginDownloadDriver(null, null);
                            return;
                        }
                    }
                    if (this.DriverState == DriverInstallState.install_failed
                        || this.DriverState == DriverInstallState.install_succeed)
                    {
                        this.m_isContinueToInstall = true;
                        this.BeginDownloadDriver(null, null);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions, such as one from starting the worker thread, are only logged.
                this._logger.Error(e.Message);
            }
        }

    }
}
