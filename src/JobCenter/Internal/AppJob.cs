/*
 * Represents one app job that downloads an APK to the PC and then installs it on the connected
 * phone, with its state exposed to WPF bindings through change notifications. BuildOnline or
 * BuildOnline2 create a job in the Unstarted state. DoDownloadWork fetches the file, and the icon
 * when only its URL is known, into a reusable temp file and moves the job to InstallPending.
 * DoInstallWork then syncs the file with the local package model, pushes it to the phone and runs
 * pm install, trying several install locations in turn. PauseAsync and CancelAsync may be called
 * from another thread: they set a shared volatile flag that the worker polls at each checkpoint,
 * and they cancel the active download token. Each outcome is written to LastError and RunningState
 * and reported to the Statis module.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;

using log4net;

using Yzf.Threading;
using Yzf.Http;
using Elvidor.Statis;
using Elvidor.Phone;
using Elvidor.Business;
using Elvidor.Local;
using Elvidor.Phone.Internal;
using Elvidor.Directory;

namespace Elvidor.JobCenter.Internal
{
    using PerformanceCounter = Elvidor.Statis.PerformanceCounter;
    /// <summary>
    /// Setters of bound properties raise RaisePropertyChanged only when the value really changes,
    /// so writing the same state again does not refresh bindings.
    /// </summary>
    public class AppJob : EntityModelBase, IAppJob
    {
        /// <summary>
        /// Shared placeholder job whose package name is ".." and whose other fields keep their
        /// default values.
        /// </summary>
        public static readonly AppJob Empty = new AppJob() { AppPackageName = ".." };

        #region 内部字段

        /// <summary>
        /// Values for _cancelFlag; the worker reads them in CheckCancelAndHandleState.
        /// </summary>
        private const int CancelNone = 0;
        private const int CancelUsrPause = 1;
        private const int CancelUsrCancel = 2;
        /// <summary>
        /// Volatile because PauseAsync and CancelAsync write it on the caller's thread while the
        /// download or install loop reads it on the worker thread. It is reset to CancelNone at the
        /// start of each Do*Work call, and CheckCancelAndHandleState does not clear it.
        /// </summary>
        private volatile int _cancelFlag = CancelNone;   // 1-User Pause, 2-User Cancel

        private bool _isSelected = false;

        private string _fileUrl;
        private long _fileSize;
        /// <summary>
        /// Volatile because the worker thread writes it while UI code reads it.
        /// </summary>
        private volatile string _localFile;
        /// <summary>
        /// Written from the download's ProgressChanged callback, which can run on a thread other
        /// than the reader's.
        /// </summary>
        private volatile int _progressPercent;

        private string _appSource;
        private string _appPackageName;
        private int _appVersiCode;
        private string _appDisplayName;
        private byte[] _appIcon { get; set; }
        /// <summary>
        /// Cache of the decoded icon, filled only by a successful decode in IconImage.
        /// </summary>
        private object _iconImage = null; // 存 BitmapImage；字段不用 WPF 类型，没有 WPF 的环境也能加载任务类

        /// <summary>
        /// These three are volatile because the install and download threads write them while
        /// bindings read them from the UI thread.
        /// </summary>
        private volatile AppJobRunningState _runningState;
        private volatile AppJobError _appJobError;
        private volatile string _errorMessage;

        /// <summary>
        /// Read by DoDownloadWork, which fetches the icon bytes only while AppIcon is still null.
        /// </summary>
        private string _iconUrl = null; // 当 data_url 字段为空时，才启用该字段

        private bool _isUpgradeJob = false;

        #endregion

        #region 公共属性


        #region 任务调度标识

        /// <summary>
        /// Marks where the job was scheduled from; nothing in this class reads it.
        /// </summary>
        public ScheduleFromType ScheduleFrom { get; set; }

        #endregion


        #region 选择标识

        /// <summary>
        /// Selection flag for list UIs; it does not affect download or install.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        #endregion


        public string FileUrl
        {
            get { return _fileUrl; }
            private set { _fileUrl = value; }
        }

        public long FileSize
        {
            get { return _fileSize; }
            private set { _fileSize = value; }
        }

        public string LocalFile
        {
            get { return _localFile; }
            private set { _localFile = value; }
        }

        /// <summary>
        /// Driven by the download's ProgressChanged event, so its value is only meaningful during
        /// DoDownloadWork.
        /// </summary>
        public int ProgressPercent
        {
            get { return _progressPercent; }
            private set
            {
                if (_progressPercent != value)
                {
                    _progressPercent = value;
                    RaisePropertyChanged("ProgressPercent");
                }
            }
        }

        public string AppSource
        {
            get { return _appSource; }
            private set { _appSource = value; }
        }

        public string AppPackageName
        {
            get { return _appPackageName; }
            private set { _appPackageName = value; }
        }

        public int AppVersionCode
        {
            get { return _appVersiCode; }
            private set { _appVersiCode = value; }
        }

        public string AppDisplayName
        {
            get { return _appDisplayName; }
            private set { _appDisplayName = value; }
        }

        /// <summary>
        /// The setter raises "IconImage" rather than "AppIcon", because bindings show the decoded
        /// image and must re-read IconImage once the bytes arrive, for example after
        /// DownloadIconData.
        /// </summary>
        public byte[] AppIcon
        {
            get { return _appIcon; }
            private set 
            { 
                _appIcon = value; 
                RaisePropertyChanged("IconImage");
            }
        }

        /// <summary>
        /// Decodes AppIcon into a BitmapImage the first time it is read and reuses it afterwards.
        /// VerifyAccess throws when the read is not on the dispatcher thread. A missing
        /// Application.Current makes the Dispatcher access throw, and undecodable bytes throw in
        /// EndInit. Every such exception is caught and the default icon is returned without
        /// caching, so a later read on the UI thread tries again.
        /// </summary>
        public BitmapImage IconImage
        {
            get
            {
                if (_iconImage == null && this.AppIcon != null)
                {
                    try
                    {
                        // 不能跨线程操作 BitmapImage, 需要优化到 UI 线程 Dispatcher 上绑定该对象
                        Application.Current.Dispatcher.VerifyAccess();

                        var iconImage = new BitmapImage();
                        iconImage.BeginInit();
                        iconImage.StreamSource = new System.IO.MemoryStream(AppIcon);
                        iconImage.EndInit();
                        _iconImage = iconImage;
                    }
                    catch (Exception) // 当 byte[] AppIcon 为非有效的图片时，转换将会出错
                    {
                        return ResourceConsts.DefaultAppIcon;
                    }
                }

                // Reached with a null cache only when AppIcon is null, for example a BuildOnline2
                // job whose icon has not been downloaded yet.
                if (_iconImage == null)
                    return ResourceConsts.DefaultAppIcon;

                return (BitmapImage)_iconImage;
            }
        }

        public bool IsUpgradeJob
        {
            get { return _isUpgradeJob; }
            private set { _isUpgradeJob = value; }
        }

        /// <summary>
        /// The worker methods set this directly. InstallCompleted is the end state for success,
        /// failure and user cancel alike, so callers must check LastError to tell them apart.
        /// </summary>
        public AppJobRunningState RunningState
        {
            get { return _runningState; }
            set
            {
                if (_runningState != value)
                {

                    _runningState = value;
                    RaisePropertyChanged("RunningState");
                }
            }
        }

        /// <summary>
        /// Succeed together with InstallCompleted also covers the case where the install was
        /// skipped because a higher version is already on the phone.
        /// </summary>
        public AppJobError LastError
        {
            get { return _appJobError; }
            set
            {
                if (_appJobError != value)
                {
                    _appJobError = value;
                    RaisePropertyChanged("LastError");
                }
            }
        }

        /// <summary>
        /// Holds ret.ToString() from the last pm install attempt, on success as well as on failure;
        /// both factories start it as "".
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    RaisePropertyChanged("ErrorMessage");
                }
            }
        }

        public string IconUrl
        {
            get { return _iconUrl; }
            private set { _iconUrl = value; }
        }


        #endregion

        #region 公共方法

        /// <summary>
        /// Creates a not-yet-started job whose icon bytes are already known, so DoDownloadWork will
        /// not fetch an icon.
        /// </summary>
        public static AppJob BuildOnline(string source, string fileUrl, string localFile, string packageName,
            int versionCode, string displayName, byte[] iconData, long fileSize)
        {
            var phoneModel = Phone.PhoneModuleInterface.PhoneModel;

            return new AppJob()
            {
                FileUrl = fileUrl,
                LocalFile = localFile,
                AppSource = source,
                AppPackageName = packageName,
                AppVersionCode = versionCode,
                AppDisplayName = displayName,
                AppIcon = iconData,
                RunningState = AppJobRunningState.Unstarted,
                LastError = AppJobError.Succeed,
                IsUpgradeJob = false,
                ErrorMessage = "",
                FileSize = fileSize
            };
        }

        /// <summary>
        /// Same as BuildOnline, except the icon is given as a URL. AppIcon stays null until
        /// DoDownloadWork calls DownloadIconData, and IconImage shows the default icon until then.
        /// </summary>
        public static AppJob BuildOnline2(string source, string fileUrl, string localFile, string packageName,
            int versionCode, string displayName, string iconUrl, long fileSize)
        {
            var phoneModel = Phone.PhoneModuleInterface.PhoneModel;
            return new AppJob()
            {
                FileUrl = fileUrl,
                LocalFile = localFile,
                AppSource = source,
                AppPackageName = packageName,
                AppVersionCode = versionCode,
                AppDisplayName = displayName,
                AppIcon = null,
                IconUrl = iconUrl,
                RunningState = AppJobRunningState.Unstarted,
                LastError = AppJobError.Succeed,
                IsUpgradeJob = false,
                ErrorMessage = "",
                FileSize = fileSize
            };
        }

        /// <summary>
        /// Returns the job to Unstarted with no error so it can be scheduled again. The cancel
        /// flag, progress, LocalFile and the kept temp path are left as they are.
        /// </summary>
        public void ResetState()
        {
            this.LastError = AppJobError.Succeed;
            this.RunningState = AppJobRunningState.Unstarted;
        }

        /// <summary>
        /// Only the path is wanted. The stream the directory service opens is closed at once, and
        /// the file name is derived from AppPackageName inside the managed directory. tempFile is
        /// an out argument, so it is always assigned when the call returns normally, even if the
        /// stream is null.
        /// </summary>
        private string GetDownloadTempFile()
        {
            string tempFile;
            using (var stream = Directory.ModuleInterface.DirectoryService.OpenTempInManagedDir(this.AppPackageName, out tempFile))
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }

            return tempFile;
        }

        /// <summary>
        /// Records a download result under a fixed action id: "OK" on success, otherwise the
        /// failure message, together with FileUrl.
        /// </summary>
        protected void StatisDownloadResult(bool succeed, string failMessage)
        {
            Statis.ModuleInterface.Action(
                14012, 1, 0, succeed ? "OK" : failMessage, this.FileUrl);
        }

        /// <summary>
        /// Downloads the icon into memory, which is why no target file is passed. It uses its own
        /// token source separate from _ctsDownload, so PauseAsync and CancelAsync do not reach it.
        /// If the download fails nothing changes and AppIcon stays null, so the next DoDownloadWork
        /// tries again.
        /// </summary>
        private void DownloadIconData()
        {
            using (var cts = new System.Threading.CancellationTokenSource())
            {
                var icon = Configurator.GetManager().CreateDownload("OverrideDownloadStrategy");
                if (icon.Invoke(IconUrl, null, cts.Token))
                {
                    // Setting AppIcon raises the IconImage change so bound views pick up the new
                    // icon.
                    AppIcon = icon.GetDownloadedData();

                    var model = Local.LocalModuleInterface.LocalModel;

                    if (model != null)
                    {
                        var pak = model.FindAppPackage(AppPackageName);
                        // Backfills the icon in the local package record only when that record has
                        // none, so an existing icon is never overwritten.
                        if (pak != null && pak.IconData == null)
                        {
                            model.UpdateAppPackageIcon(pak, AppIcon);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Temp path kept across runs, so a paused or failed download restarts into the same file
        /// with the continuable strategy. It is set to null only after a successful download.
        /// </summary>
        private string _downloadFile = null;

        /// <summary>
        /// Volatile because PauseAsync and CancelAsync read it from other threads. It is replaced
        /// at the start of every DoDownloadWork run.
        /// </summary>
        private volatile System.Threading.CancellationTokenSource _ctsDownload;

        /// <summary>
        /// Runs the download phase synchronously on the calling thread. It ends in one of four
        /// states: InstallPending on success, DownloadPaused on pause, InstallCompleted with
        /// UserAborted on cancel, or InstallCompleted with Download_InternetError on any other
        /// failure.
        /// </summary>
        public void DoDownloadWork()
        {
            // Clears the pause or cancel request of an earlier run so it does not stop this one.
            _cancelFlag = CancelNone;
            this.LastError = AppJobError.Succeed;

            // Catches a pause or cancel that arrived on another thread after the flag was cleared.
            if (CheckCancelAndHandleState(true))
                return;

            // Reuses the previous temp file when one is left over, so that resuming continues
            // rather than restarts.
            if (_downloadFile == null)
            {
                _downloadFile = GetDownloadTempFile();
            }

            // The old token source may already be cancelled. It is disposed and replaced so that
            // PauseAsync and CancelAsync act on this run's token.
            if (_ctsDownload != null)
            {
                _ctsDownload.Dispose();
                _ctsDownload = null;
            }

            _ctsDownload = new System.Threading.CancellationTokenSource();

            // The icon is fetched first and synchronously, so a slow icon server delays the start
            // of the main download.
            if (AppIcon == null && IconUrl != null)
            {
                DownloadIconData();
            }

            var download = Configurator.GetManager().CreateDownload("ContinuableDownloadStrategy");
            download.ProgressChanged += (sender, e) =>
            {
                ProgressPercent = e.Percent;
            };

            // When Invoke fails, the flag tells apart a user pause or cancel (the token was
            // cancelled) from a real error. CheckCancelAndHandleState has already set the state in
            // the first case, so no statistic is sent.
            if (!download.Invoke(FileUrl, _downloadFile, _ctsDownload.Token))
            {
                if (!CheckCancelAndHandleState(true))
                {
                    this.StatisDownloadResult(false, download.GetLastErrorMessage());

                    this.LastError = AppJobError.Download_InternetError;
                    // A network failure is treated as final, InstallCompleted with an error,
                    // rather than as paused. _downloadFile is kept, so a later rerun can resume.
                    this.RunningState = AppJobRunningState.InstallCompleted;

                    _logger.Error("Download file failed. " + download.GetLastErrorMessage() +
                        ", filePath=" + _downloadFile + ", url=" + this.FileUrl);
                }
                return;
            }

            // The finished temp file becomes LocalFile. Clearing _downloadFile makes the next run
            // ask for a fresh temp file.
            this.LocalFile = _downloadFile;
            _downloadFile = null;

            this.StatisDownloadResult(true, null);

            this.LastError = AppJobError.Succeed;
            // InstallPending tells the scheduler that DoInstallWork may run.
            this.RunningState = AppJobRunningState.InstallPending;
        }

        /// <summary>
        /// Syncs the downloaded file with the local package model before installing. Without a
        /// local model the job ends as UserAborted. When the model holds a record for this package
        /// under a different path, the record is updated with LocalFile and the job then adopts
        /// whatever path the record holds afterwards. When there is no record, or the paths already
        /// match, it returns true without changes.
        /// </summary>
        public bool DoParseApkFile()
        {
            var model = Local.LocalModuleInterface.LocalModel;
            if (model == null)
            {
                this.LastError = AppJobError.UserAborted;
                this.RunningState = AppJobRunningState.InstallCompleted;

                return false;
            }

            var pak = model.FindAppPackage(AppPackageName);
            if (pak != null && pak.FilePath != LocalFile)
            {
                // A failed update means the model rejected the file, so the job ends as
                // Install_BadApkFile.
                if (!model.UpdateAppPackageFile(pak, LocalFile))
                {
                    this.LastError = AppJobError.Install_BadApkFile;
                    this.RunningState = AppJobRunningState.InstallCompleted;

                    return false;
                }

                LocalFile = pak.FilePath;

                if (AppIcon == null)
                {
                    // Fills in a missing icon from the package record, for example when the icon
                    // download failed.
                    AppIcon = pak.IconData;
                }

                // Adds a fixed 500 ms pause before the install continues, and only on this update
                // path.
                System.Threading.Thread.Sleep(500);
                return true;
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Sets the flag before cancelling. When the download call returns false,
        /// CheckCancelAndHandleState must already see a pause; otherwise the failure would be
        /// recorded as a network error. During install there is no token to cancel, so the flag is
        /// picked up at the next checkpoint or by the push callback.
        /// </summary>
        public void PauseAsync()
        {
            _cancelFlag = CancelUsrPause;

            if (_ctsDownload != null)
            {

                _ctsDownload.Cancel();
            }

        }



        /// <summary>
        /// Works like PauseAsync, but the job ends as InstallCompleted with UserAborted instead of
        /// pausing. A later DoDownloadWork or DoInstallWork still clears the flag and can run
        /// again.
        /// </summary>
        public void CancelAsync()
        {
            _cancelFlag = CancelUsrCancel;

            if (_ctsDownload != null)
            {
                _ctsDownload.Cancel();
            }
        }

        /// <summary>
        /// Translates the cancel flag into job state and returns true when the caller must stop. A
        /// pause becomes DownloadPaused or InstallPaused depending on the phase and leaves
        /// LastError untouched. A cancel always becomes InstallCompleted with UserAborted, whatever
        /// the phase.
        /// </summary>
        private bool CheckCancelAndHandleState(bool download)
        {
            if (_cancelFlag == CancelUsrPause)
            {
                if (download)
                {
                    this.RunningState = AppJobRunningState.DownloadPaused;
                }
                else
                {
                    this.RunningState = AppJobRunningState.InstallPaused;
                }
                return true;
            }

            if (_cancelFlag == CancelUsrCancel)
            {
                this.LastError = AppJobError.UserAborted;
                this.RunningState = AppJobRunningState.InstallCompleted;
                return true;
            }

            return false;
        }

        #endregion

        #region 安装逻辑

        /// <summary>
        /// Precondition: a failure must carry a non-empty reason, or this throws
        /// InvalidOperationException. The elapsed milliseconds come from PerformanceCounter, which
        /// DoInstallWork starts just before the upload. The action id depends on AppSource: one of
        /// three known sources picks its own id, and any other source, including null, falls back
        /// to the last one.
        /// </summary>
        private void StatisInstallResult(bool succeed, string failReason)
        {
            if (!succeed && string.IsNullOrEmpty(failReason))
                throw new InvalidOperationException("Please specify failReason for install failed.");

            int usedMs = PerformanceCounter.Get();
            int statisId = 0;
            if (this.AppSource == StatisSource.LocalApp)
                statisId = 13002;
            else if (this.AppSource == StatisSource.MobileAppUpgrade)
                statisId = 13005;
            else if (this.AppSource == StatisSource.ApkUtilApp)
                statisId = 13003;
            else
                statisId = 14008;

            Statis.ModuleInterface.Action(
                statisId, 1, usedMs, this.AppPackageName, succeed ? "OK" : failReason);
        }

        /// <summary>
        /// Re-reads the opened phone connection each time it is called. When there is none, the job
        /// ends as Install_NoConnection and null is returned. Callers then send their own
        /// statistic, so this helper sends none.
        /// </summary>
        private IPhoneConnection CheckCurrentConnection()
        {
            var ret = Phone.PhoneModuleInterface.GetOpenedConnection();
            if (ret == null)
            {
                this.LastError = AppJobError.Install_NoConnection;
                this.RunningState = AppJobRunningState.InstallCompleted;
                _logger.Debug("MobileAppJob CheckCurrentConnection, No Connection. " + AppPackageName);
                return null;
            }

            return ret;
        }

        /// <summary>
        /// Like CheckCurrentConnection, but for the connection manager. A missing one is also
        /// recorded as Install_NoConnection, and callers report it as SystemHalting.
        /// </summary>
        private IConnectionManager CheckCurrentPhoneBridge()
        {
            var ret = Phone.PhoneModuleInterface.ConnectionManager;
            if (ret == null)
            {
                this.LastError = AppJobError.Install_NoConnection;
                this.RunningState = AppJobRunningState.InstallCompleted;
                _logger.Debug("MobileAppJob CheckCurrentPhoneBridge, No PhoneBridge. " + AppPackageName);
                return null;
            }

            return ret;
        }

        /// <summary>
        /// Same pattern for the phone model, with the same error code.
        /// </summary>
        private IPhoneModel CheckCurrentPhoneModel()
        {
            var ret = Phone.PhoneModuleInterface.PhoneModel;
            if (ret == null)
            {
                this.LastError = AppJobError.Install_NoConnection;
                this.RunningState = AppJobRunningState.InstallCompleted;
                _logger.Debug("MobileAppJob CheckCurrentPhoneModel, No PhoneModel. " + AppPackageName);
                return null;
            }

            return ret;
        }

        /// <summary>
        /// Deletes the uploaded APK from the phone as a best effort: any failure is only logged and
        /// does not change the job result. A null or empty path, or a null connection, makes it do
        /// nothing.
        /// </summary>
        private void RemoveApkFile(IPhoneConnection connection, string fileOnMobile)
        {
            if (fileOnMobile == null || fileOnMobile == "" || connection == null)
                return;

            string rmError;
            if (!connection.FsRmFile(fileOnMobile, out rmError))
            {
                _logger.Error("MobileAppJob RemoveApkFile call RmFile failed. " + fileOnMobile);
            }
            else
            {
                _logger.Debug("MobileAppJob RemoveApkFile succeed. " + fileOnMobile);
            }
        }

        /// <summary>
        /// Runs the install phase synchronously. It syncs the file, uploads it, checks the
        /// installed version and then runs pm install. Before each phone operation it checks for
        /// pause or cancel and re-reads the connection, bridge and model. A disconnect between
        /// steps therefore ends the job with a specific statistic instead of letting the job call a
        /// connection that is no longer open.
        /// </summary>
        public void DoInstallWork()
        {
            // DoParseApkFile sets LastError and RunningState itself when it fails.
            if (!DoParseApkFile())
                return;

            // Clears any pause or cancel left over from the download phase.
            _cancelFlag = CancelNone;

            IPhoneConnection connection = null;

            string fileOnMobile = null;

            if (CheckCancelAndHandleState(false))
            {
                StatisInstallResult(false, InstallFailReason.TaskCanceledManual);
                _logger.Debug("MobileAppJob canceled. " + AppPackageName);
                return;
            }

            // No statistic here: CheckCurrentConnection has already marked the job completed, and
            // timing has not started yet.
            if ((connection = CheckCurrentConnection()) == null)
                return;

            #region 正常的安装过程

            // A missing or deleted downloaded file ends the job as Install_FileNotFound.
            if (LocalFile == null || LocalFile == "" || !System.IO.File.Exists(LocalFile))
            {
                StatisInstallResult(false, InstallFailReason.InvaildApkFilePath);
                this.LastError = AppJobError.Install_FileNotFound;
                this.RunningState = AppJobRunningState.InstallCompleted;
                _logger.Error("MobileAppJob no local file. " + AppPackageName);
                return;
            }

            var localFileObj = new System.IO.FileInfo(LocalFile);
            var localFileSize = localFileObj.Length;

            // Starts the timer that StatisInstallResult reads as the elapsed milliseconds.
            PerformanceCounter.Set();
            if ((connection = CheckCurrentConnection()) == null)
            {
                StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                return;
            }

            string chachedDir = @"/data/local/tmp";
            bool handsetFileFound = false;
            int handsetFileSize = 0;
            string rmError = "";
            bool fileUploaded = false;
            bool fileUploadedToTmpDir = false;
            // For example, package "com.example.app" gives
            // "/data/local/tmp/com.example.app_misavan.apk".
            fileOnMobile = chachedDir + @"/" + AppPackageName + "_misavan.apk";
            // Called by FsPushFile while the transfer runs, and returning false stops the
            // transfer. A lost connection records Install_NoConnection; a pause or cancel records
            // its state through CheckCancelAndHandleState. After a failed push the code reads
            // those states to choose the statistic reason.
            var putFileCallback = new AdbFileTransportCallback((totoal, current, bConnectionOpened) =>
            {
                if (!bConnectionOpened)
                {
                    this.LastError = AppJobError.Install_NoConnection;
                    this.RunningState = AppJobRunningState.InstallCompleted;
                    return false;
                }

                if (CheckCancelAndHandleState(false))
                {
                    return false; // 中断传输
                }

                return true;
            });

            // Only USB connections try /data/local/tmp first. Any other connection type, and any
            // USB attempt that fails for reasons other than disconnect, cancel or pause, goes on
            // to the sdcard directory.
            if (connection is UsbConnection)
            {
                #region 尝试上传到 /data/local/tmp 目录
                if (CheckCancelAndHandleState(false))
                {
                    StatisInstallResult(false, InstallFailReason.TaskCanceledManual);
                    return;
                }

                if ((connection = CheckCurrentConnection()) == null)
                {
                    StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }
                _logger.Info("PutFileToStorage GetFileState... " + AppPackageName);
                if (CheckCurrentPhoneBridge() == null)
                {
                    StatisInstallResult(false, InstallFailReason.SystemHalting);
                    return;
                }
                // In this first attempt a failed state query counts as "file absent" and the
                // upload still goes ahead, unlike the sdcard attempt, which stops on the same
                // failure.
                if (!connection.FsGetFileState(fileOnMobile,
                    out handsetFileFound, out handsetFileSize))
                {
                    _logger.Error("GetFileState failed. " + AppPackageName);
                    handsetFileFound = false;
                }
                _logger.Info("PutFileToStorage GetFileState complete. " + AppPackageName);

                if (handsetFileFound)
                {
                    if ((connection = CheckCurrentConnection()) == null)
                    {
                        StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                        return;
                    }
                    if (CheckCurrentPhoneBridge() == null)
                    {
                        StatisInstallResult(false, InstallFailReason.SystemHalting);
                        return;
                    }
                    _logger.Info("PutFileToStorage RmFile... " + AppPackageName);
                    // A failed removal is only logged here. If the push then fails, the sdcard
                    // attempt follows.
                    if (!connection.FsRmFile(fileOnMobile, out rmError))
                    {
                        _logger.Error("Execute RmFile failed. " + AppPackageName);
                    }
                    else
                    {
                        _logger.Info("PutFileToStorage RmFile succeed. " + AppPackageName);
                    }
                }

                _logger.Info("PutFileToStorage PutFile... " + AppPackageName);
                if ((connection = CheckCurrentConnection()) == null)
                {
                    StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }
                if (CheckCurrentPhoneBridge() == null)
                {
                    StatisInstallResult(false, InstallFailReason.SystemHalting);
                    return;
                }

                fileUploadedToTmpDir = connection.FsPushFile(
                    LocalFile, fileOnMobile, putFileCallback, out rmError);
                // A lost connection or a user cancel ends the job with a statistic. A pause
                // returns with InstallPaused already set and sends no statistic. Any other failure
                // falls through to the sdcard attempt.
                if (!fileUploadedToTmpDir)
                {
                    if (this.RunningState == AppJobRunningState.InstallCompleted &&
                        this.LastError == AppJobError.Install_NoConnection)
                    {
                        StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                        return;
                    }

                    else if (this.RunningState == AppJobRunningState.InstallCompleted &&
                        this.LastError == AppJobError.UserAborted)
                    {
                        StatisInstallResult(false, InstallFailReason.TaskCanceledManual);
                        return;
                    }
                    else if (this.RunningState == AppJobRunningState.InstallPaused)
                        return;
                }
                #endregion
            }

            // Also reached by every connection type that is not USB. In this attempt a failed
            // state query or a failed removal is fatal and ends the job as Install_UploadFail.
            if (!fileUploadedToTmpDir)
            {
                #region 尝试上传到 sdcard 目录，如果 /data/local/tmp 目录中文件已经存在且无法删除，
                // 或者 /data/local/tmp 目录空间不足

                chachedDir = @"/sdcard/assistant";
                // For example, "/sdcard/assistant/com.example.app_misavan.apk".
                fileOnMobile = chachedDir + @"/" + AppPackageName + "_misavan.apk";

                if (CheckCancelAndHandleState(false))
                {
                    // Cancel or Pause
                    StatisInstallResult(false, InstallFailReason.TaskCanceledManual);
                    return;
                }

                if ((connection = CheckCurrentConnection()) == null)
                {
                    StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }

                _logger.Info("PutFileToStorage GetFileState... " + AppPackageName);
                if (CheckCurrentPhoneBridge() == null)
                {
                    StatisInstallResult(false, InstallFailReason.SystemHalting);

                    return;
                }
                if (!connection.FsGetFileState(fileOnMobile, 
                    out handsetFileFound, out handsetFileSize))
                {
                    _logger.Error("GetFileState failed. " + AppPackageName);
                    StatisInstallResult(false, InstallFailReason.PreUploadGetFileStateFailed);

                    this.LastError = AppJobError.Install_UploadFail;
                    this.RunningState = AppJobRunningState.InstallCompleted;
                    return;
                }
                _logger.Info("PutFileToStorage GetFileState complete. " + AppPackageName);

                if (handsetFileFound)
                {
                    if ((connection = CheckCurrentConnection()) == null)
                    {
                        StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                        return;
                    }
                    if (CheckCurrentPhoneBridge() == null)
                    {
                        StatisInstallResult(false, InstallFailReason.SystemHalting);
                        return;
                    }
                    _logger.Info("PutFileToStorage RmFile... " + AppPackageName);
                    if (!connection.FsRmFile(fileOnMobile, out rmError))
                    {
                        _logger.Error("Execute RmFile failed. " + AppPackageName);
                        StatisInstallResult(false, InstallFailReason.PreUploadRemoveFileFailed);

                        this.LastError = AppJobError.Install_UploadFail;
                        this.RunningState = AppJobRunningState.InstallCompleted;
                        return;
                    }
                    else
                    {
                        _logger.Info("PutFileToStorage RmFile succeed. " + AppPackageName);
                    }
                }

                _logger.Info("PutFileToStorage PutFile... " + AppPackageName);
                if ((connection = CheckCurrentConnection()) == null)
                {
                    StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }
                if (CheckCurrentPhoneBridge() == null)
                {
                    StatisInstallResult(false, InstallFailReason.SystemHalting);
                    return;
                }

                fileUploaded = connection.FsPushFile(
                    LocalFile, fileOnMobile, putFileCallback, out rmError);
                // The failure reason is decided the same way as in the USB attempt. Only a failure
                // that is not a disconnect, cancel or pause is reported as UploadFailed.
                if (!fileUploaded)
                {
                    if (this.RunningState == AppJobRunningState.InstallCompleted &&
                        this.LastError == AppJobError.Install_NoConnection)
                    {
                        StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                        return;
                    }

                    else if (this.RunningState == AppJobRunningState.InstallCompleted &&
                        this.LastError == AppJobError.UserAborted)
                    {
                        StatisInstallResult(false, InstallFailReason.TaskCanceledManual);
                        return;
                    }
                    else if (this.RunningState == AppJobRunningState.InstallPaused)
                        return;

                    StatisInstallResult(false, InstallFailReason.UploadFailed);

                    this.LastError = AppJobError.Install_UploadFail;
                    this.RunningState = AppJobRunningState.InstallCompleted;
                    _logger.Error("PutFile failed. " + fileOnMobile + " " + AppPackageName);
                    return;
                }
                #endregion
            }

            // 0. Check if should skip installing

            string cmdResult = null; // cmd can be empty, so the variable cannot be a no-null flag.
            // On a phone reporting a single partition, the Auto and External attempts are skipped
            // and only the Internal install below runs.
            bool singlePartition = false;

            // Pause or cancel here returns without a statistic; the state is already set.
            if (CheckCancelAndHandleState(false))
                return;

            if ((connection = CheckCurrentConnection()) == null)
            {
                StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                return;
            }
            else
            {
                singlePartition = connection.IsSinglePartition;
            }

            if (CheckCurrentPhoneModel() == null)
            {
                StatisInstallResult(false, InstallFailReason.SystemHalting);
                return;
            }

            if (CheckCurrentPhoneBridge() == null)
            {
                StatisInstallResult(false, InstallFailReason.SystemHalting);
                return;
            }

            var jobModel = JobModuleInterface.JobSubject;

            InstallHitTestResult hitResult;
            InstallError ret;

            // Asks the job module how this package and version compare with what is installed on
            // the phone.
            hitResult = jobModel.TestApplicationInstalled(AppPackageName, AppVersionCode);
            // A higher installed version ends the job as a success for the user (Succeed), but the
            // statistic records it as a failure with SkippedForInstalled. The uploaded file is
            // removed.
            if (hitResult == InstallHitTestResult.HighVersionInstalled)
            {
                StatisInstallResult(false, InstallFailReason.SkippedForInstalled);

                RemoveApkFile(connection, fileOnMobile);

                this.LastError = AppJobError.Succeed;
                this.RunningState = AppJobRunningState.InstallCompleted;
                return;
            }
            // Replace mode is used only when a lower or equal version is present. Any other hit
            // result installs without replacing.
            var replaceExisting = hitResult == InstallHitTestResult.LowVersionInstalled ||
                    hitResult == InstallHitTestResult.SameVersionInstalled;

            // Tries Auto, then External. The ret and cmdResult of a failed attempt are overwritten
            // by the next one, so only the last attempt's error reaches ErrorMessage and the
            // statistic.
            if (!singlePartition)
            {
                // 1. Install use AUTO

                if (CheckCancelAndHandleState(false))
                    return;

                if ((connection = CheckCurrentConnection()) == null)
                {
                    StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }
                if (CheckCurrentPhoneBridge() == null)
                {
                    StatisInstallResult(false, InstallFailReason.SystemHalting);
                    return;
                }
                
                if (CheckCurrentPhoneModel() == null)
                {
                    StatisInstallResult(false, InstallFailReason.SystemHalting);
                    return;
                }
                // On success ErrorMessage still takes ret.ToString(), and the uploaded APK is
                // deleted from the phone.
                if (connection.PmInstallPackage(fileOnMobile, InstallLocation.Auto, replaceExisting,
                    out ret, out cmdResult))
                {
                    this.StatisInstallResult(true, null);

                    this.LastError = AppJobError.Succeed;
                    this.RunningState = AppJobRunningState.InstallCompleted;
                    this.ErrorMessage = ret.ToString();
                    
                    RemoveApkFile(connection, fileOnMobile);
                    return;
                }

                // 2. Install use EXTERNAL

                if (CheckCancelAndHandleState(false))
                    return;

                if ((connection = CheckCurrentConnection()) == null)
                {
                    StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }
                if (CheckCurrentPhoneBridge() == null)
                {
                    StatisInstallResult(false, InstallFailReason.SystemHalting);
                    return;
                }
                if (CheckCurrentPhoneModel() == null)
                {
                    StatisInstallResult(false, InstallFailReason.SystemHalting);
                    return;
                }
                if (connection.PmInstallPackage(fileOnMobile, InstallLocation.External, replaceExisting,
                    out ret, out cmdResult))
                {
                    this.StatisInstallResult(true, null);

                    this.LastError = AppJobError.Succeed;
                    this.RunningState = AppJobRunningState.InstallCompleted;
                    this.ErrorMessage = ret.ToString();

                    RemoveApkFile(connection, fileOnMobile);
                    return;
                }
            }

            // 3. Install use INTERNAL
            if (CheckCancelAndHandleState(false))
                return;

            if ((connection = CheckCurrentConnection()) == null)
            {
                StatisInstallResult(false, InstallFailReason.ConnectionLosed);
                return;
            }

            if (CheckCurrentPhoneBridge() == null)
            {
                StatisInstallResult(false, InstallFailReason.SystemHalting);
                return;
            }
            if (CheckCurrentPhoneModel() == null)
            {
                StatisInstallResult(false, InstallFailReason.SystemHalting);
                return;
            }
            // Internal is the last attempt and the only one whose failure is reported, with
            // ret.ToString() as the statistic reason and the message. The uploaded file is removed
            // whether this attempt succeeds or fails.
            if (connection.PmInstallPackage(fileOnMobile, InstallLocation.Internal, replaceExisting,
                    out ret, out cmdResult))
            {
                this.StatisInstallResult(true, null);

                this.LastError = AppJobError.Succeed;
                this.RunningState = AppJobRunningState.InstallCompleted;
                this.ErrorMessage = ret.ToString();

                RemoveApkFile(connection, fileOnMobile);
            }
            else
            {
                this.StatisInstallResult(false, ret.ToString());

                this.LastError = AppJobError.Install_InstallFail;
                this.RunningState = AppJobRunningState.InstallCompleted;
                this.ErrorMessage = ret.ToString();
                
                RemoveApkFile(connection, fileOnMobile);
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// One logger named "AppJob" is shared by all jobs, so log lines carry AppPackageName or
        /// paths to tell jobs apart.
        /// </summary>
        private static ILog _logger = LogManager.GetLogger("AppJob");
    }
}
