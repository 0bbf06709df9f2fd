using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Elvidor.Backup.Internal;
using Elvidor.Config;
using Elvidor.Local.Internal;
using Elvidor.Phone;
using Elvidor.Local;

namespace Elvidor.Backup
{
    using Directory = System.IO.Directory;
    /// <summary>
    /// PC端备份数据的Model
    /// </summary>
    internal class BackupModel
    {
        /// <summary>
        /// 当备份正在备份是此变量为true
        /// </summary>
        private const long LC_True = 1; //long true

        /// <summary>
        /// 当备份没有进行是此变量为false
        /// </summary>
        private const long LC_False = 0; //long false

        /// <summary>
        /// 备份是否正在进行
        /// </summary>
        private long _isBusying = LC_False;

        /// <summary>
        /// 备份是否是手动触发的
        /// </summary>
        private long _isManualBackup = LC_False;

        /// <summary>
        /// 是否收到取消类型
        /// </summary>
        private long _cancelFlag = LC_False;

        /// <summary>
        /// 备份状态指示
        /// </summary>
        private BackupState _currentState = BackupState.BS_DataLoading;

        /// <summary>
        /// 备份内容的存放路径
        /// </summary>
        private string _backupBkgFileFullFolder = null;

        /// <summary>
        /// 备份状态改变通知事件
        /// </summary>
        public event Action<BackupState> BackupStateChanged;

        /// <summary>
        /// 日志记录
        /// </summary>
        private log4net.ILog _logger = log4net.LogManager.GetLogger("DataBackup");

        /// <summary>
        /// 本次备份对应的模块列表
        /// </summary>
        private List<BackupModuleItem> _backupItem = new List<BackupModuleItem>();

        private object _deleteLock = new object();

        private string _backupBkgFileFullPath = null;

        public BackupModel()
        {
            // These handlers keep this instance reachable from ConnectionManager until
            // CancelSubscribes removes them.
            PhoneModuleInterface.ConnectionManager.ConnectionLosed += OnConnectionLosed;
            PhoneModuleInterface.ConnectionManager.ConnectionEstablished += OnConnectionEstablished;
        }

        /// <summary>
        /// 备份是否正忙，备份正在进行中。
        /// </summary>
        public bool IsBackuping
        {
            // Interlocked.Read keeps 64-bit reads atomic in a 32-bit process.
            get { return (Interlocked.Read(ref this._isBusying) == LC_True); }
        }

        /// <summary>
        /// 当前正在进行的备份是否是手动触发的
        /// </summary>
        public bool IsManualBackup
        {
            get { return (Interlocked.Read(ref this._isManualBackup) == LC_True); }
        }

        /// <summary>
        /// 取状态和备份状态改变提示
        /// </summary>
        public BackupState CurrentBackupState
        {
            get { return _currentState; }
            private set
            {
                // Once the state is connection lost, compress failed or succeeded, later writes
                // are ignored, so the first terminal result wins. Only RestoreOriginalStatus and
                // OnConnectionEstablished clear it, by writing the field directly.
                if ((_currentState != value) && (_currentState != BackupState.BS_ConnectionLoseWhenBackuping) && (_currentState != BackupState.BS_ZipCompressFailed) && (_currentState != BackupState.BS_BackupSucceed))
                {
                    _currentState = value;
                    if (BackupStateChanged != null)
                        BackupStateChanged(value);
                }
            }
        }

        /// <summary>
        /// 检查是否已取消备份
        /// </summary>
        /// <returns>已取消备份则返回true,否则返回false</returns>
        private bool CheckCancel()
        {
            if (Interlocked.Read(ref this._cancelFlag) == LC_True)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 执行备份
        /// </summary>
        /// <param name="backupItems">要备份的数据项(分模块)</param>
        /// <param name="bkgFileFullPath">要备份到的目录</param>
        private void Execute(List<BackupModuleItem> backupItems, string bkgFileFullPath)
        {
            // A null or empty path returns without changing state. The caller then sees a
            // non-success state, but has no folder to delete.
            _backupBkgFileFullFolder = bkgFileFullPath;
            if (String.IsNullOrEmpty(_backupBkgFileFullFolder))
                return;

            //判断是否连接
            var connection = PhoneModuleInterface.GetOpenedConnection();
            if (connection == null)
            {
                CurrentBackupState = BackupState.BS_ConnectionLoseWhenBackuping;
                return;
            }

            // Whatever is at the target path, file or directory tree, is removed before the folder
            // is recreated.
            if (File.Exists(_backupBkgFileFullFolder)) //存在同名文件,先删除文件
            {
                try
                {
                    File.Delete(_backupBkgFileFullFolder);
                }
                catch (Exception ex)
                {
                    CurrentBackupState = BackupState.BS_ZipCompressFailed;
                    _logger.Error("File delete failed. error:" + ex.Message);
                    return;
                }
            }
            if (Directory.Exists(_backupBkgFileFullFolder)) //存在同名文件夹,先删除文件夹
            {
                try
                {
                    Directory.Delete(_backupBkgFileFullFolder, true);
                }
                catch (Exception ex)
                {
                    CurrentBackupState = BackupState.BS_ZipCompressFailed;
                    _logger.Error("Directory delete failed. error:" + ex.Message);
                    return;
                }
            }
            // If the directory still exists here, the recursive delete did not take effect, so the
            // run fails rather than mixing in old content.
            if (Directory.Exists(_backupBkgFileFullFolder) == false)   //创建备份文件夹
            {
                try
                {
                    Directory.CreateDirectory(_backupBkgFileFullFolder);
                }
                catch (Exception ex)
                {
                    CurrentBackupState = BackupState.BS_ZipCompressFailed;
                    _logger.Error("Directory create failed. error:" + ex.Message);
                    return;
                }
            }
            else
            {
                CurrentBackupState = BackupState.BS_ZipCompressFailed;
                _logger.Error("Existed tempDir delete failed. ");
                return;
            }

            StringBuilder moduleInfo = new StringBuilder();

            // 将BackupItem内容备份到data文件中
            foreach (var backupItem in backupItems)
            {
                // Items are kept in _backupItem so CancleBackup can reach them.
                // RestoreOriginalStatus clears the list.
                _backupItem.Add(backupItem);
                backupItem.CurrentState = BackupItemState.BIS_WaitBackup;
            }

            if (CheckCancel())
                return;

            // 添加app的apk列表清单
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            // The app record buffer is emptied before any module runs. It is saved to the database
            // only on success.
            if (localModel != null)
                localModel.ClearBackupAppRecordBuffer();

            // 生成友情提示说明txt文件
            if (! CreateWarningTxt())
                return;

            // 每个module开始备份
            foreach (var backupModuleItem in backupItems)
            {
                // Cancellation is checked before and after each module. Returning here leaves the
                // state unchanged, and the caller deletes the folder.
                if (backupModuleItem.IsCancelSetted)
                    return;

                // The connection is checked again before each module, since it can drop mid-run.
                connection = PhoneModuleInterface.GetOpenedConnection();
                if (connection == null)
                {
                    CurrentBackupState = BackupState.BS_ConnectionLoseWhenBackuping;
                    return;
                }

                // Only modules whose ExecuteBackup returns true are listed. For example,
                // ",3=10,5=2" becomes "3=10,5=2" after the leading comma is removed.
                if (backupModuleItem.ExecuteBackup(_backupBkgFileFullFolder))
                    moduleInfo.AppendFormat(",{0}={1}", backupModuleItem.ModuleId, backupModuleItem.ProceedCount);

                if (backupModuleItem.IsCancelSetted)
                    return;

                Thread.Sleep(200);
            }
            if (moduleInfo.Length > 0)
                moduleInfo.Remove(0, 1);

            connection = PhoneModuleInterface.GetOpenedConnection();
            if (connection == null)
            {
                CurrentBackupState = BackupState.BS_ConnectionLoseWhenBackuping;
                return;
            }

            if (CheckCancel())
                return;

            // CreateBackupInfoFile sets _backupBkgFileFullPath. SetBackupInfoToUserProfile and
            // SetPhoneDataToDb read it later, so they must run after it.
            if (CreateBackupInfoFile(moduleInfo.ToString()))
            {
                if (CheckCancel())
                    return;

                // 判断备份是否成功
                if (Directory.Exists(_backupBkgFileFullFolder))
                {
                    CurrentBackupState = BackupState.BS_BackupSucceed;
                    Elvidor.Statis.ModuleInterface.Action(21003, 1, 0, "OK", null);

                    localModel = LocalModuleInterface.LocalModel as LocalModel2;
                    if (localModel != null)
                        localModel.SaveBackupAppRecordToDB();

                    // 添加到备份记录信息至登陆信息文件
                    SetBackupInfoToUserProfile();
                    SetPhoneDataToDb();
                }
                else
                {
                    CurrentBackupState = BackupState.BS_ZipCompressFailed;
                    Elvidor.Statis.ModuleInterface.Action(21002, 1, 0, "BS_ZipCompressFailed", null);
                    Elvidor.Statis.ModuleInterface.Action(21003, 1, 0, "FAILED", null);
                }
            }
            else
            {
                if (CheckCancel())
                    return;

                CurrentBackupState = BackupState.BS_ZipCompressFailed;
                Elvidor.Statis.ModuleInterface.Action(21002, 1, 0, "BS_ZipCompressFailed", null);
                Elvidor.Statis.ModuleInterface.Action(21003, 1, 0, "FAILED", null);
            }

            // Automatic backups report one more statistics action carrying the final result.
            // Manual backups do not.
            if (Interlocked.Read(ref this._isManualBackup) == LC_False)
            {
                if (CurrentBackupState == BackupState.BS_BackupSucceed)
                    Elvidor.Statis.ModuleInterface.Action(21004, 1, 0, "OK", null);
                else
                    Elvidor.Statis.ModuleInterface.Action(21004, 1, 0, "FAILED", null);
            }
        }

        /// <summary>
        /// 创建备份文件信息
        /// </summary>
        /// <param name="moduleInfo">各个备份成功的模块id+","</param>
        /// <returns>true:创建成功;false:创建失败;</returns>
        private bool CreateBackupInfoFile(string moduleInfo)
        {
            #region 创建文件 backup.bkg
            // Layout of backup.bkg: the ASCII module list, its length as 4 little-endian bytes,
            // then 4 fixed bytes. For "3=10" the file is 33 3D 31 30 04 00 00 00 11 06 03 01,
            // which is 12 bytes.
            _backupBkgFileFullPath = _backupBkgFileFullFolder + @"\backup.bkg";
            if (File.Exists(_backupBkgFileFullPath))
            {
                try
                {
                    File.Delete(_backupBkgFileFullPath);
                }
                catch (Exception ex)
                {
                    _logger.Error("Delelte warnFilePath failed.  Error:" + ex.Message);
                    return false;
                }
            }

            try
            {
                using (FileStream fs = File.Create(_backupBkgFileFullPath))
                {
                    try
                    {
                        fs.Seek(fs.Length, System.IO.SeekOrigin.Begin);
                        System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                        // ASCII encoding gives one byte per char, so the char count equals the
                        // byte count. Non-ASCII chars become '?'.
                        fs.Write(encoding.GetBytes(moduleInfo), 0, moduleInfo.Length);
                    }
                    catch (Exception)
                    {
                        // Failures inside these inner blocks return false without logging. Only
                        // the outer catch logs.
                        fs.Close();
                        return false;
                    }

                    try
                    {
                        // Lowest byte first. For example, a length of 300 (0x12C) is written as 2C
                        // 01 00 00.
                        Int32 dataLength = moduleInfo.Length;
                        Int32 lByte = dataLength & 0xff;
                        Int32 mByte = (dataLength >> 8) & 0xff;
                        Int32 hByte = (dataLength >> 16) & 0xff;
                        Int32 sByte = (dataLength >> 24) & 0xff;

                        fs.WriteByte((byte)lByte);
                        fs.WriteByte((byte)mByte);
                        fs.WriteByte((byte)hByte);
                        fs.WriteByte((byte)sByte);
                    }
                    catch (Exception)
                    {
                        fs.Close();
                        return false;
                    }

                    try
                    {
                        fs.WriteByte((byte)17);
                        fs.WriteByte((byte)6);
                        fs.WriteByte((byte)3);
                        fs.WriteByte((byte)1);
                    }
                    catch (Exception)
                    {
                        fs.Close();
                        return false;
                    }

                    // 关闭流
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("CreateText warningFilePath failed.  Error:" + ex.Message);
                return false;
            }
            #endregion
            return true;
        }
        private bool CreateWarningTxt()
        {
            // The warning file is written into the backup folder before any module runs.
            var warningFile = "请不要修改或删除该文件夹的任何文件，否则会导致还原失败.txt";

            var warningFilePath = _backupBkgFileFullFolder + "\\" + warningFile;
            if (File.Exists(warningFilePath))
            {
                try
                {
                    File.Delete(warningFilePath);
                }
                catch (Exception ex)
                {
                    _logger.Error("Delelte warnFilePath failed.  Error:" + ex.Message);
                    return false;
                }
            }
            try
            {
                using (StreamWriter sw = File.CreateText(warningFilePath))
                {
                    sw.WriteLine("友情提示");
                    sw.WriteLine("请不要修改或删除该文件夹的任何文件，否则会导致还原失败.");

                    // 关闭流
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("CreateText warningFilePath failed.  Error:" + ex.Message);
                return false;
            }

            return true;
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            // This goes through the setter, so a lost connection does not overwrite a state that
            // is already terminal. It fires even when no backup is running.
            CurrentBackupState = BackupState.BS_ConnectionLoseWhenBackuping;
        }

        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            // The field is written directly, bypassing the sticky setter. No BackupStateChanged
            // event is raised.
            _currentState = BackupState.BS_DataLoading;
        }

        private void CommandDeleteTempFileDirectiry()
        {
            if (string.IsNullOrWhiteSpace(_backupBkgFileFullFolder) || !Directory.Exists(_backupBkgFileFullFolder))
                return;

            // The lock serializes deletes from CancleBackup on another thread and from
            // ExecuteBackup. The check is repeated inside because the other caller may already
            // have removed the folder.
            Action myAction = () =>
            {
                lock (_deleteLock)
                {
                    if (!string.IsNullOrWhiteSpace(_backupBkgFileFullFolder) && Directory.Exists(_backupBkgFileFullFolder))
                    {
                        try
                        {
                            Directory.Delete(_backupBkgFileFullFolder, true);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("[Backup} CommandDeleteTempFileDirectiry failed. error = " + ex.Message);
                        }
                    }
                }
            };

            // Runs synchronously. Delete errors are logged and not rethrown.
            myAction();
        }

        /// <summary>
        /// 添加到备份记录信息至登陆信息文件
        /// </summary>
        private void SetBackupInfoToUserProfile()
        {
            UserProfile userProfile = ConfigService.UserProfile;
            if (userProfile != null)
            {
                // The time is stored as local time in the current culture's format.
                userProfile.SetLastBackupTime(DateTime.Now.ToString());
                userProfile.SetLastBackupFilePathIntoIni(_backupBkgFileFullPath);
            }
        }

        /// <summary>
        /// 将手机的备份记录写入数据库
        /// </summary>
        private void SetPhoneDataToDb()
        {
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            var connection = PhoneModuleInterface.GetOpenedConnection();
            if (localModel != null && connection != null)
            {
                localModel.InsertPhoneDataRecord(connection.IMEI.ToString(), _backupBkgFileFullPath);
            }
        }

        /// <summary>
        /// Loading starts only when details are incomplete. Nothing here waits for it to finish.
        /// </summary>
        private void CheckContactDetailInfoLoaded()
        {
            var connection = PhoneModuleInterface.GetOpenedConnection();
            var model = PhoneModuleInterface.PhoneModel;
            if (model != null && connection != null)
            {
                var result = model.IsAllContactDetailInfoLoaded();
                if (!result)
                {
                    model.LoadContactDetailAsync();
                }
            }
        }

        /// <summary>
        /// 执行备份数据项
        /// </summary>
        /// <param name="backupItems">备份数据项(分模块)</param>
        /// <param name="bkgFileFullPath">备份文件路径</param>
        /// <param name="isManualBackup"> 是否手动备份</param>
        /// <param name="autoBackupResult">发送当前后备份完成报告,供智能备份的gif图像播放完整动画后使用</param>
        public void ExecuteBackup(List<BackupModuleItem> backupItems, string bkgFileFullPath, bool isManualBackup, ref bool autoBackupResult)
        {
            // This stays true unless an automatic backup ends cancelled. Returning early because
            // another backup is running also leaves it true.
            autoBackupResult = true;

            //如果当前正在备份,则放弃本次备份
            if (IsBackuping)
            {
                //如果本次是手动备份,且当前备份是自动备份,则取消当前备份,再开始新的备份
                if (isManualBackup && (IsManualBackup == false)) //如果手动备份,则自动备份让位
                    CancleBackup();
                else
                    return;

                // Polls every 100 ms until the running call reaches RestoreOriginalStatus and
                // clears _isBusying.
                while (IsBackuping)
                    Thread.Sleep(100);
            }


            if (isManualBackup)
                Interlocked.CompareExchange(ref this._isManualBackup, LC_True, LC_False);

            //由于已经确定备份没有进行,此时,将备份状态设备为备份状态
            Interlocked.CompareExchange(ref this._isBusying, LC_True, LC_False);

            CurrentBackupState = BackupState.BS_DoingBackup;

            CheckContactDetailInfoLoaded();
            Execute(backupItems, bkgFileFullPath);
            //如果取消备份成功发送系统关闭则要考虑是否要马上关闭系统(自动备份前)
            if ((Interlocked.Read(ref this._cancelFlag) == LC_True) && (Interlocked.Read(ref this._isManualBackup) == LC_False))
                autoBackupResult = false;

            // Any non-success outcome, including cancellation, deletes the partly written folder.
            if (CurrentBackupState != BackupState.BS_BackupSucceed)
                CommandDeleteTempFileDirectiry();

            RestoreOriginalStatus();
        }

        /// <summary>
        /// 取解备份
        /// </summary>
        public void CancleBackup()
        {
            // The flag is set before items are cancelled, so Execute's CheckCancel sees it. The
            // folder is deleted here and again by ExecuteBackup, and the lock guards both.
            Interlocked.CompareExchange(ref this._cancelFlag, LC_True, LC_False);

            foreach (var backupItem in _backupItem)
            {
                backupItem.Cancel();
            }

            CommandDeleteTempFileDirectiry();
        }

        public void RestoreOriginalStatus()
        {
            // _isBusying is cleared last, so a caller waiting on IsBackuping proceeds only after
            // the other fields are reset. _currentState is written directly, and no event is
            // raised.
            _backupBkgFileFullFolder = null;
            _currentState = BackupState.BS_DataLoading;
            _backupItem.Clear();
            Interlocked.CompareExchange(ref this._cancelFlag, LC_False, LC_True);
            Interlocked.CompareExchange(ref this._isManualBackup, LC_False, LC_True);
            Interlocked.CompareExchange(ref this._isBusying, LC_False, LC_True);
        }

        /// <summary>
        /// 释放gc对象 
        /// </summary>
        public void Dispose()
        {
            // Only detaches the connection handlers.
            CancelSubscribes();
        }

        /// <summary>
        /// 移除 BackupModel中所有对外公开的事件
        /// </summary>
        public void CancelSubscribes()
        {
            var connectionManager = PhoneModuleInterface.ConnectionManager;
            if (connectionManager != null)
            {
                connectionManager.ConnectionLosed -= OnConnectionLosed;
                connectionManager.ConnectionEstablished -= OnConnectionEstablished;
            }
        }
    }
}
