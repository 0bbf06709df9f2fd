/*
 * Backs up the user apps installed on a connected phone as .apk files into an App subfolder of a
 * backup directory. If the phone model already holds the app summary, the constructor fills the
 * app list right away. Otherwise the item subscribes to the phone's summary events so
 * OnAppSummaryLoaded fills the list later, and CancelSubscribes and Dispose undo that
 * subscription. UpdateSelectable turns the checked apps into EntitiesCount. ExecuteBackup then
 * gets each checked app from a cache record, a local package or the device, counts successes in
 * ProceedCount and compares the two counts at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Elvidor.JobCenter;
using Elvidor.Local;
using Elvidor.Local.Internal;
using Elvidor.Phone;
using System.IO;
using Elvidor.Statis;
using log4net;

namespace Elvidor.Backup.Internal
{
    using Directory = System.IO.Directory;
    class BackupApp : BackupModuleItem
    {
        /// <summary>
        /// Shared by the constructor, the load event handler and ExecuteBackup. The handler
        /// replaces its contents under a lock on the list, and ExecuteBackup copies it under the
        /// same lock before iterating.
        /// </summary>
        private List<Elvidor.Phone.InstalledApplication> _appList;


        #region IBackupItem Members
        private bool _disposed = false;

        public override BitmapImage ItemTypeImage
        {
            get
            {
                if (Selected)
                {
                    return ResourceConsts.AppItemSelectedIcon;
                }
                else
                {
                    return ResourceConsts.AppItemUnselectedIcon;
                }
            }
        }

        public override Visibility IsAppModule
        {
            get
            {
                return Visibility.Visible;
            }
        }

        public IList<InstalledApplication> AppList
        {
            get { return _appList; }
        }

        /// <summary>
        /// Sets the first load state from the phone's current app-summary state: requesting gives
        /// BIS_LoadingFromMobile, failed gives BIS_LoadFailed, loaded gives BIS_LoadSucceed with
        /// the list filled, and anything else gives BIS_WaitLoadFromMobile.
        /// </summary>
        public BackupApp()
            : base("应用")
        {
            _appList = new List<Elvidor.Phone.InstalledApplication>();
            // Without an open connection the item fails at once and returns before subscribing, so
            // later summary events never reach it.
            IPhoneConnection _connection = PhoneModuleInterface.GetOpenedConnection();
            if (_connection == null)
            {
                this.ErrorMessage = "USB连接中断";
                CurrentState = BackupItemState.BIS_LoadFailed;
                return;
            }

            IPhoneModel phone = PhoneModuleInterface.PhoneModel;

            // Subscribing before the state checks means a summary that finishes loading after the
            // check still arrives through OnAppSummaryLoaded.
            phone.AppSummaryRequesting += new EventHandler(OnAppSummaryRequesting);
            phone.AppSummaryLoaded += new EventHandler<AppListEventArgs>(OnAppSummaryLoaded);
            if (phone.IsApplicationInfoRequesting())
            {
                CurrentState = BackupItemState.BIS_LoadingFromMobile;

                return;
            }
            else if (phone.IsApplicationInfoLoadFailed())
            {
                ErrorMessage = "已安装应用读取失败";
                CurrentState = BackupItemState.BIS_LoadFailed;
                return;
            }
            else if (phone.IsApplicationInfoLoaded())
            {
                // The returned list may be null, in which case the item still reports
                // BIS_LoadSucceed with no apps.
                IList<InstalledApplication> lst = phone.TakeInstalledUserApplications();
                if (lst != null)
                {
                    _appList.AddRange(lst);
                }

                ProceedCount = 0;
                CurrentState = BackupItemState.BIS_LoadSucceed;
                // Every loaded app starts checked, so all are backed up unless unchecked later;
                // UpdateSelectable then counts them.
                _appList.ForEach(delegate(InstalledApplication t)
                {
                    if (t.Checked == false)
                    {
                        t.Checked = true;
                    }
                });
                UpdateSelectable();
            }
            else
            {
                // No load has started yet; the item waits for AppSummaryRequesting or
                // AppSummaryLoaded to move it on.
                CurrentState = BackupItemState.BIS_WaitLoadFromMobile;
                return;
            }
        }

        /// <summary>
        /// Runs when the phone finishes reading its app summary. It replaces the list with the
        /// event's user apps, checks them all and recounts, or marks the load failed when no event
        /// data is passed.
        /// </summary>
        void OnAppSummaryLoaded(object sender, AppListEventArgs e)
        {
            IPhoneModel phone = (IPhoneModel)sender;

            if (e != null)
            {
                IList<InstalledApplication> apps;
                apps = e.UserApplications;

                // Clear and refill happen inside one lock so ExecuteBackup never copies a
                // half-replaced list.
                lock (_appList)
                {
                    _appList.Clear();
                    _appList.AddRange(apps);
                }

                ProceedCount = 0;
                CurrentState = BackupItemState.BIS_LoadSucceed;
                _appList.ForEach(delegate(InstalledApplication t)
                {
                    if (t.Checked == false)
                    {
                        t.Checked = true;
                    }
                });
                UpdateSelectable();
            }
            else
            {
                ErrorMessage = "已安装应用读取失败";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
        }

        /// <summary>
        /// The phone has started a new summary read, so the item shows the loading state until
        /// OnAppSummaryLoaded runs.
        /// </summary>
        void OnAppSummaryRequesting(object sender, EventArgs e)
        {
            CurrentState = BackupItemState.BIS_LoadingFromMobile;
        }

        /// <summary>
        /// Disposes at most once. The event unsubscription runs whether or not disposing is true;
        /// the apps are disposed and the list cleared only when it is true.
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
                foreach (var app in _appList)
                {
                    app.Dispose();
                }

                _appList.Clear();
            }

            _disposed = true;
        }

        /// <summary>
        /// Removing a newly built delegate detaches the original handler because delegates compare
        /// equal by target and method. With no phone model there is nothing to detach.
        /// </summary>
        public override void CancelSubscribes()
        {
            IPhoneModel phone = PhoneModuleInterface.PhoneModel;
            if (phone != null)
            {
                phone.AppSummaryRequesting -= new EventHandler(OnAppSummaryRequesting);
                phone.AppSummaryLoaded -= new EventHandler<AppListEventArgs>(OnAppSummaryLoaded);
            }
        }

        #endregion

        public override int ModuleId
        {
            get { return 3; }
        }

        /// <summary>
        /// Counts the checked apps into EntitiesCount, which ExecuteBackup later compares with
        /// ProceedCount. For example, 10 apps with 7 checked give EntitiesCount 7 and make the item
        /// selectable and selected; 0 checked makes it neither. Call it again after checks change,
        /// or the final failure count will not match the apps actually tried.
        /// </summary>
        public override void UpdateSelectable()
        {
            int _selectedCount = 0;

            _appList.ForEach(delegate(InstalledApplication t)
            {
                if (t.Checked)
                    _selectedCount++;
            });

            EntitiesCount = _selectedCount;

            if (_selectedCount > 0)
            {
                Selectable = true;
                Selected = true;
            }
            else
            {
                Selectable = false;
                Selected = false;
            }
        }

        /// <summary>
        /// Always returns false; the list is filled by the constructor and OnAppSummaryLoaded
        /// rather than by a loader step.
        /// </summary>
        public override bool ExecuteLoader()
        {
            return false;
        }

        /// <summary>
        /// Writes each checked app to directory\App\&lt;package&gt;.apk, trying three sources in
        /// order and stopping at the first copy that works: a cached backup record for the same
        /// package and version, a local package file, then a pull from the device. Cancellation
        /// returns true at several checkpoints, and a lost connection returns false with
        /// BIS_BackupFailed.
        /// </summary>
        public override bool ExecuteBackup(string directory)
        {
            this.CurrentState = BackupItemState.BIS_DoingBackup;

            IPhoneModel phone = PhoneModuleInterface.PhoneModel;
            if (phone == null)
            {
                this.ErrorMessage = "USB连接中断";
                CurrentState = BackupItemState.BIS_BackupFailed;
                return false;
            }

            // For example, a directory of C:\bk becomes C:\bk\App\. If that folder cannot be
            // created, the method returns false at once.
            directory += "\\App\\";
            if (!Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch
                {
                    return false;
                }
            }

            //获取有更新包的安装列表
            List<InstalledApplication> _installableApps = new List<InstalledApplication>();

            try
            {
                // Collects the apps listed as updatable whose operation state is UJ_Installed. Any
                // exception is swallowed and leaves the list empty, which only disables the
                // package-name match used further down.
                _installableApps.AddRange((from app in PhoneModuleInterface.PhoneAppViewModel.UpdatableTabContext.UpdatableApplicationList
                                            where app!=null && app.OperationState == InstalledPackageState.UJ_Installed
                                            select app).ToList());
            }
            catch
            {

            }

            // Iterates a copy taken under the lock, so OnAppSummaryLoaded can replace the list
            // during a long backup without breaking this loop.
            List<InstalledApplication> temp = new List<InstalledApplication>();
            lock (_appList)
            {
                temp.AddRange(_appList);
            }

            foreach (InstalledApplication app in temp)
            {
                // Unchecked apps are skipped entirely, matching UpdateSelectable, which counted
                // only checked ones.
                if (app.Checked)
                {
                    IPhoneConnection _connection = PhoneModuleInterface.GetOpenedConnection();
                    IConnectionManager _connectionManager = PhoneModuleInterface.ConnectionManager;

                    if (_connection == null || _connectionManager == null)
                    {
                        this.ErrorMessage = "USB连接中断";
                        CurrentState = BackupItemState.BIS_BackupFailed;
                        return false;
                    }

                    if (this.IsCancelSetted)
                    {
                        return true;
                    }

                    string localFile = directory + app.PackageName + ".apk";
                    // File.Copy without overwrite throws when the target exists, so an old file is
                    // removed first. If it cannot be deleted, the app is skipped without being
                    // counted or logged, and it shows up in the final failure count.
                    if (File.Exists(localFile))
                    {
                        try
                        {
                            File.Delete(localFile);
                        }
                        catch
                        {
                            continue;
                        }
                    }

                    bool bCopyFile = false;
                    //APP缓存提升性能，复制而非下载
                    LocalModel2 model = LocalModuleInterface.LocalModel as LocalModel2;
                    if (model != null)
                    {
                        // Records are looked up by package name and version code, so a cached file
                        // from another version is not reused here.
                        BackupAppRecord appRecord = model.FindBackupAppRecord(app.PackageName, app.VersionCode);
                        if (appRecord != null)
                        {
                            if (this.IsCancelSetted)
                            {
                                return true;
                            }

                            // A record whose file isn't ready is deleted so it won't be found
                            // again. A failed copy is only logged, and the later sources still get
                            // a chance.
                            if (appRecord.IsFileReady == true)
                            {
                                try
                                {
                                    File.Copy(appRecord.FilePath, localFile);
                                    bCopyFile = true;
                                }
                                catch (Exception e)
                                {
                                    log4net.LogManager.GetLogger("DataBackup").Error("Copy app file Failed. error = " + e.Message);
                                }
                            }
                            else
                            {
                                model.DeleteBackupAppRecord(app.PackageName, app.VersionCode);
                            }
                        }
                    }

                    if (this.IsCancelSetted)
                    {
                        CurrentState = BackupItemState.BIS_BackupComplete;
                        return true;
                    }

                    // Second source: a local package for this package name, used only when its
                    // file is ready.
                    if (!bCopyFile)
                    {
                        model = LocalModuleInterface.LocalModel as LocalModel2;
                        if (model != null)
                        {
                            IAppPackage localPkg = model.FindAppPackage(app.PackageName);
                            if (localPkg != null && localPkg.IsFileReady == true)
                            {
                                bool bUpgradeSucceed = false;

                                if (this.IsCancelSetted)
                                {
                                    return true;
                                }

                                // When the package name is in the updatable list, the local
                                // package is copied whatever its version. A match sets
                                // bUpgradeSucceed even if the copy throws; that skips the
                                // same-version copy below and leaves the device pull as the
                                // fallback.
                                _installableApps.ForEach(delegate(InstalledApplication tempapp)
                                {
                                    if (tempapp.PackageName == localPkg.PackageName)
                                    {
                                        bUpgradeSucceed = true;

                                        try
                                        {
                                            File.Copy(localPkg.FilePath, localFile);
                                            bCopyFile = true;
                                        }
                                        catch (Exception e)
                                        {
                                            log4net.LogManager.GetLogger("DataBackup").Error("Copy app file Failed. error = " + e.Message);
                                        }
                                    }
                                });

                                if (!bUpgradeSucceed)
                                {
                                    // Without an updatable match, the local package is used only
                                    // when its version code equals the installed one.
                                    if (localPkg.VersionCode == app.VersionCode)
                                    {
                                        try
                                        {
                                            File.Copy(localPkg.FilePath, localFile);
                                            bCopyFile = true;
                                        }
                                        catch (Exception e)
                                        {
                                            log4net.LogManager.GetLogger("DataBackup").Error("Copy app file Failed. error = " + e.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (this.IsCancelSetted)
                    {
                        CurrentState = BackupItemState.BIS_BackupComplete;
                        return true;
                    }

                    string error = "";
                    if (!bCopyFile)
                    {
                        // Last source: the connection is looked up again because it may have
                        // dropped during the local copies. The file is then pulled from the app's
                        // path on the device, with GetFileCallback as the progress callback.
                        _connection = PhoneModuleInterface.GetOpenedConnection();
                        _connectionManager = PhoneModuleInterface.ConnectionManager;

                        if (_connection == null || _connectionManager == null)
                        {
                            this.ErrorMessage = "USB连接中断";
                            CurrentState = BackupItemState.BIS_BackupFailed;
                            return false;
                        }

                        bCopyFile = _connection.FsPullFile(localFile, app.FilePathOnMobile, new AdbFileTransportCallback(GetFileCallback), out error);
                    }

                    if (bCopyFile)
                    {
                        // Only successful copies are counted. Each one is saved as a cache record
                        // so a later backup of the same package and version can copy this file
                        // instead of pulling it again.
                        ProceedCount += 1;
                        //判断若为 APP 缓存，则进行存储记录
                        model = LocalModuleInterface.LocalModel as LocalModel2;
                        if (model != null)
                        {
                            model.SaveBackupAppRecordToBuffer(app.PackageName, app.VersionCode, localFile);
                        }
                    }
                    else
                    {
                        log4net.LogManager.GetLogger("DataBackup").Error("backup app faliled. Error: " + error + ".  packagename = " + app.PackageName + ", app name=" + app.DisplayName);
                    }

                    if (this.IsCancelSetted)
                    {
                        CurrentState = BackupItemState.BIS_BackupComplete;
                        return true;
                    }
                }
            }

            // Failures are EntitiesCount minus ProceedCount. With 7 checked and 5 copied, the
            // message reports 2 failed and the method returns false.
            if (ProceedCount != EntitiesCount)
                this.ErrorMessage = string.Format("备份完成，{0}项备份失败", EntitiesCount - ProceedCount);
            else
                this.ErrorMessage = null;

            this.CurrentState = BackupItemState.BIS_BackupComplete;

            return (ProceedCount == EntitiesCount);
        }

        /// <summary>
        /// Progress callback for the device pull. It ignores the byte counts and returns false once
        /// cancellation is set, true otherwise.
        /// </summary>
        private bool GetFileCallback(long totoal, long current, bool bConnectionOpened)
        {
            if (this.IsCancelSetted)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
