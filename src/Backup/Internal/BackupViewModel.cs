/*
 * Sets up the backup screen's state: where backup files go, which data modules (contacts, SMS,
 * call records, apps, photos) can be backed up, and the overall backup state shown to the user.
 * The constructor chooses a base folder through a chain of fallbacks, creates a backup folder
 * under it, and names a timestamped subfolder after the connected phone model. Each module's
 * property changes drive two summaries: the overall CurrentState and IsAnyItemSelected.
 * CommandBackup drops unselected modules and runs the backup on a background thread, with the
 * backup model's state events fed back into CurrentState. Connection events from the connection
 * manager update IsMobileConnected and can freeze the state.
 */
namespace Elvidor.Backup.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;

    using log4net;
    using Elvidor.Business;
    using Elvidor.Config;
    using Elvidor.Phone;

    /// <summary>
    /// Owns the five module items and unsubscribes from them and from the connection manager on
    /// Dispose.
    /// </summary>
    class BackupViewModel : ModelBase
    {
        #region Fields

        public BackupViewModel()
        {
            _backupSelectionOC = new ObservableCollection<BackupModuleItem>();

            // Base folder fallback order: the parent of the profile's storage path, then the user
            // profile folder, then the fixed drive with the most free space.
            string baseDriectory = "";
            UserProfile up = ConfigService.UserProfile;
            if (up != null)
            {
                baseDriectory = up.GetStoragePath();
                // Cuts off the last path segment, so "D:\Data\Profile" gives "D:\Data". With no
                // backslash, LastIndexOf gives -1, Math.Max turns it into 0, and the result is
                // empty, which sends control to the next fallback.
                baseDriectory = baseDriectory.Substring(0, Math.Max(0, baseDriectory.LastIndexOf("\\")));
            }

            if (string.IsNullOrEmpty(baseDriectory))
            {
                try
                {
                    baseDriectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                }
                catch (Exception ex)
                {
                    baseDriectory = "";
                    _logger.Error("(BackupViewModel) Package backup path faile. Error :" + ex.Message);
                }
            }

            if (string.IsNullOrEmpty(baseDriectory))
            {
                // Only ready, fixed drives are considered. The one with the largest
                // AvailableFreeSpace wins, and its root name becomes the base. If none qualifies,
                // the base stays empty.
                DriveInfo[] allDriveInfo = System.IO.DriveInfo.GetDrives();
                long sizeFree = 0;
                foreach (DriveInfo driveInfo in allDriveInfo)
                {
                    if (driveInfo.IsReady == false || driveInfo.DriveType != DriveType.Fixed)
                    {
                        continue;
                    }
                    long sizeTemp = driveInfo.AvailableFreeSpace;
                    if (sizeFree < sizeTemp)
                    {
                        sizeFree = sizeTemp;
                        baseDriectory = driveInfo.Name;
                    }
                }
                _logger.Info("（BackupViewModel）Get largest available free space volume. Volume : " + baseDriectory);
            }

            string backupDirectory = null;
            // Creates the backup folder and its parent under the base. Any failure, such as no
            // write access, leaves backupDirectory null so the desktop fallback below is tried.
            try
            {
                //“OPPO裁剪版”目录操作
                var lanbetecDir = baseDriectory + "\\LANBETEC";
                if (!Directory.Exists(lanbetecDir))
                {
                    Directory.CreateDirectory(lanbetecDir);
                }
                //在oppo目录下添加backup目录
                var bk = lanbetecDir + "\\backup";
                if (!Directory.Exists(bk))
                {
                    Directory.CreateDirectory(bk);
                }
                //backup文件路径
                backupDirectory = bk;
            }
            catch (Exception ex)
            {
                backupDirectory = null;
                _logger.Error("（BackupViewModel）Package restore file path failed. Error : " + ex.Message);
            }

            if (string.IsNullOrEmpty(backupDirectory))
            {
                //不备份到指定路径，打开指定路径失败的情况下，获取桌面路径。
                try
                {
                    backupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                catch (Exception ex)
                {
                    _logger.Error("（BackupViewModel）Get desktop directory failed. Error : " + ex.Message);
                }
            }

            if (string.IsNullOrEmpty(backupDirectory))
            {
                // Last resort, so backupDirectory is never empty when the subfolder path is built
                // below.
                backupDirectory = "C:";
            }

            // Strips one trailing backslash so that the "\\" join below does not produce a doubled
            // separator, for example with a desktop path ending in a backslash.
            if (backupDirectory.LastIndexOf("\\") == (backupDirectory.Length - 1))
            {
                backupDirectory = backupDirectory.Substring(0, backupDirectory.Length - 1);
            }

            // Modules are added to the collection in a fixed order and subscribed before any state
            // is set. This lets the load-failed assignments below already reach
            // OnItem_PropertyChanged.
            _contactModule = new BackupContact();
            _backupSelectionOC.Add(_contactModule);
            _contactModule.PropertyChanged += OnItem_PropertyChanged;
            _smsModule = new BackupSMS();
            _backupSelectionOC.Add(_smsModule);
            _smsModule.PropertyChanged += OnItem_PropertyChanged;
            _callRecModule = new BackupCallRecord();
            _backupSelectionOC.Add(_callRecModule);
            _callRecModule.PropertyChanged += OnItem_PropertyChanged;
            _appModule = new BackupApp();
            _backupSelectionOC.Add(_appModule);
            _appModule.PropertyChanged += OnItem_PropertyChanged;
            _photoModule = new BackupPhoto();
            _backupSelectionOC.Add(_photoModule);
            _photoModule.PropertyChanged += OnItem_PropertyChanged;

            // With no open connection the view starts frozen in BS_ConnectionLoseWhenLoadingData.
            // The CurrentState setter then ignores every later change, including the
            // BS_DataLoadSucceed that the five load failures would otherwise produce.
            var conn = PhoneModuleInterface.GetOpenedConnection();
            if (conn == null)
            {
                //连接丢失。
                CurrentState = BackupState.BS_ConnectionLoseWhenLoadingData;
                _contactModule.CurrentState = BackupItemState.BIS_LoadFailed;
                _smsModule.CurrentState = BackupItemState.BIS_LoadFailed;
                _callRecModule.CurrentState = BackupItemState.BIS_LoadFailed;
                _appModule.CurrentState = BackupItemState.BIS_LoadFailed;
                _photoModule.CurrentState = BackupItemState.BIS_LoadFailed;
                _logger.Error("(Backup view model)connection was lost.");

                // The subfolder name is the phone model followed by the current time in
                // parentheses. Without a connection the model part is empty, leaving just the
                // parenthesised timestamp.
                String bkgFileFolderNow = String.Format("{0}({1:yyyy-MMdd-HHmmss})", "", DateTime.Now);
                _backupBkgFileFullFolder = backupDirectory + "\\" + bkgFileFolderNow;
            }
            else
            {
                String bkgFileFolderNow = String.Format("{0}({1:yyyy-MMdd-HHmmss})", conn.Model, DateTime.Now);
                _backupBkgFileFullFolder = backupDirectory + "\\" + bkgFileFolderNow;
            }

            IConnectionManager cm = PhoneModuleInterface.ConnectionManager;
            if (cm != null)
            {
                cm.ConnectionEstablished += OnConnectionEstablished;
                cm.ConnectionLosed += OnConnectionLosed;
            }

            // Computes the initial summaries from whatever states and selections the modules start
            // with.
            UpdateCurrentStateByItems();
            UpdateSelectedItems();
        }

        /// <summary>
        /// Repeated calls do nothing after the first. Item handlers are detached even on the
        /// finalizer path, while connection handlers and module disposal run only when disposing is
        /// true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;

            CancelSubscribes();
            if (disposing)
            {
                IConnectionManager cm = PhoneModuleInterface.ConnectionManager;
                if (cm != null)
                {
                    cm.ConnectionEstablished -= OnConnectionEstablished;
                    cm.ConnectionLosed -= OnConnectionLosed;
                }

                if (_contactModule != null)
                {
                    _contactModule.Dispose();
                }
                if (_smsModule != null)
                {
                    _smsModule.Dispose();
                }
                if (_callRecModule != null)
                {
                    _callRecModule.Dispose();
                }
                if (_appModule != null)
                {
                    _appModule.Dispose();
                }
                if (_photoModule != null)
                {
                    _photoModule.Dispose();
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Only the "CurrentState" and "Selected" property names matter; any other property change
        /// is ignored.
        /// </summary>
        void OnItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            BackupModuleItem item = (BackupModuleItem)sender;
            if (e.PropertyName == "CurrentState")
            {
                UpdateCurrentStateByItems();
                return;
            }
            if (e.PropertyName == "Selected")
            {
                UpdateSelectedItems();
                return;
            }
        }

        /// <summary>
        /// Detaches this view model from all five modules. After that, module state and selection
        /// changes no longer update CurrentState or IsAnyItemSelected.
        /// </summary>
        public override void CancelSubscribes()
        {
            if (_contactModule != null)
            {
                _contactModule.PropertyChanged -= OnItem_PropertyChanged;
            }
            if (_smsModule != null)
            {
                _smsModule.PropertyChanged -= OnItem_PropertyChanged;
            }
            if (_callRecModule != null)
            {
                _callRecModule.PropertyChanged -= OnItem_PropertyChanged;
            }
            if (_appModule != null)
            {
                _appModule.PropertyChanged -= OnItem_PropertyChanged;
            }
            if (_photoModule != null)
            {
                _photoModule.PropertyChanged -= OnItem_PropertyChanged;
            }
        }

        /// <summary>
        /// Starts true and is changed only by the connection manager's events.
        /// </summary>
        public bool IsMobileConnected
        {
            get { return _isMobileConnected; }
            private set
            {
                if (_isMobileConnected != value)
                {
                    _isMobileConnected = value;
                    RaisePropertyChanged("IsMobileConnected");
                }
            }
        }

        public bool IsAnyItemSelected
        {
            get { return _isAnySelected; }
            private set
            {
                if (_isAnySelected != value)
                {
                    _isAnySelected = value;
                    RaisePropertyChanged("IsAnyItemSelected");
                }
            }
        }

        /// <summary>
        /// Once the state is either of the two connection-lost values, the setter accepts no
        /// further value. The state stays frozen for the rest of this instance's life.
        /// </summary>
        public BackupState CurrentState
        {
            get { return _currentState; }
            private set
            {
                if (_currentState != value)
                {
                    if (_currentState != BackupState.BS_ConnectionLoseWhenBackuping
                        && _currentState != BackupState.BS_ConnectionLoseWhenLoadingData)
                    {
                        _currentState = value;
                        RaisePropertyChanged("CurrentState");
                    }
                }
            }
        }

        /// <summary>
        /// Replacing the location replaces the whole target folder, including the timestamped
        /// subfolder the constructor built. An empty value is still stored and announced, but an
        /// error is logged.
        /// </summary>
        public string BackupLocation
        {
            get { return _backupBkgFileFullFolder; }
            set
            {
                if (_backupBkgFileFullFolder != value)
                {
                    _backupBkgFileFullFolder = value;
                    if (string.IsNullOrEmpty(value))
                    {
                        LogManager.GetLogger("DataBackup").Error("BackupLocation vuale in null or empty. ");
                    }
                    RaisePropertyChanged("BackupLocation");
                }
            }
        }

        public ObservableCollection<BackupModuleItem> BackupSelectionList
        {
            get { return _backupSelectionOC; }
        }

        /// <summary>
        /// Counts a module as complete whether its load succeeded or failed. So all five complete
        /// gives BS_DataLoadSucceed even if some failed. For example, 3 succeeded, 1 failed and 1
        /// loading gives complete=4 and loading=1, so the result is BS_DataLoading. If neither rule
        /// matches, the state is left unchanged.
        /// </summary>
        private void UpdateCurrentStateByItems()
        {
            int loading = 0;
            int loadComplete = 0;
            List<BackupModuleItem> itemList = new List<BackupModuleItem>();
            itemList.Add(_contactModule);
            itemList.Add(_smsModule);
            itemList.Add(_callRecModule);
            itemList.Add(_appModule);
            itemList.Add(_photoModule);

            foreach (var item in itemList)
            {
                if (item.CurrentState == BackupItemState.BIS_LoadSucceed
                    || item.CurrentState == BackupItemState.BIS_LoadFailed)
                {
                    loadComplete = loadComplete + 1;
                }
                else if (item.CurrentState == BackupItemState.BIS_LoadingFromMobile)
                {
                    loading = loading + 1;
                }
            }

            if (loadComplete == itemList.Count)
            {
                CurrentState = BackupState.BS_DataLoadSucceed;
            }
            else if (loading > 0)
            {
                CurrentState = BackupState.BS_DataLoading;
            }
        }

        /// <summary>
        /// A module counts only if it loaded successfully and is selected, so a selected module
        /// whose load failed cannot enable backup.
        /// </summary>
        private void UpdateSelectedItems()
        {
            List<BackupModuleItem> itemList = new List<BackupModuleItem>();
            itemList.Add(_contactModule);
            itemList.Add(_smsModule);
            itemList.Add(_callRecModule);
            itemList.Add(_appModule);
            itemList.Add(_photoModule);

            int selectaedCount = 0;
            foreach (var item in itemList)
            {
                if (item.CurrentState == BackupItemState.BIS_LoadSucceed && item.Selected)
                {
                    selectaedCount = selectaedCount + 1;
                }
            }
            IsAnyItemSelected = selectaedCount > 0;
        }

        /// <summary>
        /// Runs on a thread-pool thread started by CommandBackup. ExecuteBackup blocks here, while
        /// its state events flow into CurrentState through bM_BackupStateChanged.
        /// </summary>
        private void BackupItemsData(List<BackupModuleItem> backupItem)
        {
            try
            {
                BackupModel bm = ModuleInterface.BackupModel_Subject;
                if (bm != null)
                {
                    bm.BackupStateChanged += bM_BackupStateChanged;
                    bool cancelled = false;
                    bm.ExecuteBackup(backupItem, _backupBkgFileFullFolder, true, ref cancelled);
                }
                // The subject is read again before unsubscribing, so the handler is removed from
                // whatever instance is current after the backup returns.
                bm = ModuleInterface.BackupModel_Subject;
                if (bm != null)
                    bm.BackupStateChanged -= bM_BackupStateChanged;
            }
            catch (Exception ex)
            {
                // Any exception during the backup is reported as a compression failure, unless the
                // state is already frozen by a lost connection. The exception is then handed to
                // the GUI handler and rethrown only if that handler returns false.
                CurrentState = BackupState.BS_ZipCompressFailed;
                if (!Elvidor.DispatchedException.RethrowInGui(ex, null))
                    throw;
            }
        }

        /// <summary>
        /// Forwards every backup-model state straight to CurrentState, subject to the setter's
        /// freeze rule.
        /// </summary>
        void bM_BackupStateChanged(BackupState obj)
        {
            BackupState state = obj;
            CurrentState = state;
        }

        /// <summary>
        /// Stops listening right after requesting cancellation, so states the backup model raises
        /// afterwards no longer change CurrentState.
        /// </summary>
        public void CommandCancel()
        {
            BackupModel bm = ModuleInterface.BackupModel_Subject;
            if (bm != null)
            {
                bm.CancleBackup();
                bm.BackupStateChanged -= bM_BackupStateChanged;
            }
        }

        /// <summary>
        /// Unselected modules are removed from the bound collection for good, so the list shown to
        /// the user shrinks to what is being backed up. Unlike IsAnyItemSelected, this step checks
        /// only Selected and not the load state.
        /// </summary>
        public void CommandBackup()
        {
            _backupItemCount = 0;
            List<BackupModuleItem> itemList = new List<BackupModuleItem>();
            itemList.Add(_contactModule);
            itemList.Add(_smsModule);
            itemList.Add(_callRecModule);
            itemList.Add(_appModule);
            itemList.Add(_photoModule);

            foreach (var item in itemList)
            {
                if (!item.Selected)
                {
                    _backupSelectionOC.Remove(item);
                }
                else
                {
                    _backupItemCount = _backupItemCount + 1;
                }
            }

            // The backup runs asynchronously on a snapshot list. EndInvoke in the callback
            // completes the call and surfaces any exception BackupItemsData rethrew.
            Action<List<BackupModuleItem>> backupDelegate = new Action<List<BackupModuleItem>>(BackupItemsData);
            backupDelegate.BeginInvoke(
                _backupSelectionOC.ToList(),
                new AsyncCallback(ar => { backupDelegate.EndInvoke(ar); }), null);
        }

        /// <summary>
        /// Callers pass the full target folder; nothing is appended to it.
        /// </summary>
        public void CommandChangeLocation(String directory)
        {
            BackupLocation = directory;
        }

        /// <summary>
        /// Freezes the state only before a backup has started, that is from BS_Init or
        /// BS_DataLoadSucceed. In every case module events are detached, so no later load progress
        /// is reflected.
        /// </summary>
        void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            IsMobileConnected = false;
            if (CurrentState == BackupState.BS_Init
                || CurrentState == BackupState.BS_DataLoadSucceed)
            {
                CurrentState = BackupState.BS_ConnectionLoseWhenLoadingData;
            }
            CancelSubscribes();
        }

        /// <summary>
        /// Sets only the connected flag and does not unfreeze CurrentState or resubscribe module
        /// events.
        /// </summary>
        void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            IsMobileConnected = true;
        }

        /// <summary>
        /// Lets outside callers ask the app module to re-evaluate whether it can be selected.
        /// </summary>
        public void UpdateAppModuleState()
        {
            if (_appModule != null)
            {
                _appModule.UpdateSelectable();
            }
        }

        #endregion

        #region Private members

        /// <summary>
        /// Logger shared with the "DataBackup" name also used by BackupLocation.
        /// </summary>
        ILog _logger = LogManager.GetLogger("DataBackup");

        BackupContact _contactModule;
        BackupSMS _smsModule;
        BackupCallRecord _callRecModule;
        BackupApp _appModule;
        BackupPhoto _photoModule;
        /// <summary>
        /// Number of selected modules at the most recent CommandBackup call.
        /// </summary>
        int _backupItemCount;
        bool _isMobileConnected = true;
        /// <summary>
        /// Changed only through the CurrentState setter so that the freeze rule and change
        /// notification always apply.
        /// </summary>
        BackupState _currentState;
        /// <summary>
        /// Full path of the timestamped folder passed to ExecuteBackup, exposed as BackupLocation.
        /// </summary>
        string _backupBkgFileFullFolder;
        bool _isAnySelected;
        /// <summary>
        /// Bound list of modules, which starts with all five; CommandBackup removes the unselected
        /// ones.
        /// </summary>
        ObservableCollection<BackupModuleItem> _backupSelectionOC;
        bool _disposed = false;

        #endregion
    }
}
