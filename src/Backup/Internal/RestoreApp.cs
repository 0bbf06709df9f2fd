/*
 * Restores backed-up apps by installing .apk files from a backup folder onto the connected phone.
 * ExecuteLoader must run first: it lists the folder's .apk files and sets EntitiesCount, which
 * ExecuteRestore compares with ProceedCount at the end. For each file, ExecuteRestore parses the
 * package and counts it as done when the same or a newer version is already installed. Otherwise
 * it pushes the file to a temporary path on the device and installs it through AdbInstallExternal
 * or AdbInstallInternal. _installFialdTip is shared by these steps and placed before the final
 * failure message when storage ran out.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using Elvidor;
using Elvidor.Local;
using Elvidor.Local.Internal;
using Elvidor.Phone;
using System.IO;
using Elvidor.JobCenter;
using Elvidor.Statis;


namespace Elvidor.Backup.Internal
{
    using ModuleInterface = Elvidor.Statis.ModuleInterface;
    class RestoreApp : RestoreModuleItem
    {
        /// <summary>
        /// Filled by ExecuteLoader and walked in that order by ExecuteRestore.
        /// </summary>
        private List<System.IO.FileInfo> _apkFileList;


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

        public List<System.IO.FileInfo> AppList
        {
            get { return _apkFileList; }
        }

        public RestoreApp()
            : base("应用")
        {
            _apkFileList = new List<System.IO.FileInfo>();
        }

        protected override void Dispose(bool disposing)
        {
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

        /// <summary>
        /// Reset by ExecuteLoader and set when a push or install fails for lack of space. It is
        /// placed in front of the failure-count message.
        /// </summary>
        private string _installFialdTip = "";
        /// <summary>
        /// Clears the list and the tip before the cancel check, so a cancelled load leaves an empty
        /// list. Only .apk files directly in the folder are listed, not subfolders, and a missing
        /// folder makes GetFiles throw to the caller. With 3 files, EntitiesCount becomes 3 and the
        /// item is selectable and selected; with none it is not selectable.
        /// </summary>
        public override bool ExecuteLoader(string directory)
        {
            this._apkFileList.Clear();
            _installFialdTip = "";

            if (this.IsCancelSetted)
            {
                return true;
            }

            this.CurrentState = RestoreItemState.RIS_LoadingFromDisk;

            DirectoryInfo di = new DirectoryInfo(directory);
            FileInfo[] apkList = di.GetFiles("*.apk");

            foreach (FileInfo fi in apkList)
            {
                this._apkFileList.Add(fi);
            }

            this.EntitiesCount = _apkFileList.Count;
            this.ProceedCount = 0;

            this.Selectable = (this.EntitiesCount > 0 ? true : false);

            this.CurrentState = RestoreItemState.RIS_LoadSucceed;

            if (this.Selectable)
                this.Selected = true;

            return true;
        }

        /// <summary>
        /// Installs the loaded files one by one. A missing phone or local model ends the restore as
        /// complete and returns true. A missing connection, or a failed file-state query, temp-file
        /// removal or push, ends it as failed and returns false without trying the remaining files.
        /// </summary>
        public override bool ExecuteRestore()
        {
            if (this.IsCancelSetted)
            {
                this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                return true;
            }

            #region 读取设备连接信息

            bool isSdcardMounted = false;
            string sdcardPath = null;

            IPhoneModel phone = PhoneModuleInterface.PhoneModel;
            if (phone == null)
            {
                this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                return true;
            }
            else
            {
                #region 获取SDCard挂载信息

                ILocalModel local = LocalModuleInterface.LocalModel;
                if (local == null)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }
                else
                {
                    IPhoneConnection _connection = PhoneModuleInterface.GetOpenedConnection();
                    IConnectionManager _connectionManager = PhoneModuleInterface.ConnectionManager;
                    if (_connection == null || _connectionManager == null)
                    {
                        this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                        return false;
                    }

                    isSdcardMounted = phone.IsSdcardMounted;
                    sdcardPath = phone.SdcardMountedPath;

                    // The brand string is lowercased before comparing, so differences in case in
                    // the reported brand do not matter.
                    bool isColorOS = _connection.Brand.ToLower() == "lanbetec";
                    bool isSingelPartition = _connection.IsSinglePartition;
                    this.CurrentState = RestoreItemState.RIS_DoingRestore;

                    foreach (System.IO.FileInfo fi in _apkFileList)
                    {
                        if (this.IsCancelSetted)
                        {
                            this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                            return true;
                        }

                        // The connection is looked up again before every device step because it
                        // may drop at any point; a null at any of these checks fails the whole
                        // restore.
                        _connectionManager = PhoneModuleInterface.ConnectionManager;
                        _connection = PhoneModuleInterface.GetOpenedConnection();

                        if (_connection == null || _connectionManager == null)
                        {
                            this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                            return false;
                        }

                        // Package info comes from an asynchronous parse. When the request is null,
                        // the wait fails or the parse doesn't succeed, the file is neither counted
                        // nor retried, so it shows up in the final failure count.
                        IParseResult parseResult = local.AAPTRequest(fi.FullName, AAPTParserFlags.Combined_Full);
                        if (parseResult != null)
                        {
                            //等待异步获取apk信息
                            if (parseResult.Wait() == true)
                            {
                                if (this.IsCancelSetted)
                                {
                                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                                    return true;
                                }

                                if (parseResult.IsSucceed)
                                {
                                    string _packageName = parseResult.PackageName;
                                    //OPPO的某些预装应用
                                    if (isColorOS && (_packageName == "com.lanbetec.market" || _packageName == "com.nearme.gamecenter"
                                                || _packageName == "com.lanbetec.community" || _packageName == "com.lanbetec.ubeauty"
                                                || _packageName == "com.lanbetec.reader" || _packageName == "com.nearme.pay"))
                                    {
                                        // When the brand matches, these listed package names are
                                        // counted as restored without being installed.
                                        this.ProceedCount += 1;
                                        continue;
                                    }

                                    //app版本验证
                                    IJobModel jobModel = JobModuleInterface.JobSubject;
                                    // Without a job model, the method returns false at once and
                                    // leaves the current state and message as they are.
                                    if (jobModel == null)
                                    {
                                        return false;
                                    }

                                    InstallHitTestResult installType = jobModel.TestApplicationInstalled(parseResult.PackageName, parseResult.VersionCode);
                                    // A same or higher version already on the phone counts as
                                    // success without installing, so a restore never replaces a
                                    // newer installed version.
                                    if (installType == InstallHitTestResult.HighVersionInstalled
                                        || installType == InstallHitTestResult.SameVersionInstalled)
                                    {
                                        this.ProceedCount += 1;
                                    }
                                    else
                                    {
                                        //删除临时APK文件
                                        string fileOnMobile = "/data/local/tmp/temp_misavan.apk";
                                        // The temporary file goes under the SD card mount path
                                        // when one is mounted, otherwise into a fixed temp folder
                                        // on the device. The same file name is reused for every
                                        // apk.
                                        if (isSdcardMounted)
                                        {
                                            fileOnMobile = sdcardPath + "/temp_misavan.apk";
                                        }

                                        if (this.IsCancelSetted)
                                        {
                                            this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                                            return true;
                                        }

                                        bool isFileExisting = false;
                                        int fileSize = 0;

                                        _connectionManager = PhoneModuleInterface.ConnectionManager;
                                        _connection = PhoneModuleInterface.GetOpenedConnection();

                                        if (_connection == null || _connectionManager == null)
                                        {
                                            this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                                            return false;
                                        }

                                        // A leftover temp file from an earlier apk or run is
                                        // removed before the push; failing to query or remove it
                                        // stops the restore.
                                        if (!_connection.FsGetFileState(fileOnMobile, out isFileExisting, out fileSize))
                                        {
                                            this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                                            ModuleInterface.Action(21006, 1, 0, "【RestoreApp】GetFileState", "");
                                            return false;
                                        }

                                        if (this.IsCancelSetted)
                                        {
                                            this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                                            return true;
                                        }

                                        if (isFileExisting)
                                        {
                                            string error = "";
                                            _connectionManager = PhoneModuleInterface.ConnectionManager;
                                            _connection = PhoneModuleInterface.GetOpenedConnection();

                                            if (_connection == null || _connectionManager == null)
                                            {
                                                this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                                                return false;
                                            }

                                            if (!_connection.FsRmFile(fileOnMobile, out error))
                                            {
                                                this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                                                return false;
                                            }
                                            if (this.IsCancelSetted)
                                            {
                                                this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                                                return true;
                                            }
                                        }

                                        string strError;
                                        _connectionManager = PhoneModuleInterface.ConnectionManager;
                                        _connection = PhoneModuleInterface.GetOpenedConnection();

                                        if (_connection == null || _connectionManager == null)
                                        {
                                            this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                                            return false;
                                        }

                                        if (!_connection.FsPushFile(fi.FullName, fileOnMobile, new AdbFileTransportCallback(PutFileCallback), out strError))
                                        {
                                            this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                                            //记录错误
                                            ModuleInterface.Action(21006, 1, 0, "【RestoreApp】PutFile", "");
                                            // A push failure stops the restore, and an error text
                                            // containing the no-space message sets the storage
                                            // tip. The failure count includes files not yet tried:
                                            // with 5 files and 2 done, it reports 3 failed.
                                            if (strError.Contains("No space left on device"))
                                            {
                                                _installFialdTip = "手机存储空间不足，";
                                            }
                                            ErrorMessage = string.Format(_installFialdTip + "还原完成，{0}项还原失败", EntitiesCount - ProceedCount);
                                            return false;
                                        }

                                        if (this.IsCancelSetted)
                                        {
                                            this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                                            return true;
                                        }


                                        // Devices with a separate data partition try the external
                                        // install first, which falls back to internal for errors
                                        // other than the five it treats as final. Single-partition
                                        // devices install internally only.
                                        if (!isSingelPartition)
                                        {
                                            //存在单独的data分区，使用external方式安装
                                            if (this.AdbInstallExternal(fileOnMobile))
                                            {
                                                this.ProceedCount += 1;
                                            }
                                        }
                                        else
                                        {
                                            if (this.AdbInstallInternal(fileOnMobile))
                                            {
                                                this.ProceedCount += 1;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // With 4 files, one unparseable and three installed or already present, the
                    // message reports 1 failed and the method returns false.
                    if (ProceedCount != EntitiesCount)
                        this.ErrorMessage = string.Format(_installFialdTip + "还原完成，{0}项还原失败", EntitiesCount - ProceedCount);
                    else
                        this.ErrorMessage = null;

                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;

                    return (ProceedCount == EntitiesCount);
                }

                #endregion 获取SDCard挂载信息
            }

            #endregion 读取设备连接信息
        }


        /// <summary>
        /// Progress callback for the push. It ignores the byte counts and returns false once
        /// cancellation is set, true otherwise.
        /// </summary>
        private bool PutFileCallback(long totoal, long current, bool bConnectionOpened)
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

        /// <summary>
        /// Install Apk file to external(app staging area)
        /// </summary>
        private bool AdbInstallExternal(string fileOnMobile)
        {
            IPhoneConnection _connection = null;
            // A missing connection marks the whole item as failed, not just this file.
            if ((_connection = PhoneModuleInterface.GetOpenedConnection()) == null)
            {
                this.CurrentState = Backup.Internal.RestoreItemState.RIS_RestoreFailed;
                return false;
            }

            Elvidor.Phone.InstallError ie = InstallError.INSTALL_SUCCEEDED;
            string strError = null;
            if (!_connection.PmInstallPackage(fileOnMobile, InstallLocation.External, true, out ie, out strError))
            {
                // The five codes listed here are logged as an action and end with false. Any other
                // failure retries the same file on the device with AdbInstallInternal.
                switch (ie)
                {
                    case InstallError.INSTALL_FAILED_DUPLICATE_PACKAGE:
                    case InstallError.INSTALL_FAILED_CONFLICTING_PROVIDER:
                    case InstallError.INSTALL_PARSE_FAILED_INCONSISTENT_CERTIFICATES:
                    case InstallError.INSTALL_FAILED_DEXOPT:
                    case InstallError.INSTALL_FAILED_ALREADY_EXISTS:
                        string marks = "【RestoreApp】insttall failed.";
                        ModuleInterface.Action(21006, 1, 0, marks, "");
                        return false;
                }
                return AdbInstallInternal(fileOnMobile);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Install Apk file to internal(phone memory)
        /// </summary>
        private bool AdbInstallInternal(string fileOnMobile)
        {
            IPhoneConnection _connection = null;
            if ((_connection = PhoneModuleInterface.GetOpenedConnection()) == null)
            {
                this.CurrentState = Backup.Internal.RestoreItemState.RIS_RestoreFailed;
                return false;
            }

            Elvidor.Phone.InstallError ie = InstallError.INSTALL_SUCCEEDED;

            string strError = null;
            if (!_connection.PmInstallPackage(fileOnMobile, InstallLocation.Internal, true, out ie, out strError))
            {
                // An insufficient-storage failure sets the tip that ExecuteRestore places before
                // its failure-count message; other failures just return false.
                if (ie == InstallError.INSTALL_FAILED_INSUFFICIENT_STORAGE)
                {
                    _installFialdTip = "手机存储空间不足，";
                }
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion
    }
}
