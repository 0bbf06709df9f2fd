/*
 * View model for the phone app manager page. It tracks whether a phone is connected and whether
 * the installed-app list is loading, loaded or failed, and exposes each as a change-notifying flag
 * for binding. It subscribes to the mobile model's app-summary events and to the connection
 * manager's events, and it owns three tab view models that it disposes along with itself. Commands
 * refresh the list when CanRefersh allows it, and install local APK files on a background task.
 * Each APK is parsed, recorded in the local package store and scheduled as an app job.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Collections.Generic;
using Elvidor.Business;
using Elvidor.ViewModel;
using Elvidor.Phone;
using Elvidor.Phone.Internal;
using Elvidor.Util;
using Elvidor.Config;
using Microsoft.Win32;
using Elvidor.Local;
using Elvidor.Statis;
using Elvidor.JobCenter;
using Elvidor.Directory;


namespace Elvidor.Phone
{
    public class PhoneAppManagerViewModel : ModelBase
    {
        public PhoneAppManagerViewModel(MobileModel mm)
            : base()
        {
            // The initial connection state comes from whether a connection is already open when
            // the page is built.
            _isMobileConnected = (null != PhoneModuleInterface.GetOpenedConnection());

            mm.AppSummaryRequesting += this.OnLoadAppBegin;
            mm.AppSummaryLoaded += this.OnLoadAppComplete;

            // All three tabs listen to the same model, so one load updates every tab.
            _updatableTabContext = new TabUpdatableViewModel(mm);
            _userTabContext = new TabUserViewModel(mm);
            _systemTabContext = new TabSystemViewModel(mm);

            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionEstablished += this.OnConnectionEstablished;
                connMgr.ConnectionLosed += this.OnConnectionLosed;
            }
            // The user-apps child view is selected by default; this assignment goes straight to
            // the field and does not raise AppManageSelectionhangedAction.
            _appManageSelectedChildModuleInfo = AppManageSelectedChildModule.UserApp;

            // 页面在应用列表加载之后才创建时，按已有的加载结果显示
            CanRefersh = _isMobileConnected && !mm.IsApplicationInfoRequesting();
            ShowLoaded = mm.IsApplicationInfoLoaded();
            ShowLoadFailed = mm.IsApplicationInfoLoadFailed();
            ShowLoading = mm.IsApplicationInfoRequesting();
        }

        /// <summary>
        /// On disconnect, every load indicator is hidden and refresh is disabled until a later load
        /// completes.
        /// </summary>
        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            IsMobileConnected = false;

            ShowLoaded = false;
            ShowLoadFailed = false;
            ShowLoading = false;

            CanRefersh = false;
        }

        /// <summary>
        /// On connect, the loading indicator is shown at once. CanRefersh is not changed here;
        /// OnLoadAppComplete enables it again.
        /// </summary>
        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            IsMobileConnected = true;

            ShowLoaded = false;
            ShowLoadFailed = false;
            ShowLoading = true;
        }

        /// <summary>
        /// The _disposed guard makes repeated calls no-ops. Subscriptions are cancelled even on the
        /// finalizer path. The tabs are disposed and nulled only when disposing is true, so after
        /// that the tab context properties return null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            CancelSubscribes();

            if (disposing)
            {
                _updatableTabContext.Dispose();
                _updatableTabContext = null;

                _userTabContext.Dispose();
                _userTabContext = null;

                _systemTabContext.Dispose();
                _systemTabContext = null;
            }

            _disposed = true;
        }

        /// <summary>
        /// Detaches from whatever PhoneModuleInterface currently returns, and skips any source that
        /// is already null.
        /// </summary>
        public override void CancelSubscribes()
        {
            IPhoneModel pm = PhoneModuleInterface.PhoneModel;
            if (null != pm)
            {
                pm.AppSummaryRequesting -= this.OnLoadAppBegin;
                pm.AppSummaryLoaded -= this.OnLoadAppComplete;
            }

            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionEstablished -= this.OnConnectionEstablished;
                connMgr.ConnectionLosed -= this.OnConnectionLosed;
            }
        }

        /// <summary>
        /// Like the other flag properties, this raises PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        public bool IsMobileConnected
        {
            get { return _isMobileConnected; }
            private set
            {
                if (value != _isMobileConnected)
                {
                    _isMobileConnected = value;
                    RaisePropertyChanged("IsMobileConnected");
                }
            }
        }

        /// <summary>
        /// Stays false while a request is in flight, so CommandRefersh cannot start a second
        /// request.
        /// </summary>
        public bool CanRefersh
        {
            get { return _canRefersh; }
            private set
            {
                if (_canRefersh != value)
                {
                    _canRefersh = value;
                    RaisePropertyChanged("CanRefersh");
                }
            }
        }

        /// <summary>
        /// The load handlers keep at most one of ShowLoading, ShowLoaded and ShowLoadFailed true at
        /// a time.
        /// </summary>
        public bool ShowLoading
        {
            get { return _showLoading; }
            private set
            {
                if (_showLoading != value)
                {
                    _showLoading = value;
                    RaisePropertyChanged("ShowLoading");
                }
            }
        }

        public bool ShowLoaded
        {
            get { return _showLoaded; }
            private set
            {
                if (_showLoaded != value)
                {
                    _showLoaded = value;
                    RaisePropertyChanged("ShowLoaded");
                }
            }
        }

        public bool ShowLoadFailed
        {
            get { return _showLoadFailed; }
            private set
            {
                if (_showLoadFailed != value)
                {
                    _showLoadFailed = value;
                    RaisePropertyChanged("ShowLoadFailed");
                }
            }
        }

        public TabUpdatableViewModel UpdatableTabContext { get { return _updatableTabContext; } }
        public TabUserViewModel UserTabContext { get { return _userTabContext; } }
        public TabSystemViewModel SystemTabContext { get { return _systemTabContext; } }

        /// <summary>
        /// Raised with no arguments, and only when AppManageSelectedChildModuleInfo changes to a
        /// different value.
        /// </summary>
        public event Action AppManageSelectionhangedAction;

        public AppManageSelectedChildModule AppManageSelectedChildModuleInfo
        {
            get
            {
                return _appManageSelectedChildModuleInfo;
            }
            set
            {
                if (_appManageSelectedChildModuleInfo != value)
                {
                    _appManageSelectedChildModuleInfo = value;
                    if (AppManageSelectionhangedAction != null)
                    {
                        AppManageSelectionhangedAction();
                    }                    
                }
            }
        }


        /// <summary>
        /// Installs one APK path. Every failure step (missing file, no local model, no parse
        /// request, failed wait or unsuccessful parse) returns silently without reporting anything.
        /// </summary>
        private void InstallLocalApp(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            var localModel = LocalModuleInterface.LocalModel;
            if (null != localModel)
            {
                // Blocks until the parse finishes; this is acceptable because the method runs on
                // the background task started by CommandInstallLocalApp.
                var pr = localModel.AAPTRequest(filePath, AAPTParserFlags.Combined_Full);
                if (null == pr)
                {
                    return;
                }

                if (false == pr.Wait())
                {
                    return;
                }

                if (!pr.IsSucceed)
                {
                    return;
                }

                // A new record is created when no package with this name exists, or when the
                // stored file is missing and its stale record was deleted. If that delete fails,
                // the stale record is kept and used as is.
                bool needChangeRecord = false;
                IAppPackage record = localModel.FindAppPackage(pr.PackageName);
                if (null == record)
                {
                    needChangeRecord = true;
                }
                else
                {
                    if (!File.Exists(record.FilePath))
                    {
                        bool result = localModel.DeleteAppPackage(record);
                        if (result)
                        {
                            needChangeRecord = true;
                        }
                    }
                }

                if (needChangeRecord)
                {
                    // The APK is copied into the managed directory first, so the new record points
                    // to the copy. The size is converted from KB to bytes, for example 2048 KB
                    // becomes 2097152.
                    String destFilePath = Elvidor.Directory.ModuleInterface.DirectoryService.CopyApplicationFileToManagedDir(filePath, pr.DisplayName);
                    record = localModel.CreateAppPackage(pr.PackageName, pr.DisplayName,
                        pr.VersionCode, pr.FileSizeInKb * 1024, null, pr.IconData, null, destFilePath);
                    localModel.UpdateAppPackageIcon(record, pr.IconData);
                }

                // Nothing is scheduled without a record.
                if (null == record)
                {
                    return;
                }

                var jobModel = JobModuleInterface.JobSubject;
                if (null != jobModel)
                {
                    // The job receives everything from the record, so a reused record supplies its
                    // own path and version rather than the newly parsed ones.
                    jobModel.ScheduleAppJob(StatisSource.LocalApp, record.FileUrl, record.FilePath, record.PackageName, record.VersionCode, record.DisplayName, record.IconData, record.FileSize);
                }
            }
        }

        /// <summary>
        /// Returns how many files the user picked, not how many were installed, because
        /// installation continues after this returns. Returns 0 if the dialog is cancelled.
        /// </summary>
        public int CommandInstallLocalApp()
        {
            int installCnt = 0;
            //选择app，然后传参数filepath，开始安装
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Multiselect = true;
            openFile.Filter = "APK Files (*.apk)|*.apk";
            bool? showValue = openFile.ShowDialog();

            // Process open file dialog box results
            if (showValue == true)
            {
                List<string> filePaths = new List<string>(openFile.FileNames);

                installCnt = filePaths.Count;

                // Files are installed one after another in a single task, so an exception on one
                // file stops the remaining files.
                var task = new System.Threading.Tasks.Task(() =>
                {
                    try
                    {
                        filePaths.ForEach(InstallLocalApp);
                    }
                    catch (Exception ex)
                    {
                        // If DispatchedException.RethrowInGui returns true, the task ends
                        // normally; otherwise the exception is rethrown and the task faults.
                        if (DispatchedException.RethrowInGui(ex, null))
                        {
                            return;
                        }
                        throw;
                    }
                }
                );

                task.Start();
            }

            return installCnt;
        }

        /// <summary>
        /// Does nothing when the model is missing or a refresh is not allowed; the model then
        /// raises the events handled below.
        /// </summary>
        public void CommandRefersh()
        {
            IPhoneModel mm = PhoneModuleInterface.PhoneModel;
            if (null != mm)
            {
                if (CanRefersh)
                {
                    mm.RefershInstalledAppsAsync();
                }
            }
        }

        /// <summary>
        /// A new request disables refresh and shows only the loading indicator.
        /// </summary>
        private void OnLoadAppBegin(object sender, EventArgs e)
        {
            CanRefersh = false;

            ShowLoadFailed = false;
            ShowLoaded = false;
            ShowLoading = true;
        }

        /// <summary>
        /// A null argument means the load failed. Refresh is enabled again in both cases so the
        /// user can retry.
        /// </summary>
        private void OnLoadAppComplete(object sender, AppListEventArgs e)
        {
            if (null == e)
            {
                CanRefersh = true;

                ShowLoadFailed = true;
                ShowLoading = false;
                ShowLoaded = false;
                return;
            }

            CanRefersh = true;

            ShowLoadFailed = false;
            ShowLoading = false;
            ShowLoaded = true;
        }

        private bool _isMobileConnected;

        private bool _canRefersh;
        private bool _showLoading;
        private bool _showLoaded;
        private bool _showLoadFailed;

        private TabUpdatableViewModel _updatableTabContext;
        private TabUserViewModel _userTabContext;
        private TabSystemViewModel _systemTabContext;

        private bool _disposed = false;

        private AppManageSelectedChildModule _appManageSelectedChildModuleInfo;

        
    }
}
