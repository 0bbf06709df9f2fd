/*
 * Drives the phone system-update screen: it asks the server for an update when a phone connects,
 * downloads the patch files, pushes them to the phone and finally asks the phone to flash them.
 * All progress is shown through a single CurrentState plus the progress properties.
 * OnConnectionEstablished fills _otaModel, which every command and job callback reads, so the
 * commands depend on a prior successful query. OnekeyUpdate schedules downloads for missing
 * patches, or calls StartUpdate directly when every file is ready. StartUpdate checks SD space and
 * battery, then schedules upload jobs. Job events arrive on OnOtaJobScheduled,
 * OnJobPropertyChanged and OnOtaJobCompleted, which update TotalPercent and CurrentState,
 * marshalling most changes to the UI dispatcher. CancelSubscribes, reached through Dispose,
 * detaches the connection and module events.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace Elvidor.PhoneManagementCenter
{
    using Business;
    using Helper;
    using log4net;
    using SystemUpdate;
    using Phone;
    using Statis;
    using Local;

    public class OtaManagerViewModel : ModelBase
    {

        #region readonly field.

        /// <summary>
        /// Result of the last successful server query in OnConnectionEstablished; null until then,
        /// and replaced each time a connection returns an update.
        /// </summary>
        private OtaModel _otaModel;
        private readonly ILog _logger;
        /// <summary>
        /// Elapsed milliseconds added up since the upload started; StartUpdate resets it to 0, and
        /// IncReceivedBytes adds to it under a lock and divides by it.
        /// </summary>
        private int _totalUsedMilliseconds;
        /// <summary>
        /// Makes Dispose run its unsubscription only once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Version from the latest server answer, compared case-insensitively with NewVersion by
        /// IsDifferentOta; empty at start.
        /// </summary>
        private string _lastUpdatableVersion = "";

        private ICommand _onekeyUpdateCommand;
        /// <summary>
        /// Each command is created on first get and cached, so bindings always receive the same
        /// instance.
        /// </summary>
        public ICommand OnekeyUpdateCommand
        {
            get
            {
                if (_onekeyUpdateCommand == null)
                {
                    _onekeyUpdateCommand = new RelayCommand(OnekeyUpdate);
                }
                return _onekeyUpdateCommand;
            }
        }

        private ICommand _startUpdateCommand;
        public ICommand StartUpdateCommand
        {
            get
            {
                if (_startUpdateCommand == null)
                {
                    _startUpdateCommand = new RelayCommand(StartUpdate);
                }
                return _startUpdateCommand;
            }
        }

        private ICommand _retryDownloadCommand;
        public ICommand RetryDownloadCommand
        {
            get
            {
                if (_retryDownloadCommand == null)
                {
                    _retryDownloadCommand = new RelayCommand(RetryDownload);
                }
                return _retryDownloadCommand;
            }
        }
        #endregion readonly field.

        #region private methods.

        /// <summary>
        /// For each patch it reuses a path recorded in the local store, or registers the patch
        /// there if it is not yet known. It then schedules a job with a null local file when the
        /// patch has no path or its file no longer exists. If any patch is still not ready, the
        /// state becomes Downloading and OnOtaJobCompleted carries the flow on; otherwise the
        /// upload starts at once. Nothing happens when the local store is absent.
        /// </summary>
        private void OnekeyUpdate(object obj)
        {
            var localModule = LocalModuleInterface.OtaLocalModel;
            if (localModule == null)
            {
                return;
            }

            var otaModule = OtaModuleInterface.OtaSubject;
            if (otaModule != null)
            {
                PatchModel existPatch;
                foreach (var patch in _otaModel.Patchs)
                {
                    existPatch = localModule.FindPatch(patch.Name);
                    if (existPatch != null)
                    {
                        if (!string.IsNullOrEmpty(existPatch.Path))
                        {
                            // Only a non-empty stored path overrides the patch's own path.
                            patch.Path = existPatch.Path;
                        }
                    }
                    else
                    {
                        // The size is narrowed to int when it is stored locally.
                        localModule.CreatePatch(patch.Name, patch.Url, (int)patch.Size, patch.Md5, null);
                    }
                    if (string.IsNullOrEmpty(patch.Path))
                    {
                        // The local file argument is null here, whereas StartUpdate and
                        // RetryDownload pass patch.Path.
                        otaModule.ScheduleOtaJob(null, patch.Url, patch.Name, patch.Size);
                    }
                    else if (!File.Exists(patch.Path))
                    {
                        otaModule.ScheduleOtaJob(null, patch.Url, patch.Name, patch.Size);
                    }
                }
            }

            // IsFileReady decides readiness per patch; one unready patch is enough to stay in the
            // download phase.
            if (_otaModel.Patchs.Exists(t => !t.IsFileReady()))
            {
                ModuleInterface.Action((int)StatFuncID.StartDownloadOta, 1, 0);
                CurrentState = OtaState.Downloading;
                return;
            }
            StartUpdate(null);
        }

        /// <summary>
        /// SD card mount path captured by StartUpdate; after the last upload it prefixes the
        /// on-phone paths handed to SysFlashDevice.
        /// </summary>
        private string _sdMountedPath = "";
        /// <summary>
        /// Checks run in order: storage info, an open connection and manager, SD space, then
        /// battery. Each failure sets its own state and returns without scheduling anything. On
        /// success it resets the progress counters, schedules one job per patch with its local
        /// path, and switches to Uploading.
        /// </summary>
        private void StartUpdate(object obj)
        {
            var storageRequest = Phone.StorageDataLoader.Instance.Request();
            // Waits at most 3000 ms for the storage query; the outcome is judged below by
            // IsSdCardSucceed and the mount flag.
            storageRequest.Wait(3000);

            var connection = PhoneModuleInterface.GetOpenedConnection();
            var manager = PhoneModuleInterface.ConnectionManager;
            if (connection == null || manager == null)
            {
                _logger.ErrorFormat("StartUpdate NoConnection CurrentState is {0}", CurrentState);
                CurrentState = OtaState.NoConnection;
                return;
            }

            //查询SD卡是否挂在以及可用空间
            bool isSdMounted = storageRequest.SdCardInfo.Mounted;
            // A failed query or an unmounted card is reported as NoSpace, the same state as too
            // little space.
            if (storageRequest.IsSdCardSucceed && isSdMounted != false)
            {
                ulong otaSize = 0;
                foreach (var patch in _otaModel.Patchs)
                {
                    otaSize += (ulong)patch.Size;
                }
                // The space needed is the sum of patch sizes plus twice TotalSize; for example,
                // patches of 300 and 200 bytes with TotalSize 500 need 500 + 1000 = 1500 bytes
                // available.
                if (storageRequest.SdCardInfo.Available < otaSize + (ulong)TotalSize * 2)
                {
                    _logger.Info("SD card Available storage is insufficiently .");
                    ModuleInterface.Action((int)StatFuncID.InsufficiendSdCardSpace, 1, 0);
                    CurrentState = OtaState.NoSpace;
                    return;
                }
            }
            else
            {
                _logger.Error("SD card storage info query failed.");
                CurrentState = OtaState.NoSpace;
                return;
            }
            _sdMountedPath = storageRequest.SdCardInfo.MountedPath;

            var device = manager.GetConnectedDevice();
            int power = 0;
            if (device != null)
            {
                // Battery arrives as a string; a non-numeric value leaves power at 0, which then
                // falls into the NoBattery branch.
                int.TryParse(device.PhoneConfig.Battery, out power);
            }
            // When no device is returned, the battery check is skipped and the update proceeds.
            if (device != null && power <= 10)
            {
                ModuleInterface.Action((int)StatFuncID.InsufficientPhoneBattery, 1, 0);
                CurrentState = OtaState.NoBattery;
                return;
            }
            else // 开始升级
            {
                // Setting CurrentSize to 0 does not feed the speed calculation, because its setter
                // skips zero.
                CurrentSize = 0;
                _totalUsedMilliseconds = 0;
                UploadSpeed = 0;
                TotalPercent = 0;
                Statis.PerformanceCounter.Set();
                var otaModule = OtaModuleInterface.OtaSubject;
                if (otaModule != null)
                {
                    foreach (var patch in _otaModel.Patchs)
                    {
                        otaModule.ScheduleOtaJob(patch.Path, patch.Url, patch.Name, patch.Size);
                    }
                }
                ModuleInterface.Action((int)StatFuncID.StartOtaUpdate, 1, 0);
                CurrentState = OtaState.Uploading;
            }
        }

        /// <summary>
        /// Reschedules a job for every patch with its current path, including patches whose files
        /// are already present, and returns to Downloading.
        /// </summary>
        private void RetryDownload(object obj)
        {
            var otaModule = OtaModuleInterface.OtaSubject;
            if (otaModule != null)
            {
                foreach (var patch in _otaModel.Patchs)
                {
                    otaModule.ScheduleOtaJob(patch.Path, patch.Url, patch.Name, patch.Size);
                }
            }
            CurrentState = OtaState.Downloading;
        }

        /// <summary>
        /// Compares ignoring case, so "V1.2" and "v1.2" count as the same version.
        /// </summary>
        private bool IsDifferentOta
        {
            get { return 0 != string.Compare(_lastUpdatableVersion, _newVersion, true); }
        }
        #region observable fields.

        /// <summary>
        /// Volatile; it is set both on the UI dispatcher and directly from handlers such as
        /// OnConnectionLosed.
        /// </summary>
        private volatile OtaState _currentState;
        public OtaState CurrentState
        {
            get { return _currentState; }
            set
            {
                // Notifies only on a real change, so repeated sets of the same state raise
                // nothing.
                if (_currentState != value)
                {
                    _currentState = value;
                    RaisePropertyChanged("CurrentState");
                }
            }
        }

        private string _currentVersion = "";
        public string CurrentVersion
        {
            get { return _currentVersion; }
            set
            {
                if (_currentVersion != value)
                {
                    _currentVersion = value;
                    RaisePropertyChanged("CurrentVersion");
                }
            }
        }

        private string _newVersion = "";
        public string NewVersion
        {
            get { return _newVersion; }
            set
            {
                if (_newVersion != value)
                {
                    _newVersion = value;
                    RaisePropertyChanged("NewVersion");
                }
            }
        }

        /// <summary>
        /// Parsed from the server's size string in OnConnectionEstablished, and 0 when unparsable;
        /// used by the space check and to derive CurrentSize.
        /// </summary>
        private long _totalSize;
        public long TotalSize
        {
            get { return _totalSize; }
            set
            {
                if (_totalSize != value)
                {
                    _totalSize = value;
                    RaisePropertyChanged("TotalSize");
                }
            }
        }

        /// <summary>
        /// Bytes per second, computed by IncReceivedBytes.
        /// </summary>
        private int _uploadSpeed;
        public int UploadSpeed
        {
            get { return _uploadSpeed; }
            set
            {
                if (_uploadSpeed != value)
                {
                    _uploadSpeed = value;
                    RaisePropertyChanged("UploadSpeed");
                }
            }
        }

        /// <summary>
        /// Derived from TotalPercent in UpdateTotalPercent rather than counted from transferred
        /// bytes.
        /// </summary>
        private long _currentSize;
        public long CurrentSize
        {
            get { return _currentSize; }
            set
            {
                if (_currentSize != value)
                {
                    _currentSize = value;
                    RaisePropertyChanged("CurrentSize");

                    // Zero is skipped so that the reset in StartUpdate does not produce a speed
                    // sample.
                    if (_currentSize != 0)
                    {
                        IncReceivedBytes();// 更新接收到的字节数，用于速度计算。
                    }
                }
            }
        }
        /// <summary>
        /// Reads the milliseconds since the counter was last set, restarts it, and adds them to the
        /// running total under the lock. It then sets speed to bytes times 1000 divided by total
        /// milliseconds; for example, 2,000,000 bytes over 4000 ms gives 500,000. When the total is
        /// still 0, no speed is set.
        /// </summary>
        private void IncReceivedBytes()
        {
            // 每隔一段时间会更新此方法, 计算速度.
            int milliseconds = Yzf.Threading.PerformanceCounter.Get();
            Yzf.Threading.PerformanceCounter.Set();

            long totalMilliseconds;
            long currentSize;
            int speed;
            lock (this)
            {
                _totalUsedMilliseconds += milliseconds;

                totalMilliseconds = _totalUsedMilliseconds;
                currentSize = _currentSize;
            }
            if (totalMilliseconds > 0)
            {
                // The int cast truncates any fractional bytes per second.
                speed = (int)(currentSize * 1000 / totalMilliseconds);
                if (speed != _uploadSpeed)
                {
                    UploadSpeed = speed;
                }
            }
        }

        private string _description = "";
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    RaisePropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// Volatile; written on the dispatcher inside UpdateTotalPercent and reset from job
        /// callbacks.
        /// </summary>
        private volatile int _totalPercent;
        public int TotalPercent
        {
            get { return _totalPercent; }
            // Private setter, so only this class changes the percentage.
            private set
            {
                if (_totalPercent != value)
                {
                    _totalPercent = value;
                    RaisePropertyChanged("TotalPercent");
                }
            }
        }
        #endregion observable fields.

        #endregion private methods.

        #region constructor and desctructor.C

        /// <summary>
        /// 构造函数，订阅事件，构建ota界面。
        /// </summary>
        public OtaManagerViewModel()
        {
            _logger = LogManager.GetLogger("PhoneManagementCenter");

            var mgr = PhoneModuleInterface.ConnectionManager;
            if (mgr != null)
            {
                mgr.ConnectionLosed += OnConnectionLosed;
                mgr.ConnectionEstablished += OnConnectionEstablished;
            }

            // The concrete OtaModule type is required; any other subject, or none, makes
            // construction throw.
            var otaModule = OtaModuleInterface.OtaSubject as OtaModule;
            if (otaModule == null)
            {
                throw new InvalidOperationException("SystemHalting");
            }

            // Jobs already running when the page opens are reattached, so their progress keeps
            // reaching the page, and the state starts as Downloading.
            var jobs = otaModule.GetOtaJobSnapshot();
            if (jobs.Count != 0)
            {
                CurrentState = OtaState.Downloading;
            }
            jobs.ForEach((j) =>
            {
                var job = (OtaJob)j;
                job.PropertyChanged += OnJobPropertyChanged;
            });
            // Download-succeeded and completed events go to one handler, which tells them apart by
            // RunningState.
            otaModule.OtaJobDownloadSucceed += OnOtaJobCompleted;
            otaModule.OtaJobScheduled += OnOtaJobScheduled;
            otaModule.OtaJobCompleted += OnOtaJobCompleted;

            // 页面在手机连接之后才打开时，立即检查一次
            if (mgr != null && PhoneModuleInterface.GetOpenedConnection() != null)
            {
                // Runs on a worker thread because the handler makes blocking phone and server
                // queries; it marshals its own UI changes.
                Task.Factory.StartNew(() => OnConnectionEstablished(mgr.GetConnectedDevice()));
            }
        }

        /// <summary>
        /// Each new job gets a progress subscription; OnOtaJobCompleted removes it.
        /// </summary>
        private void OnOtaJobScheduled(IOtaJob job)
        {
            var otaJob = (OtaJob)job;
            otaJob.PropertyChanged += OnJobPropertyChanged;
        }

        ///<summary>
        ///升级下载下来、升级完成时回调
        ///</summary>
        private void OnOtaJobCompleted(IOtaJob job)
        {
            // Handles both phases. After a download, it records the file path and moves to
            // DownloadSuceeed once every patch is ready, or resets to HasUpdate on failure. After
            // an upload, it flashes the phone once the last patch succeeds, or reports
            // UploadFailed or NoConnection on failure.
            var otaJob = (OtaJob)job;
            otaJob.PropertyChanged -= OnJobPropertyChanged;

            if (otaJob.RunningState == OtaJobRunningState.DownloadCompleted)
            {
                if (otaJob.LastError == OtaJobError.Succeed)
                {
                    // Matches the patch by exact name and stores the downloaded file as its path.
                    var patch = _otaModel.Patchs.Find(t => t.Name == otaJob.PatchName);
                    patch.Path = otaJob.LocalFile;

                    //确定升级文件下载下来了
                    if (_otaModel.Patchs.Find(t => !t.IsFileReady()) == null &&
                            !IsDifferentOta)// !IsDifferentOta判断如果有新的升级文件，刚还没有下载下来
                    {
                        // Reached only when every patch is ready and the version has not changed
                        // since the query; otherwise the page keeps waiting for the other jobs.
                        TotalPercent = 0;
                        ModuleInterface.Action((int)StatFuncID.DownloadOta, 1, 0);

                        //在界面显示下载
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            CurrentState = OtaState.DownloadSuceeed;
                        }));
                    }
                }
                else
                {
                    // A failed download removes the patch record from the local store and deletes
                    // all jobs, so the next attempt starts fresh from HasUpdate.
                    ModuleInterface.Action((int)StatFuncID.DownloadOtaFailed, 1, 0);
                    if (_otaModel.Patchs.Find(t => t.Name == otaJob.PatchName) != null)
                    {
                        var lm = LocalModuleInterface.OtaLocalModel;
                        if (lm != null)
                        {
                            lm.DeletePatch(otaJob.PatchName);
                        }
                    }
                    OtaModuleInterface.OtaSubject.DeleteJobs();
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        CurrentState = OtaState.HasUpdate;
                    }));
                }
            }
            else if (otaJob.RunningState == OtaJobRunningState.UploadCompleted)
            {
                if (otaJob.LastError == OtaJobError.Succeed)
                {
                    ModuleInterface.Action((int)StatFuncID.SucceedUploadOta, 1, 0);
                    // Only the last patch in the list, matched by name ignoring case, moves the
                    // state on; earlier successful uploads are only counted.
                    if (string.Compare(otaJob.PatchName, _otaModel.Patchs[_otaModel.Patchs.Count - 1].Name, true) == 0)
                    {
                        TotalPercent = 0;
                        //推送文件成功
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            CurrentState = OtaState.UploadSuceeed;
                        }));
                        //最后一个文件上传成功，调用手机的flash接口
                        Task.Factory.StartNew(() =>
                        {
                            var connection = PhoneModuleInterface.GetOpenedConnection();
                            var manager = PhoneModuleInterface.ConnectionManager;
                            if (connection == null || manager == null)
                            {
                                return;
                            }
                            // On-phone paths are the SD mount path plus "/pcassistant/" plus the
                            // local file name; for example, mount "/mnt/sd" and local file
                            // "C:\dl\a.zip" give "/mnt/sd/pcassistant/a.zip".
                            var paths = _otaModel.Patchs.Select((p) =>
                            {
                                return _sdMountedPath + "/pcassistant/" + Path.GetFileName(p.Path);
                            }).ToList();
                            // Reversed, so SysFlashDevice receives the last patch of the list
                            // first.
                            paths.Reverse();
                            connection.SysFlashDevice(paths);
                        });
                    }
                }
                else
                {
                    // On a failed upload all jobs are deleted; the dispatcher step then tells a
                    // lost connection apart from a plain upload failure.
                    OtaModuleInterface.OtaSubject.DeleteJobs();
                    ModuleInterface.Action((int)StatFuncID.FailedUploadOta, 1, 0);
                    _logger.ErrorFormat("OnOtaJobCompleted upload failed is {0}", otaJob.LastError);

                    //推送失败
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        var connection2 = PhoneModuleInterface.GetOpenedConnection();
                        var manager2 = PhoneModuleInterface.ConnectionManager;
                        if (connection2 == null || manager2 == null)
                        {
                            _logger.ErrorFormat("OnOtaJobCompleted NoConnection.");
                            CurrentState = OtaState.NoConnection;
                            return;
                        }
                        CurrentState = OtaState.UploadFailed;
                    }));
                }
            }

        }

        /// <summary>
        /// The disposing flag is not consulted; both paths only unsubscribe, and only once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            //手动调用CancelSubscribes，在UI退出的时候立刻取消订阅
            CancelSubscribes();
            _disposed = true;
        }

        /// <summary>
        /// Detaches the connection and module events; the per-job PropertyChanged handlers are
        /// removed one by one as each job completes.
        /// </summary>
        public override void CancelSubscribes()
        {
            #region 通讯事件－连接建立，手机连接丢失

            var mgr = PhoneModuleInterface.ConnectionManager;
            if (mgr != null)
            {
                mgr.ConnectionLosed -= OnConnectionLosed;
                mgr.ConnectionEstablished -= OnConnectionEstablished;
            }

            #endregion 通讯事件 －连接建立， 手机连接丢失

            #region ota事件－下载ota文件完成， 升级完成

            var otaModule = OtaModuleInterface.OtaSubject;
            if (otaModule != null)
            {
                otaModule.OtaJobDownloadSucceed -= OnOtaJobCompleted;
                otaModule.OtaJobScheduled -= OnOtaJobScheduled;
                otaModule.OtaJobCompleted -= OnOtaJobCompleted;
            }

            #endregion ota事件－下载ota文件完成， 升级完成
        }

        #region observer method

        /// <summary>
        /// Only ProgressPercent changes affect the page.
        /// </summary>
        private void OnJobPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var job = (OtaJob)sender;

            if (e.PropertyName == "ProgressPercent")
            {
                UpdateTotalPercent(job);
            }
        }

        /// <summary>
        /// The overall percent counts the patches before this job as complete and adds this job's
        /// share, using integer division. For example, with 3 patches and the job at index 1 at
        /// 60%, 100*1/3 = 33 plus 60/3 = 20 gives 53. CurrentSize is then TotalSize times 53/100.
        /// If the name is not found, i equals the count and the result starts from 100.
        /// </summary>
        private void UpdateTotalPercent(OtaJob job)
        {
            int i = 0;
            var number = _otaModel.Patchs.Count;
            while (i < number)
            {
                if (_otaModel.Patchs[i].Name == job.PatchName)
                {
                    break;
                }
                i++;
            }

            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                TotalPercent = 100 * i / number + job.ProgressPercent / number;
                _logger.InfoFormat("percent is {0}, i is {1}, number is {2}, job is {3}", _totalPercent, i, number, job.PatchName);
                CurrentSize = _totalSize * _totalPercent / 100;
            }));
        }

        /// <summary>
        /// Queries the phone for its version and update keys, then asks the server for an update.
        /// It then chooses a state: HasUpdate for a new version, NoUpdate when nothing is offered
        /// or a finished upload sees the same version, and HasUpdate again after a reconnect with
        /// the same version.
        /// </summary>
        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            if (device != null)
            {
                var connection = PhoneModuleInterface.GetOpenedConnection();
                var config = device.PhoneConfig;

                var imei = config.Imei;
                var brand = connection.Brand;
                var model = config.ModelName;

                //升级包所含的最低可升级apk版本
                int appVersion = 0;
                //表示是否为备份机，备份机和非备份机查询ota注意，备份及查询有两个key
                bool ifusebackup = false;
                //只有备份机才有值
                string BetaV2 = null;
                //备份机的原版本号
                string Mode = null;
                string currentVersion = null;

                string BetaV1 = null;
                string Account = null;

                //查询ota相关信息
                connection.SysQueryOtaInfo(out appVersion, out ifusebackup, out BetaV2, out Mode, out currentVersion, out BetaV1, out Account);
                // Set off the dispatcher, unlike most other properties changed here.
                CurrentVersion = currentVersion;

                var otaModule = OtaModuleInterface.OtaSubject;
                OtaModel otaModel = null;
                // For a backup device, the keys are copied onto the module before the query; empty
                // values become "0", and Account becomes an empty string. For other devices the
                // module keeps its earlier values.
                if (ifusebackup)
                {
                    if (string.IsNullOrEmpty(BetaV1))
                    {
                        otaModule.BetaV1 = "0";
                    }
                    else
                    {
                        otaModule.BetaV1 = BetaV1;
                    }

                    if (string.IsNullOrEmpty(Account))
                    {
                        otaModule.Account = "";
                    }
                    else
                    {
                        otaModule.Account = Account;
                    }

                    if (string.IsNullOrEmpty(BetaV2))
                    {
                        otaModule.BetaV2 = "0";
                    }
                    else
                    {
                        otaModule.BetaV2 = BetaV2;
                    }


                    if (string.IsNullOrEmpty(Mode))
                    {
                        otaModule.Mode = "0";
                    }
                    else
                    {
                        otaModule.Mode = Mode;
                    }
                }
                otaModel = otaModule.QueryOTAApi(imei, currentVersion, brand, model, appVersion);
                if (otaModel != null)
                {
                    ModuleInterface.Action((int)StatFuncID.SendOtaRequestAndSucceed, 1, 0);

                    // The answer's version is stored before IsDifferentOta runs, so the check
                    // compares it with the version currently shown; on the first query NewVersion
                    // is empty, so it is different.
                    _lastUpdatableVersion = otaModel.NewVersion;
                    _otaModel = otaModel;

                    if (IsDifferentOta)
                    {
                        // A new version discards any existing jobs and resets the displayed
                        // details.
                        otaModule.DeleteJobs();
                        Application.Current.Dispatcher.Invoke(new Action(delegate
                        {
                            TotalPercent = 0;
                            Description = _otaModel.Description;
                            NewVersion = _otaModel.NewVersion;
                            long size;
                            // An unparsable size leaves TotalSize at 0.
                            long.TryParse(_otaModel.Size, out size);
                            TotalSize = size;
                            CurrentState = OtaState.HasUpdate;
                        }));
                    }
                    else if (CurrentState == OtaState.UploadSuceeed)
                    {
                        // The same version after a finished upload leaves nothing more to offer,
                        // so the state becomes NoUpdate.
                        Application.Current.Dispatcher.Invoke(new Action(delegate
                        {
                            CurrentState = OtaState.NoUpdate;
                        }));
                    }
                }

                if (otaModel == null)
                {
                    // No update offered: pending jobs are removed and the state becomes NoUpdate.
                    otaModule.DeleteJobs();
                    Application.Current.Dispatcher.Invoke(new Action(delegate
                    {
                        CurrentState = OtaState.NoUpdate;
                    }));
                    return;
                }

                // After a reconnect with an unchanged version, NoConnection goes back to
                // HasUpdate; every other state is left as it is.
                if (!IsDifferentOta && CurrentState == OtaState.NoConnection)
                {
                    Application.Current.Dispatcher.Invoke(new Action(delegate
                    {
                        CurrentState = OtaState.HasUpdate;
                    }));
                }
            }
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            // Downloading and UploadSuceeed are kept across a disconnect; every other state
            // becomes NoConnection.
            if (CurrentState != OtaState.UploadSuceeed && CurrentState != OtaState.Downloading)
            {
                _logger.ErrorFormat("OnConnectionLosed CurrentState is {0}", CurrentState);
                CurrentState = OtaState.NoConnection;
            }

            _logger.ErrorFormat("OnConnectionLosed CurrentState is {0}", CurrentState);
        }
        /// <summary>
        /// Public entry that runs the same one-time unsubscription as Dispose.
        /// </summary>
        public void ManualDispose()
        {
            Dispose(false);
        }
        #endregion observer method

        #endregion constructor and desctructor.
    }
}
