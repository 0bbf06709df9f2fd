/*
 * Represents one app download as a bindable job. A factory builds it with the package identity and
 * either icon bytes or an icon URL. A worker thread then calls DoDownloadWork, and other threads
 * may call PauseAsync or CancelAsync at any time. DoDownloadWork fetches a missing icon, downloads
 * the file to a temp path in the managed directory, and on success records the file in the local
 * package model through UpdateDb. Pause and cancel requests travel through the volatile cancel
 * flag and the current CancellationTokenSource. RunningState and LastError carry the outcome back
 * to the scheduler and the UI.
 */
using System;
using Elvidor.Phone;
using Elvidor.Local;
using System.IO;
using Yzf.Http;
using System.Threading;
using Elvidor.Business;
using Elvidor.Statis;
using log4net;
using System.Windows.Media.Imaging;
using Elvidor.Directory;
using System.Windows;

namespace Elvidor.JobCenter.Internal
{
    public class BackgroundAppJob : EntityModelBase, IAppJob
    {
        /// <summary>
        /// Values for _cancelFlag. The field is volatile because PauseAsync and CancelAsync write
        /// it from caller threads while the download thread reads it in CheckCancelAndHandleState.
        /// </summary>
        private const int CancelNone = 0;
        private const int CancelUsrPause = 1;
        private const int CancelUsrCancel = 2;
        private volatile int _cancelFlag = CancelNone;

        private bool _isSelected = false;
        public ScheduleFromType ScheduleFrom { get; set; }
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected != value)
                {
                    // The notification is raised only when the value actually changes, so setting
                    // the same selection twice does not trigger bound views.
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        private string _fileUrl;
        public string FileUrl
        {
            get { return this._fileUrl; }
            private set { this._fileUrl = value; }
        }
        public long FileSize { get; private set; }

        private volatile string _localFile;
        public string LocalFile
        {
            get { return this._localFile; }
            private set { this._localFile = value; }
        }

        public int ProgressPercent { get; private set; }

        private string _appSource;
        public string AppSource
        {
            get { return this._appSource; }
            private set { this._appSource = value; }
        }

        private string _appPackageName;
        public string AppPackageName
        {
            get { return this._appPackageName; }
            private set { this._appPackageName = value; }
        }

        private int _appVersionCode;
        public int AppVersionCode
        {
            get { return this._appVersionCode; }
            private set { this._appVersionCode = value; }
        }

        private string _appDisplayName;
        public string AppDisplayName
        {
            get { return this._appDisplayName; }
            private set { this._appDisplayName = value; }
        }

        private byte[] _appIcon;
        public byte[] AppIcon
        {
            get { return this._appIcon; }
            private set { this._appIcon = value; }
        }

        private object _iconImage; // 存 BitmapImage；字段不用 WPF 类型，没有 WPF 的环境也能加载任务类
        public BitmapImage IconImage
        {
            get
            {
                // The image is built on the first read that finds icon bytes and is cached from
                // then on. A read made while AppIcon is still null returns the default icon and
                // builds nothing, so a later read after DownloadIconData or UpdateDb fills AppIcon
                // will build it. Once built, later changes to AppIcon are not reflected.
                if(_iconImage == null&& AppIcon != null)
                {
                    // This throws unless the caller is on the application dispatcher's thread, so
                    // the BitmapImage is created only on the UI thread.
                    Application.Current.Dispatcher.VerifyAccess();

                    var iconImage = new BitmapImage();
                    iconImage.BeginInit();
                    iconImage.StreamSource = new MemoryStream(AppIcon);
                    iconImage.EndInit();
                    _iconImage = iconImage;
                }

                // This is reached when there are no icon bytes, for example a job from
                // BuildOnline2 whose icon has not been downloaded yet.
                if (_iconImage == null)
                    return ResourceConsts.DefaultAppIcon;

                return (BitmapImage)_iconImage;
            }
        }

        public bool IsUpgradeJob { get; private set; }

        private volatile AppJobRunningState _runningState;
        public AppJobRunningState RunningState
        {
            get { return this._runningState; }
            set
            {
                // PropertyChanged fires only on a real change. The download thread assigns this
                // property, so handlers run on that thread.
                if (this._runningState != value)
                {
                    this._runningState = value;
                    RaisePropertyChanged("RunningState");
                }
            }
        }

        private volatile AppJobError _appJobError;
        public AppJobError LastError
        {
            get { return this._appJobError; }
            // Unlike RunningState, this setter raises no change notification, so bound views learn
            // of a new error only through a later RunningState change.
            set { if (this._appJobError != value) this._appJobError = value; }
        }

        private volatile string _errorMessage;
        public string ErrorMessage
        {
            get { return this._errorMessage; }
            private set { if (this._errorMessage != value) this._errorMessage = value; }
        }

        private string _iconUrl;
        public string IconUrl
        {
            get { return this._iconUrl; }
            private set { this._iconUrl = value; }
        }

        /// <summary>
        /// Builds a job whose icon bytes are already known. It starts Unstarted with LastError
        /// Succeed and an empty ErrorMessage.
        /// </summary>
        public static BackgroundAppJob BuildOnline(
            string source,
            string fileUrl,
            string localFile,
            string packageName,
            int versionCode,
            string displayName,
            byte[] iconData,
            long fileSize)
        {
            var phoneModel = Phone.PhoneModuleInterface.PhoneModel;
            var job = new BackgroundAppJob();
            job.FileUrl = fileUrl;
            job.LocalFile = localFile;
            job.AppSource = source;
            job.AppPackageName = packageName;
            job.AppVersionCode = versionCode;
            job.AppDisplayName = displayName;
            job.AppIcon = iconData;
            job.RunningState = AppJobRunningState.Unstarted;
            job.LastError = AppJobError.Succeed;
            job.IsUpgradeJob = false;
            job.ErrorMessage = "";
            job.FileSize = fileSize;

            return job;
        }

        /// <summary>
        /// Builds a job with no icon bytes and only an icon URL. DoDownloadWork fetches the bytes
        /// from that URL before it downloads the file.
        /// </summary>
        public static BackgroundAppJob BuildOnline2(
            string source,
            string fileUrl,
            string localFile,
            string packageName,
            int versionCode,
            string displayName,
            string iconUrl,
            long fileSize)
        {
            var phoneModel = Phone.PhoneModuleInterface.PhoneModel;
            var job = new BackgroundAppJob();
            job.FileUrl = fileUrl;
            job.LocalFile = localFile;
            job.AppSource = source;
            job.AppPackageName = packageName;
            job.AppVersionCode = versionCode;
            job.AppDisplayName = displayName;
            job.AppIcon = null;
            job.IconUrl = iconUrl;
            job.RunningState = AppJobRunningState.Unstarted;
            job.LastError = AppJobError.Succeed;
            job.IsUpgradeJob = false;
            job.ErrorMessage = "";
            job.FileSize = fileSize;

            return job;
        }

        private log4net.ILog _logger = LogManager.GetLogger("AppJob");
        /// <summary>
        /// Only the path is wanted. The stream opened for the package name is closed at once, and
        /// the path from the out parameter is returned even when no stream came back.
        /// </summary>
        private string GetDownloadTempFile()
        {
            String sFilePath;

            FileStream stream = Elvidor.Directory.ModuleInterface.DirectoryService.OpenTempInManagedDir(AppPackageName, out sFilePath);
            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
            return sFilePath;

        }

        protected void StatisDownloadResult(bool succeed, string failMessage)
        {
            // Reports "OK" on success and otherwise the given failure message, tagged with the
            // file URL.
            Elvidor.Statis.ModuleInterface.Action(
                14021,
                1,
                0,
                succeed ? "OK" : failMessage,
                this.FileUrl);
        }

        /// <summary>
        /// The temp path stays set after a failed or paused run, so the next DoDownloadWork call
        /// writes to the same file. It is cleared only after a successful download.
        /// </summary>
        private string _downloadFile = null;
        private volatile System.Threading.CancellationTokenSource _ctsDownload = null;
        private void DownloadIconData()
        {
            // The icon download uses its own token source, which is not linked to _ctsDownload.
            // Because of this, PauseAsync and CancelAsync do not interrupt it.
            CancellationTokenSource cts = new CancellationTokenSource();
            IHttpDownload iconDownload = Yzf.Http.Configurator.GetManager().CreateDownload("OverrideDownloadStrategy");
            if (iconDownload.Invoke(this.IconUrl, null, cts.Token))
            {
                this.AppIcon = iconDownload.GetDownloadedData();
                ILocalModel localModel = LocalModuleInterface.LocalModel;
                if(localModel != null)
                {
                    IAppPackage pkg = localModel.FindAppPackage(this.AppPackageName);
                    // The fetched icon is copied into the stored package only when that package
                    // has no icon yet. An existing icon is never overwritten.
                    if(pkg != null && pkg.IconData == null)
                    {
                        localModel.UpdateAppPackageIcon(pkg, AppIcon);
                    }
                }
            }
            cts.Dispose();
        }
        public void DoDownloadWork()
        {
            // Clearing the flag first lets a paused job be run again. The check that follows can
            // still return true if another thread pauses or cancels in the short window after the
            // reset.
            _cancelFlag = CancelNone;
            LastError = AppJobError.Succeed;

            if(this.CheckCancelAndHandleState(true))
            {
                return;
            }

            // get the path
            if(_downloadFile == null)
            {
                _downloadFile = GetDownloadTempFile();
            }
            // dispose the old token if exist
            if(_ctsDownload != null)
            {
                _ctsDownload.Dispose();
                _ctsDownload = null;
            }
            _ctsDownload = new CancellationTokenSource();

            if(AppIcon == null && IconUrl != null)
            {
                DownloadIconData();
            }

            IHttpDownload appDownload = Yzf.Http.Configurator.GetManager().CreateDownload("ContinuableDownloadStrategy");
            if (!appDownload.Invoke(FileUrl, _downloadFile, _ctsDownload.Token))
            {
                // A false return caused by Pause or Cancel is not reported as a network error. The
                // cancel check has already set DownloadPaused, or UserAborted with
                // InstallCompleted. Any other failure ends as InstallCompleted with
                // Download_InternetError, and the scheduler treats that as complete.
                if (!CheckCancelAndHandleState(true))
                {
                    StatisDownloadResult(false, appDownload.GetLastErrorMessage());
                    LastError = AppJobError.Download_InternetError;
                    RunningState = AppJobRunningState.InstallCompleted;
                    _logger.Error("Download file failed. " + appDownload.GetLastErrorMessage() + ", filePath=" + _downloadFile + ", url=" + FileUrl);
                }
                return;
            }

            // After success, LocalFile takes the temp path and _downloadFile is cleared, so a
            // later run would get a new temp path. The job then waits as InstallPending before
            // UpdateDb runs.
            LocalFile = _downloadFile;
            _downloadFile = null;
            StatisDownloadResult(true, null);
            LastError = AppJobError.Succeed;
            RunningState = AppJobRunningState.InstallPending;

            UpdateDb();
        }

        public bool UpdateDb() // call after execute success
        {
            ILocalModel localModel = LocalModuleInterface.LocalModel;
            // With no local model the job ends as UserAborted and InstallCompleted, even though
            // the file was downloaded.
            if (localModel == null)
            {
                LastError = AppJobError.UserAborted;
                RunningState = AppJobRunningState.InstallCompleted;
                return false;
            }
            IAppPackage pkg = localModel.FindAppPackage(AppPackageName);
            // The store is updated only when the package's recorded path differs from LocalFile.
            // When the paths already match, the method returns true without touching the store.
            if ( pkg.FilePath != LocalFile)
            {
                if (!localModel.UpdateAppPackageFile(pkg, LocalFile))
                {
                    LastError = AppJobError.Install_BadApkFile;
                    RunningState = AppJobRunningState.InstallCompleted;
                    return false;
                }
                // LocalFile is taken back from the package after the update, so it follows
                // whatever path the model recorded. A missing icon is filled from the stored
                // package data.
                LocalFile = pkg.FilePath;
                if (AppIcon == null)
                {
                    AppIcon = pkg.IconData;
                }
                Thread.Sleep(500);
                return true;
            }
            return true;
        }

        public void PauseAsync()
        {
            // The flag is set before the token is cancelled. This way, when the download returns
            // false, CheckCancelAndHandleState already sees the pause and reports DownloadPaused
            // rather than a network error.
            _cancelFlag = CancelUsrPause;
            if(_ctsDownload != null)
            {
                _ctsDownload.Cancel();
            }
        }

        public void CancelAsync()
        {
            // The same ordering as PauseAsync applies here, so a cancelled download ends as
            // UserAborted with InstallCompleted. Without a token source, only the flag is set and
            // it takes effect at the next check.
            _cancelFlag = CancelUsrCancel;
            if(_ctsDownload != null)
            {
                _ctsDownload.Cancel();
            }
        }

        // returns true, if _cancelFlag != CancelNone
        //                1.download pause, set RunningState = DownloadPaused, returns true
        //                2.download cancel, set RunningState = InstallCompleted, LastError = AppJobError.UserAborted;, returns true
        //                3. other case, return false
        private bool CheckCancelAndHandleState(bool download)
        {
            // Passing false selects InstallPaused instead of DownloadPaused. In this class every
            // call passes true.
            if (_cancelFlag == CancelUsrPause)
            {
                if (download)
                    RunningState = AppJobRunningState.DownloadPaused;
                else
                    RunningState = AppJobRunningState.InstallPaused;
                return true;
            }
            else if(_cancelFlag == CancelUsrCancel)
            {
                LastError = AppJobError.UserAborted;
                RunningState = AppJobRunningState.InstallCompleted;
                return true;
            }
            return false;
        }

        public static readonly BackgroundAppJob Empty = new BackgroundAppJob() { AppPackageName = ".." }; // blank job to signal closing
    }
}
