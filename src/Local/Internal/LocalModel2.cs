/*
 * Keeps in-memory caches of app packages, icons, backup records, phone data records and
 * recommended apps in step with their database tables. LoadDatabase fills them and then sets an
 * event that WaitLoadDatabaseComplete blocks on. Most later access to a cache holds a Monitor lock
 * on that collection, and most changes write to the database first and touch memory only when the
 * write succeeds. After loading, background tasks remove stale automatic backup folders and
 * refresh the memory-clean and autorun-clean configs, first from local files and then from the web
 * service. An online loader, started on demand, raises recommend-app events that create, update or
 * remove recommend entries and their linked app packages, and an icon loader fetches missing
 * icons; APK files are parsed through an AAPT service whose full-parse results are re-raised to
 * subscribers.
 */
#region 引用
using Elvidor.Business;
using Elvidor.Business.Model;
using Elvidor.Config;
using Elvidor.JobCenter;
using Elvidor.JobCenter.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WsApi = Elvidor.WebService.WebServiceApi;
#endregion

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// Overrides SetupEventHandler, UnsetupEventHandler and FinalizeRelease from ManagerModelBase
    /// and implements ILocalModel on top of the caches below.
    /// </summary>
    internal class LocalModel2 : ManagerModelBase, ILocalModel
    {
        #region 成员、属性
        private log4net.ILog _logger;
        /// <summary>
        /// App packages keyed by package name, filled by LoadDatabase and changed by
        /// CreateAppPackage and DeleteAppPackage only after the matching database call succeeds;
        /// readers lock the dictionary itself.
        /// </summary>
        private Dictionary<string, AppPackage> _namedAppPackages;
        /// <summary>
        /// Icon rows cached from the icon table; FindAppIconRecord scans this list linearly, so
        /// each package name is expected at most once.
        /// </summary>
        private List<AppIconRecord> _curAppIconRecords;
        /// <summary>
        /// Backup records mirrored from the backup table, identified by the pair of package name
        /// and version code.
        /// </summary>
        private List<BackupAppRecord> _curBackupAppRecords;
        // 本机暂存待保存列表
        private List<BackupAppRecord> _needSavedBackupAppRecords = new List<BackupAppRecord>();
        /// <summary>
        /// Phone data records matched by Imei; DeleteUselessPhoneData uses their AutoBackupFilePath
        /// values to decide which automatic backup folders to keep.
        /// </summary>
        private List<PhoneDataRecord> _phoneDataRecords;

        //内存清理精灵 自启动清理精灵 config
        private object _autorunAppsUpdateLock = new object();
        /// <summary>
        /// Guards _memoryAppsConfig together with _curMemoryConfigUpdateTime, as
        /// _autorunAppsUpdateLock does for the autorun pair, so a reader never gets a list from one
        /// update paired with the time of another.
        /// </summary>
        private object _memoryAppsUpdateLock = new object();
        private List<ws.MemoryAppInfo> _memoryAppsConfig;
        private List<ws.AutorunAppInfo> _autorunAppConfig;
        /// <summary>
        /// Passed as the first argument of the web query until a cached or downloaded config
        /// replaces it with its own UpdateTime.
        /// </summary>
        private string _curMemoryConfigUpdateTime = "2014-12-31 00:00:00";
        private string _curAutorunConfigUpdateTime = "2014-12-31 00:00:00";        

        private AAPTService _aaptService;
        private IconDataLoader _internetIconLoader;
        /// <summary>
        /// Unsignalled until LoadDatabase has filled every cache; as a manual-reset event it stays
        /// set afterwards, so later waits return at once.
        /// </summary>
        private ManualResetEvent _loadDatabaseCompleted;        

        /// <summary>
        /// Written by the online loader callbacks: Loading on begin, LoadSucceed or LoadFailed at
        /// the end, and back to NotStart when a cancel interrupts a load.
        /// </summary>
        private InternetAppLoadingState _recommendAppLoadState;
        private Dictionary<string, RecommendPackage> _namedRecommendApp;
        /// <summary>
        /// Created lazily by SetupWebOfficialDataLoader and released by
        /// UnsetupWebOfficialDataLoader; both, and UpdateRecommendAppIcon, read and assign it under
        /// lock(this).
        /// </summary>
        private OnlineApplicationLoadWorker _internetResourceLoader;
        #endregion
        #region 构造、析构
        /// <summary>
        /// Creates every cache empty plus the AAPT service; no data is loaded until LoadDatabase
        /// runs and no handler is attached until SetupEventHandler runs.
        /// </summary>
        public LocalModel2()
        {
            this._logger = log4net.LogManager.GetLogger("AppLocalModule");
            this._namedAppPackages = new Dictionary<string, AppPackage>();
            this._curAppIconRecords = new List<AppIconRecord>();
            this._curBackupAppRecords = new List<BackupAppRecord>();
            this._aaptService = new AAPTService();
            this._phoneDataRecords = new List<PhoneDataRecord>();

            this._namedRecommendApp = new Dictionary<string, RecommendPackage>();
            this._memoryAppsConfig = new List<ws.MemoryAppInfo>();
            this._autorunAppConfig = new List<ws.AutorunAppInfo>();

            // Starts unsignalled so WaitLoadDatabaseComplete blocks until LoadDatabase calls Set.
            this._loadDatabaseCompleted = new ManualResetEvent(false);
        }

        ~LocalModel2()
        {
            DisposeInternal(false);
        }

        public override void SetupEventHandler()
        {
            // The handler stays attached until UnsetupEventHandler removes it; attaching it twice
            // would forward each parse result twice.
            _aaptService.ParseComplete += OnAaptService_ParseComplete;
        }

        protected override void UnsetupEventHandler()
        {
            // Remove the link to other objects
            _aaptService.ParseComplete -= OnAaptService_ParseComplete;
        }

        /// <summary>
        /// Both web loaders are unsubscribed and disposed first, so none of their callbacks reach
        /// the caches afterwards; then the package cache is emptied and the load event and AAPT
        /// service are disposed.
        /// </summary>
        protected override void FinalizeRelease()
        {
            UnsetupWebIconLoader();
            UnsetupWebOfficialDataLoader();
            _namedAppPackages.Clear();

            _loadDatabaseCompleted.Dispose();
            // The event is null from here on, so WaitLoadDatabaseComplete must not be called once
            // the model is released.
            _loadDatabaseCompleted = null;
            _aaptService.Dispose();
        }
        #region 回调
        private void OnIconLoader_Complete()
        {
            // BeginInvoke queues the teardown on the WPF UI thread, so the icon loader is
            // unsubscribed and disposed after this handler returns rather than inside its own
            // Complete raise.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => { UnsetupWebIconLoader(); }));
        }
        
        private void OnInternetResourceLoader_Completed()
        {
            // Same deferral as for the icon loader: the official data loader is detached and
            // disposed only after this handler has returned.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => { UnsetupWebOfficialDataLoader(); }));
        }

        private void OnInternetResourceLoader_Canceled()
        {
            // Only a load in progress is reset; an earlier LoadSucceed or LoadFailed is kept, so
            // NotStart after a cancel means the last load never finished.
            if (_recommendAppLoadState == InternetAppLoadingState.Loading)
            {
                _recommendAppLoadState = InternetAppLoadingState.NotStart;
            }
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => { UnsetupWebOfficialDataLoader(); }));
        }
        #endregion
        #endregion
        #region 用于Apk文件分享使用的Apk包名、文件路径缓存表
        #region 对外接口实现
        /// <summary>
        /// Empties the pending backup buffer under its own lock; an already empty buffer is left as
        /// is.
        /// </summary>
        public void ClearBackupAppRecordBuffer()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_needSavedBackupAppRecords, ref lockTaken);

                if (_needSavedBackupAppRecords.Count > 0)
                {
                    _needSavedBackupAppRecords.Clear();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_needSavedBackupAppRecords);
                }
            }
        }

        /// <summary>
        /// Appends without any duplicate check; duplicates are filtered later, when
        /// SaveBackupAppRecordToDB passes each entry through InsertBackupAppRecord.
        /// </summary>
        public void SaveBackupAppRecordToBuffer(string packageName, int appVersionCode, string filePath)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_needSavedBackupAppRecords, ref lockTaken);

                var record = new BackupAppRecord
                {
                    PackageName    = packageName,
                    AppVersionVode = appVersionCode,
                    FilePath       = filePath,
                };
                _needSavedBackupAppRecords.Add(record);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_needSavedBackupAppRecords);
                }
            }
        }

        /// <summary>
        /// Writes each buffered record through InsertBackupAppRecord while holding the buffer lock,
        /// so buffer additions from other threads wait until the whole batch is written. The buffer
        /// is not emptied here, and entries already cached are skipped, so calling this twice does
        /// not add rows twice.
        /// </summary>
        public void SaveBackupAppRecordToDB()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_needSavedBackupAppRecords, ref lockTaken);

                foreach (BackupAppRecord record in _needSavedBackupAppRecords)
                {
                    InsertBackupAppRecord(record.PackageName, record.AppVersionVode, record.FilePath);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_needSavedBackupAppRecords);
                }
            }
        }

        /// <summary>
        /// Adds a backup record to the table and the cache. A package name and version code pair
        /// already cached is ignored, so the first file path stored for that pair is kept. The
        /// cache changes only when InsertOne reports success.
        /// </summary>
        public void InsertBackupAppRecord(string packageName, int appVersionCode, string filePath)
        {
            BackupAppRecord record = FindBackupAppRecord(packageName, appVersionCode);
            if (record != null)
            {
                return;
            }

            record = new BackupAppRecord
            {
                PackageName    = packageName,
                AppVersionVode = appVersionCode,
                FilePath       = filePath,
            };

            var dbaccess = new BackupAppDbAccess();
            if (dbaccess.InsertOne(record))
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_curBackupAppRecords, ref lockTaken);

                    _curBackupAppRecords.Add(record);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_curBackupAppRecords);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the instance that FindBackupAppRecord returned, first from the table and then
        /// from the list; an unknown pair returns without touching the database, and a failed
        /// delete leaves the cache unchanged.
        /// </summary>
        public void DeleteBackupAppRecord(string packageName, int appVersionCode)
        {
            BackupAppRecord record = FindBackupAppRecord(packageName, appVersionCode);
            if (record == null)
            {
                return;
            }

            var dbaccess = new BackupAppDbAccess();
            if (dbaccess.DeleteOne(record))
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_curBackupAppRecords, ref lockTaken);

                    _curBackupAppRecords.Remove(record);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_curBackupAppRecords);
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan under the cache lock that does not stop at the first hit, so a pair present
        /// twice would return the last one; an empty cache or no match gives null.
        /// </summary>
        public BackupAppRecord FindBackupAppRecord(string packageName, int appVersionCode)
        {
            BackupAppRecord record = null;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(_curBackupAppRecords, ref lockTaken);

                foreach (BackupAppRecord item in _curBackupAppRecords)
                {
                    if (packageName == item.PackageName && appVersionCode == item.AppVersionVode)
                    {
                        record = item;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_curBackupAppRecords);
                }
            }

            return record;
        }
        #endregion
        #endregion
        #region 缓存图标表（已完成）
        #region 内部方法
        /// <summary>
        /// Only adds: an existing icon for the package makes it return unchanged.
        /// UpdateAppIconRecord is the path that replaces an icon, deleting the old row before
        /// calling this.
        /// </summary>
        private void InsertAppIconRecord(string packageName, byte[] logoIcon)
        {
            AppIconRecord record = FindAppIconRecord(packageName);
            if (record != null)
            {
                return;
            }

            record = new AppIconRecord
            {
                PackageName = packageName,
                LogoIcon    = logoIcon,
            };

            var dbaccess = new AppIconDbAccess();
            // The cache is touched only after InsertOne succeeds; when reached from
            // UpdateAppIconRecord, the lock taken below is re-entered on the same thread, which
            // Monitor allows.
            if (dbaccess.InsertOne(record))
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_curAppIconRecords, ref lockTaken);

                    _curAppIconRecords.Add(record);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_curAppIconRecords);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the table row first and drops the cached record only on success, so a failed
        /// delete leaves both sides as they were; an unknown name does nothing.
        /// </summary>
        public void DeleteAppIconRecord(string packageName)
        {
            AppIconRecord record = FindAppIconRecord(packageName);
            if (record == null)
            {
                return;
            }

            var dbaccess = new AppIconDbAccess();
            if (dbaccess.DeleteOne(record))
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_curAppIconRecords, ref lockTaken);

                    _curAppIconRecords.Remove(record);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_curAppIconRecords);
                    }
                }
            }
        }

        /// <summary>
        /// Matches on package name alone; like the other finders it returns the last match, or null
        /// when none is cached.
        /// </summary>
        public AppIconRecord FindAppIconRecord(string packageName)
        {
            AppIconRecord record = null;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(_curAppIconRecords, ref lockTaken);

                foreach (AppIconRecord item in _curAppIconRecords)
                {
                    if (packageName == item.PackageName)
                    {
                        record = item;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_curAppIconRecords);
                }
            }

            return record;
        }
        #endregion
        #endregion
        #region 加载本地数据库（已完成）
        /// <summary>
        /// Fills each cache from its table in turn; a null result from SelectAll leaves that cache
        /// empty. The caches are filled without their locks, and Dictionary.Add throws
        /// ArgumentException for a package name already present, so a second call on filled caches
        /// throws. Returns true on every path that does not throw.
        /// </summary>
        public bool LoadDatabase()
        {
            var dbaccess = new AppPackageDbAccess();
            var dbrecords = dbaccess.SelectAll(true);
            if (dbrecords != null)
            {
                foreach (var record in dbrecords)
                {
                    AppPackage package = new AppPackage(record);
                    _namedAppPackages.Add(package.PackageName, package);
                }
            }

            var iconDBAccess = new AppIconDbAccess();
            List<AppIconRecord> list = iconDBAccess.SelectAll();
            if (list != null)
            {
                _curAppIconRecords.AddRange(list);
            }

            var backupDBAccess = new BackupAppDbAccess();
            List<BackupAppRecord> backuplist = backupDBAccess.SelectAll();
            if (backuplist != null)
            {
                _curBackupAppRecords.AddRange(backuplist);
            }

            var phoneDateAccess = new PhoneDataDbAccess();
            var phonedateList = phoneDateAccess.SelectAll();
            if (phonedateList != null)
            {
                _phoneDataRecords.AddRange(phonedateList);
            }

            var recommendDBAccess = new RecommendDbAccess();
            var remoteAppRecords = recommendDBAccess.SelectAll(true);
            if (remoteAppRecords != null)
            {
                foreach (var item in remoteAppRecords)
                {
                    RecommendPackage package = new RecommendPackage(item);
                    _namedRecommendApp.Add(package.PackageName, package);
                }
            }

            // Set only after all five caches are filled, so code blocked in
            // WaitLoadDatabaseComplete sees complete data.
            _loadDatabaseCompleted.Set();
            // Both follow-up jobs run as thread-pool tasks so this method returns without waiting;
            // the folder cleanup reads _phoneDataRecords, which is already filled at this point.
            Task.Factory.StartNew(DeleteUselessPhoneData); //删除无用的自动备份文件夹
            Task.Factory.StartNew(QueryGarbageCleanCloudConfig);
            
            return true;
        }

        /// <summary>
        /// Order matters: the cached files are read first so their update times are sent with the
        /// web queries, and a newer download then replaces the cached lists. An exception escaping
        /// the local loads skips the queries and is only logged.
        /// </summary>
        private void QueryGarbageCleanCloudConfig()
        {
            try
            {
                LoadLocalMemoryCleanConfig();
                LoadLocalAutorunCleanConfig();
                QueryMemoryCleanConfig();
                QueryAutorunCleanConfig();
            }
            catch (Exception e)
            {
                _logger.Error("Error : " + e.Message);
            }
        }

        /// <summary>
        /// Downloads the memory-clean config and replaces the cached list only when the reply
        /// parses and has at least one entry; a null reply, a parse that yields null or an empty
        /// body keeps the current list and time. The raw reply bytes go to MemoryCleanConfig.data
        /// so LoadLocalMemoryCleanConfig can restore the same list on the next start.
        /// </summary>
        private void QueryMemoryCleanConfig()
        {
            try
            {
                DateTime recentUpdateTime = System.DateTime.MinValue;
                string updateTime = _curMemoryConfigUpdateTime;
                var config = ConfigService.UserProfile;
                // recentUpdateTime is DateTime.MinValue, so the span to now is hundreds of
                // thousands of days and this check passes on every call.
                if (IsNeedToUpdate(recentUpdateTime))               
                {
                    byte[] result = null;
                    // The current update time is sent with the request together with the value
                    // 5000.
                    result = WsApi.QueryMemoryCleanConfigApi(updateTime, 5000);                    

                    if (result != null)
                    {
                        var entity = WsApi.GetDataByBytes<ws.MemoryCleanConfig>(result);
                        if (entity != null && entity.BodyList.Count > 0)
                        {
                            #region save to file and set Memory
                            bool lockTaken = false;
                            try
                            {
                                // List, update time and file are all changed under one lock, so
                                // TakeMemoryAppsconfig never returns a new list with an old time.
                                Monitor.Enter(_memoryAppsUpdateLock, ref lockTaken);
                                _memoryAppsConfig.Clear();
                                _memoryAppsConfig.AddRange(entity.BodyList.ToList());
                                _curMemoryConfigUpdateTime = entity.UpdateTime;

                                var path = Path.Combine(Directory.ModuleInterface.DirectoryService.GetProgramAppDataPath(), "MemoryCleanConfig.data");
                                SaveStream(path, result);
                                config = ConfigService.UserProfile;
                                if (config != null)
                                {
                                    // The profile records when the last successful download
                                    // happened; the profile is read again here instead of reusing
                                    // the value read above.
                                    config.SetRecentUpdateMemoryCleanConfigTime(DateTime.Now);
                                }                       
                            }
                            finally
                            {
                                if (lockTaken)
                                {
                                    Monitor.Exit(_memoryAppsUpdateLock);
                                }
                            }
                            #endregion                           
                        }                        
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("QueryMemoryCleanConfig failed. Error : " + e.Message);
            }            
        }

        /// <summary>
        /// Same flow as QueryMemoryCleanConfig, but for the autorun list, the file
        /// AutorunCleanConfig.data and the autorun profile time; the same cases keep the current
        /// list.
        /// </summary>
        private void QueryAutorunCleanConfig()
        {
            try
            {
                DateTime recentUpdateTime = DateTime.MinValue;
                string updateTime = _curAutorunConfigUpdateTime;
                var config = ConfigService.UserProfile;
                if (IsNeedToUpdate(recentUpdateTime))
                {
                    byte[] result = null;
                    result = WsApi.QueryAutorunAppCleanConfigApi(updateTime, 5000);

                    if (result != null)
                    {
                        var entity = WsApi.GetDataByBytes<ws.AutorunCleanConfig>(result);
                        if (entity != null && entity.BodyList.Count > 0)
                        {
                            #region save to file and set Memory
                            bool lockTaken = false;
                            try
                            {
                                Monitor.Enter(_autorunAppsUpdateLock, ref lockTaken);
                                _autorunAppConfig.Clear();
                                _autorunAppConfig.AddRange(entity.BodyList.ToList());
                                _curAutorunConfigUpdateTime = entity.UpdateTime;

                                var path = Path.Combine(Directory.ModuleInterface.DirectoryService.GetProgramAppDataPath(), "AutorunCleanConfig.data");
                                SaveStream(path, result);
                                config = ConfigService.UserProfile;
                                if (config != null)
                                {
                                    config.SetRecentUpdateAutorunCleanConfigTime(DateTime.Now);
                                }
                            }
                            finally
                            {
                                if (lockTaken)
                                {
                                    Monitor.Exit(_autorunAppsUpdateLock);
                                }
                            }
                            #endregion
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("QueryAutorunCleanConfig failed. Error : " + e.Message);
            }
        }

        /// <summary>
        /// True when at least one whole day lies between the given time and now; Days truncates, so
        /// 23 hours gives 0 and false, while 25 hours gives 1 and true.
        /// </summary>
        private bool IsNeedToUpdate(DateTime recentUpdateTime)
        {            
            return (DateTime.Now - recentUpdateTime).Days > 0;            
        }

        /// <summary>
        /// Creates or overwrites the file with the given bytes. A failure goes to
        /// DispatchedException.RecordException; when that returns false the exception is rethrown,
        /// which in the two query methods ends in their logging catch.
        /// </summary>
        private void SaveStream(string path, byte[] bytes)
        {
            try
            {
                FileStream fsWrite = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
                fsWrite.Write(bytes, 0, bytes.Length);
                fsWrite.Flush();
                fsWrite.Close();
            }
            catch (Exception ex)
            {
                if (!DispatchedException.RecordException(ex, "SaveStream"))
                    throw;
            }
        }

        /// <summary>
        /// Restores the memory-clean list and its update time from the file written by
        /// QueryMemoryCleanConfig. Nothing changes when the file is absent or cannot be read; a
        /// file whose bytes do not parse is deleted so it is not read again. Unlike the download
        /// path, an empty body list here still replaces the cache.
        /// </summary>
        private void LoadLocalMemoryCleanConfig()
        {
            byte[] cache = null;
            string path = Path.Combine(Directory.ModuleInterface.DirectoryService.GetProgramAppDataPath(), "MemoryCleanConfig.data");
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_memoryAppsUpdateLock, ref lockTaken);
                if (File.Exists(path))
                {
                    cache = GetStreamByPath(path);
                    if (cache != null)
                    {
                        var entity = WsApi.GetDataByBytes<ws.MemoryCleanConfig>(cache);
                        if (entity != null)
                        {
                            _memoryAppsConfig.Clear();
                            _memoryAppsConfig.AddRange(entity.BodyList.ToList());
                            _curMemoryConfigUpdateTime = entity.UpdateTime;
                        }
                        else
                        {
                            File.Delete(path);
                        }
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_memoryAppsUpdateLock);
                }
            }      
        }

        /// <summary>
        /// Mirror of LoadLocalMemoryCleanConfig for the autorun list and AutorunCleanConfig.data,
        /// under the autorun lock.
        /// </summary>
        private void LoadLocalAutorunCleanConfig()
        {
            byte[] cache = null;
            string path = Path.Combine(Directory.ModuleInterface.DirectoryService.GetProgramAppDataPath(), "AutorunCleanConfig.data");
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_autorunAppsUpdateLock, ref lockTaken);
                if (File.Exists(path))
                {
                    cache = GetStreamByPath(path);
                    if (cache != null)
                    {
                        var entity = WsApi.GetDataByBytes<ws.AutorunCleanConfig>(cache);
                        if (entity != null)
                        {
                            _autorunAppConfig.Clear();
                            _autorunAppConfig.AddRange(entity.BodyList.ToList());
                            _curAutorunConfigUpdateTime = entity.UpdateTime;
                        }
                        else
                        {
                            File.Delete(path);
                        }
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_autorunAppsUpdateLock);
                }
            }
        }

        /// <summary>
        /// Reads the whole file into one array sized from the stream length, so a 300-byte file
        /// gives a 300-byte array. OpenOrCreate creates an empty file if the path is gone, which
        /// gives an empty array. On failure RecordException decides: false rethrows, true makes the
        /// method return null, which the loaders treat as no cache.
        /// </summary>
        private byte[] GetStreamByPath(string path)
        {
            try
            {
                FileStream fsRead = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                byte[] result = new byte[fsRead.Length];
                fsRead.Read(result, 0, result.Length);
                fsRead.Flush();
                fsRead.Close();
                return result;
            }
            catch (Exception ex)
            {
                if (!DispatchedException.RecordException(ex, "GetStreamByPath"))
                    throw;
            }
            return null;
            
        }

        /// <summary>
        /// Returns a copy taken under the lock, so the caller may keep or change it while a later
        /// download clears and refills the cache; updateTime is the time that belongs to the copied
        /// list. Before any config is loaded the copy is empty and the time is the initial value.
        /// </summary>
        public List<ws.MemoryAppInfo> TakeMemoryAppsconfig(out string updateTime)
        {
            var result = new List<ws.MemoryAppInfo>();
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_memoryAppsUpdateLock, ref lockTaken);
                result.AddRange(_memoryAppsConfig);
                updateTime = _curMemoryConfigUpdateTime;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_memoryAppsUpdateLock);
                }
            }           
            return result;
        }

        /// <summary>
        /// Autorun counterpart of TakeMemoryAppsconfig, with the same copy and pairing rules.
        /// </summary>
        public List<ws.AutorunAppInfo> TakeAutorunAppsConfig(out string updateTime)
        {
            var result = new List<ws.AutorunAppInfo>();
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_autorunAppsUpdateLock, ref lockTaken);
                result.AddRange(_autorunAppConfig);
                updateTime = _curAutorunConfigUpdateTime;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_autorunAppsUpdateLock);
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes automatic backup folders that no phone data record points at. The root is the
        /// parent of the configured storage path, so C:\Data\Store becomes C:\Data; without a
        /// profile, or with an empty result, the user profile folder is used. A fixed subfolder and
        /// its backup folder must both exist under the root, otherwise nothing is done.
        /// </summary>
        private void DeleteUselessPhoneData()
        {
            string rootPath = "";
            try
            {
                UserProfile config = ConfigService.UserProfile;
                if (config != null)
                {
                    rootPath = config.GetStoragePath();
                    // LastIndexOf returns -1 for a path with no backslash, and Substring(0, -1)
                    // then throws ArgumentOutOfRangeException, which goes to the catch below.
                    rootPath = rootPath.Substring(0, rootPath.LastIndexOf("\\"));
                }
                if (string.IsNullOrEmpty(rootPath))
                {
                    rootPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                }
                
            }
            catch (Exception e)
            {
                // If RethrowInGui returns false the exception leaves the task; otherwise rootPath
                // keeps whatever value it had before the throw, and the Exists check below decides
                // whether any cleanup runs.
                if (!DispatchedException.RethrowInGui(e, null))
                    throw;                      
            }

            if (System.IO.Directory.Exists(rootPath))
            {
                string LanbetecPath = rootPath + @"\" + "LANBETEC";
                if (!System.IO.Directory.Exists(LanbetecPath))
                    return;

                string BackupPath = LanbetecPath + @"\" + "backup";
                if (!System.IO.Directory.Exists(BackupPath))
                    return;                

                try
                {
                    DirectoryInfo BackupDirPath = new DirectoryInfo(BackupPath);
                    DirectoryInfo[] BackupChildDirs = BackupDirPath.GetDirectories();
                    List<string> delNameList = new List<string>();
                    List<DirectoryInfo> autoDirList = new List<DirectoryInfo>();
                    // Only child folders whose name contains Auto, matched ordinally and
                    // case-sensitively, are candidates; other backup folders are never touched.
                    BackupChildDirs.ToList().ForEach(dir => { if (dir.Name.Contains("Auto")) autoDirList.Add(dir); });
                    // A folder is kept when some record's AutoBackupFilePath equals its full path
                    // joined with backup.bkg; for example, X\Auto1 is kept for a record holding
                    // X\Auto1\backup.bkg. The match is exact string equality, so a path differing
                    // only in case or separators does not keep the folder. The other folders are
                    // deleted recursively.
                    autoDirList.FindAll(delegate(DirectoryInfo dir)
                    {
                        return !_phoneDataRecords.Exists(delegate(PhoneDataRecord record)
                        {
                            return record.AutoBackupFilePath == Path.Combine(dir.FullName, "backup.bkg");
                        });
                    }).ForEach(d =>
                    {
                        System.IO.Directory.Delete(d.FullName, true);
                    });
                }
                catch (Exception e)
                {
                    // An IO failure stops the remaining deletions and is logged; folders deleted
                    // before it stay deleted.
                    _logger.Error("DeleteUselessPhoneData except." + e.Message);
                }
               
            }            
        }

        /// <summary>
        /// Blocks the caller until LoadDatabase has set the event and returns immediately on every
        /// later call; if LoadDatabase is never called, this waits indefinitely.
        /// </summary>
        public void WaitLoadDatabaseComplete()
        {
            _loadDatabaseCompleted.WaitOne();
        }
        #endregion
        #region 清理垃圾文件
        /// <summary>
        /// Gathers every non-empty file path known to the package cache and to the install task
        /// table, then hands the list to a new CleanGarbageWorker with the APK garbage type.
        /// Returns true once StartTask has returned.
        /// </summary>
        public bool CleanGarbageFilesOnPc()
        {
            #region 收集待删除的PC文件列表
            var pathList = new List<string>();

            // --- 收集apk包使用过的文件
            string path = null;
            foreach (AppPackage package in _namedAppPackages.Values)
            {
                path = package.FilePath;
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }
                pathList.Add(path);
            }
 
            // -- 收集安装任务列表中缓存的Apk文件
            var dbaccess = new InstallTaskDbAccess();
            var list = dbaccess.SelectAll();
            if ((list != null) && (list.Count > 0))
            {
                // The captured path variable is shared with the loop above; each call of this
                // lambda assigns it before use, so the reuse does not mix values.
                list.ForEach(record =>
                {
                    path = record.FilePath;
                    if (string.IsNullOrEmpty(path))
                    {
                        return;
                    }
                    pathList.Add(path);
                });                
            }
            var worker = new CleanGarbageWorker();
            worker.StartTask(GarbageFileType.GarbageFile_Apk, pathList);
            
            #endregion
            
            return true;
        }
        #endregion
        #region for Garbage Icon for Apk
        /// <summary>
        /// Creates the icon loader on first need and subscribes once; later calls find the field
        /// set and do nothing. No lock is taken here, and the call in UpdateRecommendAppIcon runs
        /// under the recommend-cache lock.
        /// </summary>
        private void SetupWebIconLoader()
        {
            if (_internetIconLoader == null)
            {
                _internetIconLoader = new IconDataLoader();

                _internetIconLoader.Complete += OnIconLoader_Complete;
            }
        }

        /// <summary>
        /// A second call finds the field null and does nothing; unsubscribing before Dispose keeps
        /// a late Complete from scheduling another teardown.
        /// </summary>
        private void UnsetupWebIconLoader()
        {
            if (_internetIconLoader != null)
            {
                _internetIconLoader.Complete -= OnIconLoader_Complete;

                _internetIconLoader.Dispose();
                _internetIconLoader = null;
            }
        }
        #endregion
        #region official data network downloader
        /// <summary>
        /// Double-checked creation: the outer test skips the lock in the usual case, and the inner
        /// test under lock(this) stops two threads from creating two workers. All handlers are
        /// attached before StartAsync, so events raised right after the start are not missed. The
        /// worker stays until Completed or Canceled schedules UnsetupWebOfficialDataLoader; after
        /// that, a new call starts a fresh load.
        /// </summary>
        public void SetupWebOfficialDataLoader()
        {
            if (_internetResourceLoader == null)
            {
                lock (this)
                {
                    if (_internetResourceLoader == null)
                    {
                        _internetResourceLoader = new OnlineApplicationLoadWorker();

                        _internetResourceLoader.Completed                   += OnInternetResourceLoader_Completed;
                        _internetResourceLoader.Canceled                    += OnInternetResourceLoader_Canceled;

                        _internetResourceLoader.RecommendAppLoadBegin       += OnInternetResourceLoader_RecommendAppLoadBegin;
                        _internetResourceLoader.RecommendLoadComplete       += OnInternetResourceLoader_RecommendLoadComplete;
                        _internetResourceLoader.RecommendLoadFailed         += OnInternetResourceLoader_RecommendLoadFailed;
                        _internetResourceLoader.RecommendTobeCreated        += OnInternetResourceLoader_RecommendTobeCreated;
                        _internetResourceLoader.RecommendTobeRemoved        += OnInternetResourceLoader_RecommendTobeRemoved;
                        _internetResourceLoader.RecommendTobeUpdated        += OnInternetResourceLoader_RecommendTobeUpdated;
                        
                        _internetResourceLoader.StartAsync(this);
                    }
                }
            }
        }

        /// <summary>
        /// Reverse of setup under the same lock: every handler attached there is detached before
        /// Dispose, and the field is cleared so the next setup creates a new worker.
        /// </summary>
        private void UnsetupWebOfficialDataLoader()
        {
            if (_internetResourceLoader != null)
            {
                lock (this)
                {
                    if (_internetResourceLoader != null)
                    {
                        _internetResourceLoader.Completed                   -= OnInternetResourceLoader_Completed;
                        _internetResourceLoader.Canceled                    -= OnInternetResourceLoader_Canceled;

                        _internetResourceLoader.RecommendAppLoadBegin       -= OnInternetResourceLoader_RecommendAppLoadBegin;
                        _internetResourceLoader.RecommendLoadComplete       -= OnInternetResourceLoader_RecommendLoadComplete;
                        _internetResourceLoader.RecommendLoadFailed         -= OnInternetResourceLoader_RecommendLoadFailed;
                        _internetResourceLoader.RecommendTobeCreated        -= OnInternetResourceLoader_RecommendTobeCreated;
                        _internetResourceLoader.RecommendTobeRemoved        -= OnInternetResourceLoader_RecommendTobeRemoved;
                        _internetResourceLoader.RecommendTobeUpdated        -= OnInternetResourceLoader_RecommendTobeUpdated;
                        
                        _internetResourceLoader.Dispose();
                        _internetResourceLoader = null;
                    }
                }
            }
        }
        #endregion
        #region phonedata
        /// <summary>
        /// Inserts a record for an unknown Imei or, for a known one, rewrites its backup path
        /// through UpdataPhoneData. As elsewhere, the cache gets the new record only when the
        /// database insert succeeds.
        /// </summary>
        public void InsertPhoneDataRecord(string imei, string autoBackupFilePath)
        {
            PhoneDataRecord record = FindPhoneDataRecord(imei);
            if (record != null)
            {
                UpdataPhoneData(imei, autoBackupFilePath);
                return;
            }

            record = new PhoneDataRecord
            {
                Imei = imei,
                AutoBackupFilePath = autoBackupFilePath,
            };

            var dbaccess = new PhoneDataDbAccess();
            if (dbaccess.InsertOne(record))
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_phoneDataRecords, ref lockTaken);

                    _phoneDataRecords.Add(record);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_phoneDataRecords);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the table row and then the cached record; an unknown Imei does nothing, and a
        /// failed delete keeps the cache.
        /// </summary>
        public void DeletePhoneDataRecord(string imei)
        {
            PhoneDataRecord record = FindPhoneDataRecord(imei);
            if (record == null)
            {
                return;
            }

            var dbaccess = new PhoneDataDbAccess();
            if (dbaccess.DeleteOne(record))
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_phoneDataRecords, ref lockTaken);

                    _phoneDataRecords.Remove(record);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_phoneDataRecords);
                    }
                }
            }
        }

        /// <summary>
        /// Exact match on Imei under the cache lock; the last match wins, and null means no record
        /// is cached.
        /// </summary>
        public PhoneDataRecord FindPhoneDataRecord(string imei)
        {
            PhoneDataRecord record = null;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(_phoneDataRecords, ref lockTaken);

                foreach (PhoneDataRecord item in _phoneDataRecords)
                {
                    if (imei == item.Imei)
                    {
                        record = item;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_phoneDataRecords);
                }
            }

            return record;
        }

        /// <summary>
        /// Builds a new record carrying only the path and passes it with the cached one to
        /// UpdateOne. Only the database row changes; the cached PhoneDataRecord keeps its previous
        /// AutoBackupFilePath, and UpdateOne's result is not checked.
        /// </summary>
        private void UpdataPhoneData(string imei, string newAutoBackupFilePath)
        {
            PhoneDataRecord record = FindPhoneDataRecord(imei);
            if (record == null)
            {
                return;
            }

            PhoneDataRecord newRecord = new PhoneDataRecord();
            newRecord.AutoBackupFilePath = newAutoBackupFilePath;
            var dbaccess = new PhoneDataDbAccess();
            dbaccess.UpdateOne(record, newRecord);
        }
        #endregion

        #region 让机型管理显示Tab页事件的出发以及订阅
        /// <summary>
        /// Carries the target module name passed to RaiseToPhoneManageRouteNotify.
        /// </summary>
        public event Action<string> ToPhoneManageTabRoute;
        public void RaiseToPhoneManageRouteNotify(string targetModule)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot cause a null reference.
            var handler = ToPhoneManageTabRoute;
            if (handler != null)
            {
                handler(targetModule);
            }
        }
        #endregion
        #region 供主界面显示的相关方法和通知
        /// <summary>
        /// Returns a new list filled under the cache lock; the list belongs to the caller, but the
        /// AppPackage objects in it are the cached instances.
        /// </summary>
        public List<AppPackage> TakeLocalAppPackages()
        {
            var list = new List<AppPackage>();
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_namedAppPackages, ref lockTaken);
                foreach (AppPackage package in _namedAppPackages.Values)
                {
                    list.Add(package);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_namedAppPackages);
                }
            }
            return list;
        }

        /// <summary>
        /// Handles a recommend app that the online loader reports as changed. The table row is
        /// rewritten from the remote data, and the cached RecommendPackage is refreshed with
        /// SetData on success. The linked AppPackage, if any, is updated from the same remote
        /// record whether or not the recommend update succeeded.
        /// </summary>
        private void OnInternetResourceLoader_RecommendTobeUpdated(RecommendPackage arg1, ws.RecommendApp arg2)
        {
            RecommendAppDbRecord originRecord = RecommendAppDbRecordHelper.MakeFromLocal(arg1);
            RecommendAppDbRecord newRecord = RecommendAppDbRecordHelper.MakeFromRemote(arg2);

            var dbaccess = new RecommendDbAccess();
            if (dbaccess.UpdateOne(originRecord, newRecord))
            {
                arg1.SetData(originRecord);
            }

            AppPackage package = FindAppPackage(arg1.PackageName) as AppPackage;
            if (package != null)
            {
                UpdataAppPackage(package, newRecord);
            }
        }

        /// <summary>
        /// Deletes by package name and drops the cache entry only when the table delete succeeds;
        /// the linked AppPackage is left in place.
        /// </summary>
        private void OnInternetResourceLoader_RecommendTobeRemoved(RecommendPackage obj)
        {
            var dbaccess = new RecommendDbAccess();
            if (dbaccess.DeleteOne(obj.PackageName))
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_namedRecommendApp, ref lockTaken);

                    _namedRecommendApp.Remove(obj.PackageName);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_namedRecommendApp);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a recommend app that is new to the online loader. A package already cached ends
        /// the call. Otherwise the row is inserted and cached under the recommend lock, and the app
        /// package cache is synced: a missing package is created from the remote fields with no
        /// icon data or file path, and an existing one is updated through UpdataAppPackage.
        /// </summary>
        private void OnInternetResourceLoader_RecommendTobeCreated(ws.RecommendApp obj)
        {
            RecommendPackage package = FindRecommendAppPackage(obj.PackageName) as RecommendPackage;
            if (package != null)
            {
                return;
            }

            RecommendAppDbRecord record = RecommendAppDbRecordHelper.MakeFromRemote(obj);

            var dbaccess = new RecommendDbAccess();
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_namedRecommendApp, ref lockTaken);
 
                if (dbaccess.InsertOne(record))
                {
                    package = new RecommendPackage(record);
                    _namedRecommendApp.Add(package.PackageName, package);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_namedRecommendApp);
                }
            }

            // This step runs even when the insert above failed, so the app package may be created
            // or updated without a recommend row.
            AppPackage appPackage = FindAppPackage(obj.PackageName) as AppPackage;
            if (appPackage == null)
            {
                CreateAppPackage(record.PackageName, record.DisplayName, record.VersionCode,
                                 record.FileSize, record.IconUrl, null, record.AppUrl, null);
            }
            else
            {
                UpdataAppPackage(appPackage, record);
            }
        }

        /// <summary>
        /// Marks the load as failed and still requests icons, using whatever remote list the loader
        /// holds.
        /// </summary>
        private void OnInternetResourceLoader_RecommendLoadFailed()
        {
            _recommendAppLoadState = InternetAppLoadingState.LoadFailed;
            UpdateRecommendAppIcon();
        }

        /// <summary>
        /// Set when the loader reports its recommend load has started; the cancel handler uses this
        /// to recognise an interrupted load.
        /// </summary>
        private void OnInternetResourceLoader_RecommendAppLoadBegin()
        {
            _recommendAppLoadState = InternetAppLoadingState.Loading;
        }

        /// <summary>
        /// Once the remote list is complete, icons are requested for recommend apps that still lack
        /// one.
        /// </summary>
        private void OnInternetResourceLoader_RecommendLoadComplete()
        {
            _recommendAppLoadState = InternetAppLoadingState.LoadSucceed;
            UpdateRecommendAppIcon();
        }        

        /// <summary>
        /// Queues an icon download for each cached recommend app that has no icon data yet, has a
        /// matching app package, and appears in the loader's remote list with a non-empty IconUrl.
        /// If the loader is gone or returns no list, nothing happens. The icon loader is created
        /// only when at least one recommend app lacks an icon.
        /// </summary>
        public void UpdateRecommendAppIcon()
        {
            var imapAppPackages = new Dictionary<string, AppPackage>();

            List<ws.RecommendApp> recommendApps = null;
            if (_internetResourceLoader != null)
            {
                // Read under lock(this) so UnsetupWebOfficialDataLoader cannot dispose the loader
                // between the null check and TakeRemoteRecommendApp.
                lock (this)
                {
                    if (_internetResourceLoader != null)
                    {
                        recommendApps = _internetResourceLoader.TakeRemoteRecommendApp();
                    }
                }
            }
            if (recommendApps == null)
            {
                return;
            }
                        
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_namedRecommendApp, ref lockTaken);

                ws.RecommendApp matchedApp;
                AppPackage appPackage;
                foreach (RecommendPackage localApp in _namedRecommendApp.Values)
                {
                    matchedApp = null;

                    if (null != localApp.IconData)
                    {
                        continue;
                    }

                    SetupWebIconLoader();
                    
                    appPackage = FindAppPackage(localApp.PackageName) as AppPackage;
                    // Linear search of the remote list by package name; the first match is used.
                    foreach (var app in recommendApps)
                    {
                        if (localApp.PackageName == app.PackageName)
                        {
                            matchedApp = app;
                            break;
                        }
                    }

                    // The request is keyed by the AppPackage instance, so a recommend app without
                    // a matching app package gets no request.
                    if (appPackage != null && matchedApp != null && !string.IsNullOrEmpty(matchedApp.IconUrl))
                    {
                        _internetIconLoader.AppendApp(appPackage, matchedApp.IconUrl);                        
                    }
                }

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_namedRecommendApp);
                }
            }
        }
        
        /// <summary>
        /// Dictionary lookup under the recommend lock; returns null for an unknown name, and
        /// TryGetValue throws ArgumentNullException for a null one. Monitor is re-entrant, so
        /// UpdateRecommendPackageIconToDB can call this while already holding the lock.
        /// </summary>
        public IRecommendPackage FindRecommendAppPackage(string packageName)
        {
            RecommendPackage appPackage = null;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_namedRecommendApp, ref lockTaken);
                _namedRecommendApp.TryGetValue(packageName, out appPackage);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_namedRecommendApp);
                }
            }
            return appPackage;
        }

        /// <summary>
        /// Stores an icon in the recommend table only for a cached recommend package that has none
        /// yet; an existing icon is never overwritten here. The lock is held across the lookup and
        /// the update so two icon writes for the same package do not interleave.
        /// </summary>
        private void UpdateRecommendPackageIconToDB(string packageName, byte[] iconData)
        {
            RecommendPackage package = null;
            RecommendAppDbRecord originRecord = null;
            RecommendAppDbRecord newRecord = null;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(_namedRecommendApp, ref lockTaken);

                package = FindRecommendAppPackage(packageName) as RecommendPackage;

                if ((package != null) && (package.IconData == null))
                {
                    // Two separate records are built from the same package: one describes the row
                    // as it is, and the other receives the new icon.
                    originRecord = RecommendAppDbRecordHelper.MakeFromLocal(package);
                    newRecord = RecommendAppDbRecordHelper.MakeFromLocal(package);
                    newRecord.IconData = iconData;

                    var dbaccess = new RecommendDbAccess();
                    if (dbaccess.UpdateOne(originRecord, newRecord))
                    {
                        package.SetData(originRecord);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_namedRecommendApp);
                }
            }
        }
        #endregion
        #region apppackage
        //更新本地app的相关信息
        private void UpdataAppPackage(AppPackage originPackage, RecommendAppDbRecord newRecord)
        {
            // Copies display name, file size, version code and download URL from the recommend
            // record into a new row; the cached package is refreshed with SetData only when
            // UpdateOne succeeds.
            var originRecord = AppRecordHelper.MakeFromLocal(originPackage);
            AppRecord record = new AppRecord();
            record.AppName = newRecord.DisplayName;
            // Example: a local version of 10 with a remote version of 12 gives string.Empty, while
            // a remote version of 10 or lower gives null.
            record.FilePath = newRecord.VersionCode > originPackage.VersionCode ? string.Empty : null; // 新版本：旧的安装包不再对应，要重新下载
            record.FileSize = newRecord.FileSize;
            record.VersionCode = newRecord.VersionCode;
            record.AppUrl = newRecord.AppUrl;

            var dbaccess = new AppPackageDbAccess();
            if (dbaccess.UpdateOne(originRecord, record))
            {
                originPackage.SetData(originRecord);
            }

            IJobModel jobModel = JobModuleInterface.JobSubject;
        }

        /// <summary>
        /// Snapshot of the recommend cache values in dictionary enumeration order; the packages
        /// themselves are shared with the cache.
        /// </summary>
        public List<RecommendPackage> TakeRecommendPackage()
        {
            var list = new List<RecommendPackage>();
            
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_namedRecommendApp, ref lockTaken);

                foreach (var item in _namedRecommendApp)
                {
                    list.Add(item.Value);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_namedRecommendApp);
                }
            }
            return list;
        }
        #endregion

        #region 对外提供AAPT服务 

        #region 来自AAPTService的解析完成（供工具界面执行后续的界面逻辑）
        /// <summary>
        /// Re-raises only full parses, and only when something is subscribed to
        /// AAPTOneParseComplete; partial parse results stop here.
        /// </summary>
        private void OnAaptService_ParseComplete(IParseResult obj)
        {
            if (obj.IsFullParse && (AAPTOneParseComplete != null))
            {
                AAPTOneParseComplete(obj);
            }
        }
        #endregion
        #region AAPT服务
        /// <summary>
        /// 处理普通的App软件下载
        /// </summary>
        private void HandleNormalAppDownload()
        { 
        }
        /// <summary>
        /// 处理官方工具软件下载
        /// </summary>
        private void HandleOffieialPacketAppDownload()
        {
        }
        #endregion
        #region 通知对外部进行一次AAPT解析完成的事件
        /// <summary>
        /// Raised from OnAaptService_ParseComplete on whatever thread the AAPT service raises
        /// ParseComplete.
        /// </summary>
        public event Action<IParseResult> AAPTOneParseComplete;
        #endregion
        #region 对外提供AAPT解析请求（阻塞模式）
        /// <summary>
        /// Forwards the request to the AAPT service and returns its result object;
        /// UpdateAppPackageFile calls Wait on that result before reading its fields.
        /// </summary>
        public IParseResult AAPTRequest(string filePath, AAPTParserFlags parserFlags)
        {
            return _aaptService.Request(filePath, parserFlags);
        }
        #endregion
        #region 针对AppPackage对象的数据修改（阻塞模式）

        /// <summary>
        /// Replaces a package's APK: the file is fully parsed and copied into the managed
        /// directory, and its version, size in bytes, icon and copied path are written to the
        /// package row. Returns false when no parse result comes back, the parse fails or the row
        /// update fails. The icon table is updated before the package row, so a failing row update
        /// still leaves the new icon stored.
        /// </summary>
        public bool UpdateAppPackageFile(IAppPackage package, string filePath)
        {
            // The cast throws InvalidCastException for any IAppPackage that is not an AppPackage.
            AppPackage appPackage = (AppPackage)package;
            var originRecord = AppRecordHelper.MakeFromLocal(appPackage);
            var newRecord = new AppRecord();

            IParseResult parseResult = AAPTRequest(filePath, AAPTParserFlags.Combined_Full);
            if (parseResult == null)
            {
                return false;
            }

            parseResult.Wait();
            if (!parseResult.IsSucceed)
            {
                return false;
            }

            newRecord.VersionCode = parseResult.VersionCode;
            // FileSizeInKb is turned into bytes, so 2048 KB becomes 2,097,152.
            newRecord.FileSize = parseResult.FileSizeInKb * 1024;
            newRecord.LogoIcon = parseResult.IconData;
            newRecord.FilePath = Directory.ModuleInterface.DirectoryService.CopyApplicationFileToManagedDir(filePath, parseResult.DisplayName);

            UpdateAppIconRecord(package.PackageName, newRecord.LogoIcon);

            var dbaccess = new AppPackageDbAccess();
            if (dbaccess.UpdateOne(originRecord, newRecord))
            {
                // The cached package is changed under a lock on the package itself.
                lock (appPackage)
                {
                    appPackage.SetData(originRecord);
                }
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a new icon to the package row. On success the cached package, the icon table and,
        /// if its recommend entry still has no icon, the recommend table are brought in line. A
        /// failed row update changes nothing and returns false.
        /// </summary>
        public bool UpdateAppPackageIcon(IAppPackage package, byte[] iconData)
        {
            AppPackage appPackage = (AppPackage)package;
            var originRecord = AppRecordHelper.MakeFromLocal(appPackage);
            var newRecord = new AppRecord();
            newRecord.LogoIcon = iconData;

            var dbaccess = new AppPackageDbAccess();
            if (dbaccess.UpdateOne(originRecord, newRecord))
            {
                lock (appPackage)
                {
                    appPackage.SetData(originRecord);
                }

                UpdateAppIconRecord(package.PackageName, iconData);
                UpdateRecommendPackageIconToDB(package.PackageName, iconData);
                
                return true;
            }
            return false;
        }
        #endregion
        #region 针对AppIconRecord对象的数据修改（阻塞模式）
        /// <summary>
        /// Replaces a package's icon row by deleting any existing row and inserting a new one, all
        /// under the icon cache lock; the nested Find and Insert calls re-enter that lock on the
        /// same thread. If the delete fails, the old row and cache entry stay and no insert is
        /// made.
        /// </summary>
        private void UpdateAppIconRecord(string packageName, byte[] iconData)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_curAppIconRecords, ref lockTaken);

                AppIconDbAccess dbaccess = new AppIconDbAccess();
                AppIconRecord originRecord = FindAppIconRecord(packageName);

                if (originRecord != null)
                {
                    if (dbaccess.DeleteOne(originRecord))
                    {
                        _curAppIconRecords.Remove(originRecord);
                        InsertAppIconRecord(packageName, iconData);
                    }
                }
                else
                {
                    InsertAppIconRecord(packageName, iconData);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_curAppIconRecords);
                }
            }
        }
        #endregion
        #region 针对AppPackage对象的数据修改（阻塞模式）
        /// <summary>
        /// Dictionary lookup under the package cache lock; returns null for an unknown name, and
        /// TryGetValue throws ArgumentNullException for a null one.
        /// </summary>
        public IAppPackage FindAppPackage(string packageName)
        {
            AppPackage appPackage = null;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_namedAppPackages, ref lockTaken);
                _namedAppPackages.TryGetValue(packageName, out appPackage);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_namedAppPackages);
                }
            }
            return appPackage;
        }

        /// <summary>
        /// Inserts a package row built from the arguments and caches a new AppPackage for it.
        /// IconUrl is not part of the record built here and is set only on the cached object.
        /// Returns null when the insert fails; Dictionary.Add throws if the name is already cached.
        /// </summary>
        public IAppPackage CreateAppPackage(string packageName, string displayName, int verCode, int fileSize,
                                            string iconUrl, byte[] iconData, string fileUrl, string filePath)
        {
            var record = new AppRecord
            {
                PackageName      = packageName,
                AppName          = displayName,
                VersionCode      = verCode,
                FileSize         = fileSize,
                LogoIcon         = iconData,
                FilePath         = filePath,
                AppUrl           = fileUrl,
            };

            var dbaccess = new AppPackageDbAccess();
            if (dbaccess.InsertOne(record))
            {
                var package = new AppPackage(record);
                package.IconUrl = iconUrl;

                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_namedAppPackages, ref lockTaken);
                    _namedAppPackages.Add(packageName, package);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_namedAppPackages);
                    }
                }

                return package;
            }

            return null;
        }

        /// <summary>
        /// Keeps an existing package whose version code is equal or higher: with 5 cached, a
        /// request for 5 returns the cached package, while a request for 6 deletes it and creates a
        /// new one from the arguments. An unknown name is simply created.
        /// </summary>
        public IAppPackage CreateOrUpdateAppPackage(string packageName, string displayName, int verCode, int fileSize,
                                                    string iconUrl, byte[] iconData, string fileUrl, string filePath)
        {
            var matchedPackage = FindAppPackage(packageName);
            if (matchedPackage == null)
            {
                return CreateAppPackage(packageName, displayName, verCode, fileSize, iconUrl, iconData, fileUrl, filePath);
            }
            
            if (matchedPackage.VersionCode >= verCode)
            {
                return matchedPackage;
            }
            
            DeleteAppPackage(matchedPackage);
            return CreateAppPackage(packageName, displayName, verCode, fileSize, iconUrl, iconData, fileUrl, filePath);
        }

        /// <summary>
        /// Deletes the row by package name, then removes the cache entry if present. The lock
        /// statement uses the same Monitor as the Monitor.Enter calls on this dictionary elsewhere.
        /// Returns false and keeps the cache when the row delete fails.
        /// </summary>
        public bool DeleteAppPackage(IAppPackage package)
        {
            AppPackage appPackage = (AppPackage)package;
            var dbaccess = new AppPackageDbAccess();
            if (dbaccess.DeleteOne(appPackage.PackageName))
            {
                lock (_namedAppPackages)
                {
                    if (_namedAppPackages.ContainsKey(appPackage.PackageName))
                    {
                        _namedAppPackages.Remove(appPackage.PackageName);
                    }
                }
                return true;
            }
            return false;
        }
        #endregion

        #endregion
    }
}
