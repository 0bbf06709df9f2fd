/*
 * Holds one patch transfer. DoDownloadWork fetches FileUrl into a temporary file and records it in
 * the local patch store, and DoUploadWork pushes LocalFile to the device's SD card. Both run on
 * the caller's thread and report only through RunningState, LastError and ProgressPercent, which
 * raise change notifications. PauseAsync and CancelAsync may be called from other threads: they
 * set _cancelFlag and cancel the download token, and CheckCancelAndHandleState turns the flag into
 * a Paused state, or into a Completed state with UserAborted.
 */
namespace Elvidor.SystemUpdate
{
    using System;
    using System.IO;
    using System.Threading;
    using log4net;
    using Yzf.Threading;
    using Yzf.Http;
    using Elvidor.Business;
    using static Elvidor.Directory.ModuleInterface;
    using Elvidor.Local;
    using Elvidor.Phone;

    public class OtaJob : EntityModelBase, IOtaJob
    {
        private ILog _logger = LogManager.GetLogger("OtaModule");

        /// <summary>
        /// An instance with no data; OtaDownloadScheduler treats dequeuing this exact object as its
        /// stop signal.
        /// </summary>
        public static readonly OtaJob Empty = new OtaJob();

        private const int CancelNone = 0;
        private const int CancelUsrPause = 1;
        private const int CancelUsrCancel = 2;

        /// <summary>
        /// Written by PauseAsync or CancelAsync from other threads and read by the working thread.
        /// It holds one of the three Cancel constants.
        /// </summary>
        private volatile int _cancelFlag;

        private string _fileUrl;
        private volatile string _localFile;
        private volatile int _progressPercent;
        private string _patchName;
        private volatile OtaJobRunningState _runningState;
        private volatile OtaJobError _appJobError;
        private volatile string _errorMessage;
        /// <summary>
        /// Kept after a failed or paused download, so the next DoDownloadWork hands the same
        /// partial file to the download again; it is cleared only on success.
        /// </summary>
        private string _downloadFile;
        private volatile CancellationTokenSource _ctsDownload;

        /// <summary>
        /// Check current cancel flag and handle running state if the cancel flag has been set.
        /// </summary>
        /// <returns>true if _cancelFlag has been set.</returns>
        private bool CheckCancelAndHandleState(bool download)
        {
            // A pause leaves the job resumable as DownloadPaused or UploadPaused, while a cancel
            // finishes it as DownloadCompleted or UploadCompleted with UserAborted. When no
            // request is pending, the method returns false and changes nothing.
            if (this._cancelFlag == CancelUsrPause)
            {
                if (download)
                    this.RunningState = OtaJobRunningState.DownloadPaused;
                else
                    this.RunningState = OtaJobRunningState.UploadPaused;
                return true;
            }
            else if (this._cancelFlag == CancelUsrCancel)
            {
                this.LastError = OtaJobError.UserAborted;
                if (download)
                    this.RunningState = OtaJobRunningState.DownloadCompleted;
                else
                    this.RunningState = OtaJobRunningState.UploadCompleted;
                return true;
            }
            return false;
        }


        public ScheduleFromType ScheduleFrom { get; set; }
        #region  Just Properties

        public string FileUrl
        {
            get { return this._fileUrl; }
            private set { this._fileUrl = value; }
        }

        public long FileSize { get; private set; }

        public string LocalFile
        {
            get { return this._localFile; }
            private set { this._localFile = value; }
        }

        /// <summary>
        /// An unchanged value raises no notification, so repeated percents produce no extra events;
        /// RunningState, LastError and ErrorMessage follow the same rule.
        /// </summary>
        public int ProgressPercent
        {
            get { return this._progressPercent; }
            private set
            {
                if (this._progressPercent != value)
                {
                    this._progressPercent = value;
                    this.RaisePropertyChanged("ProgressPercent");
                }
            }
        }

        public string PatchName
        {
            get { return this._patchName; }
            private set { this._patchName = value; }
        }

        /// <summary>
        /// This setter is public because the scheduler itself sets the pending, running and paused
        /// states.
        /// </summary>
        public OtaJobRunningState RunningState
        {
            get { return this._runningState; }
            set
            {
                if (this._runningState != value)
                {
                    this._runningState = value;
                    this.RaisePropertyChanged("RunningState");
                }
            }
        }

        public OtaJobError LastError
        {
            get { return this._appJobError; }
            set
            {
                if (this._appJobError != value)
                {
                    this._appJobError = value;
                    this.RaisePropertyChanged("LastError");
                }
            }
        }

        public string ErrorMessage
        {
            get { return this._errorMessage; }
            private set
            {
                if (this._errorMessage != value)
                {
                    this._errorMessage = value;
                    this.RaisePropertyChanged("ErrorMessage");
                }
            }
        }

        #endregion

        /// <summary>
        /// The private setters are reachable from this initializer because the factory is inside
        /// the class. A new job starts Unstarted, with Succeed and an empty ErrorMessage.
        /// </summary>
        public static OtaJob BuildJob(string fileUrl, string localFile, string patchName, long fileSize)
        {
            var phoneModel = Elvidor.Phone.PhoneModuleInterface.PhoneModel;
            var job = new OtaJob()
            {
                FileUrl = fileUrl,
                LocalFile = localFile,
                PatchName = patchName,
                RunningState = OtaJobRunningState.Unstarted,
                LastError = OtaJobError.Succeed,
                ErrorMessage = "",
                FileSize = fileSize,
            }
            ;
            return job;
        }

        /// <summary>
        /// Clears only the error and the state; LocalFile, progress and any kept temporary path
        /// stay as they are.
        /// </summary>
        public void ResetState()
        {
            this.LastError = OtaJobError.Succeed;
            this.RunningState = OtaJobRunningState.Unstarted;
        }

        private string GetDownloadTempFile()
        {
            // Example: patch "p1" maps to "p1.zip.tmp" in the managed temp directory, so jobs with
            // the same patch name share one temporary file.
            var tempFilePath = System.IO.Path.Combine(DirectoryService.GetManagedTempPath(), this._patchName + ".zip.tmp");
            return tempFilePath;
        }


        #region -- All about Download

        protected void StatisDownloadResult(bool succeed, string failMessage)
        {
            Elvidor.Statis.ModuleInterface.Action(14012, 1, 0, succeed ? "OK" : failMessage, this.FileUrl);
        }

        public void DoDownloadWork()
        {
            // Clearing the flag discards a pause or cancel requested before this call, so the
            // check below catches only one that arrives after the reset.
            this._cancelFlag = 0;
            this.LastError = OtaJobError.Succeed;

            if (CheckCancelAndHandleState(true))
            {
                return;
            }

            if (this._downloadFile == null)
            {
                _downloadFile = GetDownloadTempFile();
            }

            // A token cancelled by an earlier pause would stop the new download at once, so the
            // old source is disposed and replaced.
            if (_ctsDownload != null)
            {
                _ctsDownload.Dispose();
                _ctsDownload = null;
            }
            _ctsDownload = new CancellationTokenSource();

            var download = Yzf.Http.Configurator.GetManager().CreateDownload("ContinuableDownloadStrategy");
            download.ProgressChanged += (sender, e) =>
            {
                this.ProgressPercent = e.Percent;
            };

            // A false result covers both network failure and token cancellation; the flag check
            // tells the two apart.
            if (!download.Invoke(this.FileUrl, this._downloadFile, this._ctsDownload.Token))
            {
                // A failure without a pending request ends as DownloadCompleted with
                // Download_InternetError. The scheduler therefore sees a completed job and must
                // read LastError to tell success from failure.
                if (!CheckCancelAndHandleState(true))
                {
                    StatisDownloadResult(false, download.GetLastErrorMessage());
                    this.LastError = OtaJobError.Download_InternetError;
                    this.RunningState = OtaJobRunningState.DownloadCompleted;
                    _logger.Error("Download file failed. " + download.GetLastErrorMessage() + ", filePath="+ _downloadFile +", url="+this.FileUrl);
                }
                return;
            }


            this.LocalFile = _downloadFile;
            this._downloadFile = null;
            StatisDownloadResult(true, null);

            this.LastError = OtaJobError.Succeed;
            // Completion is published before UpdateDb, so UpdateDb may still change LastError or
            // LocalFile afterwards.
            this.RunningState = OtaJobRunningState.DownloadCompleted;

            UpdateDb();
        }

        /// <summary>
        /// With no local model, UserAborted is set and the result is false. When the stored patch
        /// has a different path, it is updated to the downloaded file; then the temporary file is
        /// deleted (a delete failure is only logged), LocalFile becomes the stored path, and the
        /// thread sleeps 500 ms. When the patch is missing or already matches, LocalFile stays the
        /// downloaded file.
        /// </summary>
        private bool UpdateDb()
        {
            var local = LocalModuleInterface.OtaLocalModel;
            if (local == null)
            {
                this.LastError = OtaJobError.UserAborted;
                return false;
            }

            var patch = local.FindPatch(this._patchName);
            if (patch != null && patch.Path != this.LocalFile)
            {
                if (!local.UpdatePatchFile(patch, this.LocalFile))
                {
                    this.LastError = OtaJobError.Upload_BadPatchFile;
                    return false;
                }
                // Update database succeed.
                // Remove intermediate file.

                try
                {
                    File.Delete(this.LocalFile);
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("Delete failed. {0}, error is {1}", this.LocalFile, ex.Message);
                }

                this.LocalFile = patch.Path;

                System.Threading.Thread.Sleep(500);
                return true;
            }
            return true;
        }

        public void PauseAsync()
        {
            // The flag is set before the token is cancelled, so when the download returns false,
            // CheckCancelAndHandleState already sees the pause. Before any download has created a
            // token, only the flag is set.
            this._cancelFlag = CancelUsrPause;
            if (_ctsDownload != null)
            {
                _ctsDownload.Cancel();
            }
        }

        public void CancelAsync()
        {
            // Same order as PauseAsync, but with the cancel value, which finishes the job with
            // UserAborted instead of pausing it.
            this._cancelFlag = CancelUsrCancel;
            if (_ctsDownload != null)
            {
                _ctsDownload.Cancel();
            }
        }

        #endregion
        #region -- All about Upload

        private void StatisOtaResult(bool succeed, string failReason)
        {
            // A failure must carry a reason; an empty one throws.
            if (!succeed && string.IsNullOrEmpty(failReason))
            {
                throw new InvalidOperationException("Please specify failReason for install failed.");
            }
            // Reads the counter that DoUploadWork starts with PerformanceCounter.Set.
            var time = Yzf.Threading.PerformanceCounter.Get();
            Elvidor.Statis.ModuleInterface.Action(1, 1, time, this._patchName, succeed ? "OK" : failReason);
        }

        /// <summary>
        /// Check current device connection is vaild or not.
        /// </summary>
        /// <returns>Return PhoneConnection correctly when connction is ok, null otherwise.</returns>
        private IPhoneConnection CheckCurrentConnection()
        {
            // Connection Check
            var connection = PhoneModuleInterface.GetOpenedConnection();
            // A missing connection, connection manager or phone model fails the same way in each
            // of these checks: Upload_NoConnection, UploadCompleted, and null.
            if (connection == null)
            {
                this.LastError = OtaJobError.Upload_NoConnection;
                this.RunningState = OtaJobRunningState.UploadCompleted;
                return null;
            }
            return connection;
        }

        private IConnectionManager CheckCurrentPhoneBridge()
        {
            // Connection Check
            var bridge = PhoneModuleInterface.ConnectionManager;
            if (bridge == null)
            {
                this.LastError = OtaJobError.Upload_NoConnection;
                this.RunningState = OtaJobRunningState.UploadCompleted;
                return null;
            }
            return bridge;
        }

        private IPhoneModel CheckCurrentPhoneModel()
        {
            var model = PhoneModuleInterface.PhoneModel;
            if (model == null)
            {
                this.LastError = OtaJobError.Upload_NoConnection;
                this.RunningState = OtaJobRunningState.UploadCompleted;
                return null;
            }
            return model;
        }

        private void RemovePatchFile(IPhoneConnection connection, string fileOnMobile)
        {
            // Does nothing for a null or empty path or without a connection; a failed removal is
            // only logged.
            if ("" != fileOnMobile && null != fileOnMobile && null != connection)
            {
                string responser;
                if (connection.FsRmFile(fileOnMobile, out responser))
                {
                    _logger.Debug("MobileOtaJob RemovePatchFile succeed. " + fileOnMobile);
                }
                else
                {
                    _logger.Error("MobileOtaJob RemovePatchFile call RmFile failed. " + fileOnMobile);
                }
            }
        }

        public void DoUploadWork()
        {
            // Clears any pause or cancel requested before the upload began.
            this._cancelFlag = CancelNone;

            IPhoneConnection connection = null;
            string fileOnMobile = null;

            {
                if (this.CheckCancelAndHandleState(false))
                {
                    this.StatisOtaResult(false, InstallFailReason.TaskCanceledManual);
                    return;
                }

                // Connection Check
                if ((connection = CheckCurrentConnection()) == null)
                {
                    // This first connection failure returns without a statistics report; later
                    // failures report ConnectionLosed.
                    return;
                }

                if (string.IsNullOrEmpty(LocalFile) || !File.Exists(LocalFile))
                {
                    StatisOtaResult(false, InstallFailReason.InvaildApkFilePath);
                    this.LastError = OtaJobError.Upload_FileNotFound;
                    this.RunningState = OtaJobRunningState.UploadCompleted;
                    return;
                }
                var fileInfo = new FileInfo(LocalFile);
                var filesize = fileInfo.Length;

                // Starts the timer whose reading StatisOtaResult reports.
                Yzf.Threading.PerformanceCounter.Set();

                // Connection Check
                if ((connection = CheckCurrentConnection()) == null)
                {
                    this.StatisOtaResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }

                var dir = "";

                // Check storage conditions
                var storateLoader = StorageDataLoader.Instance.Request();

                // Waits at most 3000 ms for the storage query. The push requires a succeeded query
                // and a mounted SD card; otherwise the job ends with Upload_UploadFail.
                storateLoader.Wait(3000);

                bool iMounted = storateLoader.SdCardInfo.Mounted;

                if (storateLoader.IsSdCardSucceed && iMounted != false)
                {
                    // The target is this path plus "/pcassistant/" and the patch name with ".zip";
                    // for example, "/mnt/sdcard" and "p1" give "/mnt/sdcard/pcassistant/p1.zip".
                    dir = storateLoader.SdCardInfo.MountedPath;
                }
                else
                {
                    _logger.Error("SD card storage info query failed.");
                    this.LastError = OtaJobError.Upload_UploadFail;
                    this.RunningState = OtaJobRunningState.UploadCompleted;
                    return;
                }

                var exist = false;
                var state = 0;
                var responser = "";
                var pushSucceed = false;

                // Start file pushing
                fileOnMobile = dir + "/pcassistant/" + this._patchName + ".zip";

                // A false return always comes with its reason already stored: a closed connection
                // sets Upload_NoConnection with UploadCompleted, and a pause or cancel goes
                // through CheckCancelAndHandleState. Otherwise progress is current*100/total; for
                // example, 512 of 2048 gives 25.
                AdbFileTransportCallback callback = (totoal, current, bConnectionOpened) =>
                {
                    if (!bConnectionOpened)
                    {
                        this.LastError = OtaJobError.Upload_NoConnection;
                        this.RunningState = OtaJobRunningState.UploadCompleted;
                        return false;
                    }
                    if (this.CheckCancelAndHandleState(false))
                    {
                        return false;
                    }
                    this.ProgressPercent = (int)(current * 100 / totoal);
                    return true;
                };
                // Check for aborting

                if (this.CheckCancelAndHandleState(false))
                {
                    // A pause or cancel made during the storage query takes effect here; both are
                    // reported as TaskCanceledManual.
                    this.StatisOtaResult(false, InstallFailReason.TaskCanceledManual);
                    return;
                }

                // Connection Check
                if ((connection = CheckCurrentConnection()) == null)
                {
                    this.StatisOtaResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }

                this._logger.Info("PutFileToStorage GetFileState... " + this._patchName);


                // A missing connection manager ends the job as Upload_NoConnection but is reported
                // as SystemHalting.
                if (CheckCurrentPhoneBridge() == null)
                {
                    this.StatisOtaResult(false, InstallFailReason.SystemHalting);
                    return;
                }

                // A failed state query counts as "file absent", so the push still goes ahead.
                if (!connection.FsGetFileState(fileOnMobile, out exist, out state))
                {
                    this._logger.Error("GetFileState failed. " + this._patchName);
                    exist = false;
                }

                this._logger.Info("PutFileToStorage GetFileState complete. " + this._patchName);

                // An existing copy is removed first; if the removal fails, that is only logged and
                // the push still runs.
                if (exist)
                {
                    // Connection Check
                    if ((connection = CheckCurrentConnection()) == null)
                    {
                        this.StatisOtaResult(false, InstallFailReason.ConnectionLosed);
                        return;
                    }

                    if (CheckCurrentPhoneBridge() == null)
                    {
                        StatisOtaResult(false, InstallFailReason.SystemHalting);
                        return;
                    }
                    _logger.Info("PutFileToStorage RmFile... " + _fileUrl);
                    if (!connection.FsRmFile(fileOnMobile, out responser))
                    {
                        _logger.Error("Execute RmFile failed. " + _fileUrl);
                    }
                    else
                    {
                        _logger.Info("PutFileToStorage RmFile succeed. " + _patchName);
                    }
                }

                _logger.Info("PutFileToStorage PutFile... " + _fileUrl);
                // Connection Check
                if ((connection = CheckCurrentConnection()) == null)
                {
                    StatisOtaResult(false, InstallFailReason.ConnectionLosed);
                    return;
                }

                if (CheckCurrentPhoneBridge() == null)
                {
                    StatisOtaResult(false, InstallFailReason.SystemHalting);
                    return;
                }

                pushSucceed = connection.FsPushFile(LocalFile, fileOnMobile, callback, out responser);

                // The callback stores its reason before returning false, so these fields tell a
                // lost connection, a cancel and a pause apart. A pause returns without a report,
                // and any other failure becomes Upload_UploadFail.
                if (!pushSucceed)
                {
                    if (this.RunningState == OtaJobRunningState.UploadCompleted && this.LastError == OtaJobError.Upload_NoConnection)
                    {
                        this.StatisOtaResult(false, InstallFailReason.ConnectionLosed);
                        return;
                    }
                    else if (this.RunningState == OtaJobRunningState.UploadCompleted && this.LastError == OtaJobError.UserAborted)
                    {
                        this.StatisOtaResult(false, InstallFailReason.TaskCanceledManual);
                        return;
                    }
                    else if (this.RunningState == OtaJobRunningState.UploadPaused)
                    {
                        return;
                    }
                    else
                    {
                        StatisOtaResult(false, InstallFailReason.UploadFailed);
                        this.LastError = OtaJobError.Upload_UploadFail;
                        this.RunningState = OtaJobRunningState.UploadCompleted;
                        this._logger.Error("PutFile failed. " + fileOnMobile + " " + this._patchName);
                        return;
                    }
                }
                else
                {
                    // A successful push sets only UploadCompleted; LastError is not written here.
                    this.RunningState = OtaJobRunningState.UploadCompleted;
                }
            }
        }

        #endregion
    }
}
