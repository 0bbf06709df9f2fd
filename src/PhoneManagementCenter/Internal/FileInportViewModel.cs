/*
 * Imports local files, and optionally whole local folders, onto the connected phone using two
 * chained background workers. Execute starts a prepare worker that sums local file sizes into
 * TotalSize. When that worker finishes without being cancelled, the execute worker starts: it
 * checks free storage, probes whether a plain push into the target directory works, creates
 * matching remote folders, then pushes each file, optionally waiting afterwards for the photo
 * counter to catch up. Failures are recorded in _inportFailedResult as a fixed code or as text,
 * and the execute worker's completion handler turns that into the message passed to
 * ExecuteCompleted. Conflict dialogs run on the UI thread, and an "apply to all" answer carries
 * over to later items through fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using log4net;
using Elvidor.Helper;
using Elvidor.Phone;
using Elvidor.Statis;
using Elvidor.View;

namespace Elvidor.PhoneManagementCenter.Internal
{
    class FileInportViewModel : FileOperationViewModelBase
    {
        #region fields

        readonly ILog _logger = LogManager.GetLogger("PhoneManagementCenter");

        /// <summary>
        /// Runs the copy phase. It is started only from the prepare worker's completion handler, so
        /// TotalSize is already summed when it runs.
        /// </summary>
        private BackgroundWorker _executeBkgWorker = null;
        private BackgroundWorker _prepareExecuteBkgWorker = null;
        /// <summary>
        /// Target directory on the phone; it may lack a trailing slash, and DoWork appends one
        /// before building paths.
        /// </summary>
        private string _romoteDirectory = string.Empty;
        /// <summary>
        /// Local folders chosen for import; null or empty means only the flat file list is pushed
        /// into the target directory. Each folder's last path segment becomes a remote folder, and
        /// files under it keep their relative subpath.
        /// </summary>
        private List<string> _localDirs = null;
        /// <summary>
        /// Bytes already counted as done before the current transfer; PutFileCallback adds the
        /// current transfer's progress on top of it.
        /// </summary>
        private long _finishedSize = 0L;
        private int _importedCount = 0;//交给手机媒体库登记的文件数
        /// <summary>
        /// Returns how many photos have been processed so far; DoWork polls it until it equals
        /// _importedCount.
        /// </summary>
        private Func<int> _photoFinishFunc = null;
        private Action<List<string>> _callBack = null;
        private List<BasePhoneFile> _listFiles = null;
        /// <summary>
        /// Passed as the event id to every ModuleInterface.Action report from this import.
        /// </summary>
        private int _eventId = 0;
        /// <summary>
        /// These three codes are stored in _inportFailedResult and mapped to fixed messages by the
        /// completion handler; any other non-empty value is shown to the user as it stands.
        /// </summary>
        private const string CONNECTION_LOST = "CONNECTION_LOST";
        private const string INSUFFICIENT_STORAGE = "INSUFFICIENT_STORAGE";
        private const string SDCARD_STORAGE_INFO_QUERY = "SDCARD_STORAGE_INFO_QUERY";
        /// <summary>
        /// Holds the return value of CheckImportDestinationPermission, which is true when the test
        /// push succeeded or failed for a reason other than "Permission denied"; true selects
        /// FsPushFile for each file and false selects FsImportFile2.
        /// </summary>
        private bool _isPermissionDenied = false;
        /// <summary>
        /// 成功导入的文件
        /// </summary>
        private List<string> _importSuceeedFilePathList = null;
        /// <summary>
        /// Empty means no failure so far; a code or message stays here once set and decides the
        /// completion result.
        /// </summary>
        private string _inportFailedResult = "";
        private List<string> _inportSucceedFilePaths = new List<string>();
        /// <summary>
        /// True checks the SD card through StorageDataLoader; false queries the phone's external
        /// storage list instead.
        /// </summary>
        private bool _isSdCardDefault = true;
        /// <summary>
        /// When true, the last file-conflict answer in _existFileOperation is reused without
        /// showing the dialog again.
        /// </summary>
        private bool _IsExecutSameOperation = false;
        private CopyOperation _existFileOperation = CopyOperation.CancelCopy;
        private FolderCopyOperation _existFolderOperation;
        /// <summary>
        /// Same as _IsExecutSameOperation, but for folder conflicts and _existFolderOperation.
        /// </summary>
        private bool _IsExecutSameFolderCopyOperation = false;

        #endregion

        #region constructor

        public FileInportViewModel(string windowTitleText, string windowContentText, IEnumerable<BasePhoneFile> listFiles, string romoteDirectory, int eventId, Action<List<string>> callBackAction = null, List<string> dirs = null, bool isSdCardDefault = true, List<string> importSuceeedFilePathList = null, Func<int> photoFinishFunc = null)
            : base(windowTitleText, windowContentText)
        {
            // The sequence is copied into a list so that status updates in SetFileStatus and
            // ImportFiles act on the same file objects the caller passed; a null listFiles makes
            // ToList throw.
            this._listFiles = listFiles.ToList();
            this._callBack = callBackAction;
            this._romoteDirectory = romoteDirectory;
            this._localDirs = dirs;
            this._eventId = eventId;
            this._isSdCardDefault = isSdCardDefault;
            _photoFinishFunc = photoFinishFunc;
            this._prepareExecuteBkgWorker = new BackgroundWorker();
            this._prepareExecuteBkgWorker.DoWork += new DoWorkEventHandler(_prepareExecuteBkgWorker_DoWork);
            this._prepareExecuteBkgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_prepareExecuteBkgWorker_RunWorkerCompleted);
            // Cancellation support is enabled so that CancelExecute's CancelAsync calls are
            // accepted by BackgroundWorker.
            this._prepareExecuteBkgWorker.WorkerSupportsCancellation = true;

            this._importSuceeedFilePathList = importSuceeedFilePathList;
            this._executeBkgWorker = new BackgroundWorker();
            this._executeBkgWorker.DoWork += new DoWorkEventHandler(_executeBkgWorker_DoWork);
            this._executeBkgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_executeBkgWorker_RunWorkerCompleted);
            this._executeBkgWorker.WorkerSupportsCancellation = true;
        }

        #endregion

        #region private method

        /// <summary>
        /// Chains the two phases: the copy phase starts only if the size pass was not cancelled.
        /// After a cancelled size pass, this handler raises no ExecuteCompleted.
        /// </summary>
        private void _prepareExecuteBkgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled)
                {
                    this._executeBkgWorker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                // A failure to start the copy phase is reported to the UI as a generic failure
                // before it is logged and passed to RethrowInGui.
                _inportFailedResult = "导入文件失败：遇到未知错误";
                RefreshUI(false, _inportFailedResult);
                _logger.Error("_prepareExecuteBkgWorker_RunWorkerCompleted execute failed. Error:" + ex.Message);
                if (!DispatchedException.RethrowInGui(ex)) throw;
            }
        }

        /// <summary>
        /// Adds each existing local file's length to TotalSize and stores it in the file's
        /// FileSize. A missing file adds nothing and keeps its FileSize; for example, files of 300
        /// and 700 bytes raise TotalSize by 1000.
        /// </summary>
        private void _prepareExecuteBkgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                foreach (BasePhoneFile phoneFile in this._listFiles)
                {
                    if (File.Exists(phoneFile.FilePathInlocal))
                    {
                        FileInfo fileInfo = new FileInfo(phoneFile.FilePathInlocal);
                        this.TotalSize += fileInfo.Length;
                        phoneFile.FileSize = fileInfo.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("_prepareExecuteBkgWorker_DoWork execute failed. Error:" + ex.Message);
                if (!DispatchedException.RethrowInGui(ex)) throw;
            }
        }

        /// <summary>
        /// The connection is checked again first, so a lost connection overrides any other recorded
        /// result. The three codes map to fixed messages and mark the run as not completed.
        /// Otherwise the run counts as completed only when it was not cancelled and no failure text
        /// was recorded; a cancelled run with empty text therefore reports false with an empty
        /// message.
        /// </summary>
        void _executeBkgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IPhoneConnection pc = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager pb = PhoneModuleInterface.ConnectionManager;
            if (pc == null || pb == null)
            {
                _inportFailedResult = CONNECTION_LOST;
            }
            string showContent = "";
            if (_inportFailedResult == INSUFFICIENT_STORAGE)
            {
                showContent = "SD卡存储空间不足，文件导入失败，请清理后再操作。";
                _logger.Error("RunWorkerCompleted : SD卡存储空间不足，请清理后再操作.");
                _isExecuteComplated = false;
            }
            else if (_inportFailedResult == CONNECTION_LOST)
            {
                showContent = "手机连接已断开，请重新连接后再操作。";
                _logger.Error("RunWorkerCompleted : 手机连接已断开，请重新连接后再操作。");
                _isExecuteComplated = false;
            }
            else if (_inportFailedResult == SDCARD_STORAGE_INFO_QUERY)
            {
                showContent = "未检测到SD卡，请重新连接后再操作。";
                _logger.Error("RunWorkerCompleted : 未检测到SD卡，请重新连接后再操作。");
                _isExecuteComplated = false;
            }
            else
            {
                showContent = _inportFailedResult;
                _isExecuteComplated = !e.Cancelled && string.IsNullOrEmpty(_inportFailedResult);
                if (!_isExecuteComplated)
                {
                    _logger.Error("RunWorkerCompleted" + _inportFailedResult);
                }
            }

            RefreshUI(_isExecuteComplated, showContent);
        }

        private void RefreshUI(bool isExecuteComplated, string warningTip)
        {
            // The completion event is raised only if something has subscribed to it.
            if (ExecuteCompleted != null)
            {
                ExecuteCompleted(_isExecuteComplated, warningTip);
            }
        }

        /// <summary>
        /// Probes the target directory with a small temp file. If the file is missing locally it is
        /// created; any leftover remote copy is removed; the file is pushed and then removed again.
        /// The method returns false on a lost connection, which also records CONNECTION_LOST, and
        /// when the push fails with "Permission denied". Any other push result returns true.
        /// </summary>
        private bool CheckImportDestinationPermission(string strRomoteDir)
        {
            // The temp file lives in the TEMP directory and is written only when absent, so later
            // runs reuse it.
            string strLocalDir = Environment.GetEnvironmentVariable("TEMP");
            string localFileName = "lanbetec_assistance_import_test_file.temp";
            string strLocalFile = Path.Combine(strLocalDir, localFileName);
            // strRomoteDir must already end with "/", which DoWork guarantees, because the name is
            // appended directly.
            string strRemoteFile = strRomoteDir + localFileName;
            bool exists = false;
            int size = 0;
            IPhoneConnection pc = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager pb = PhoneModuleInterface.ConnectionManager;
            if (pc == null || pb == null)
            {
                _inportFailedResult = CONNECTION_LOST;
                ModuleInterface.Action(this._eventId, 0, 0, CONNECTION_LOST, null);
                return false;
            }
            if (!File.Exists(strLocalFile))
            {
                try
                {
                    using (StreamWriter sw = File.CreateText(strLocalFile))
                    {
                        sw.WriteLine(Encoding.Unicode.GetBytes(localFileName));
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            string resultFileDelete = "";
            // A leftover remote file is removed only when the state query succeeds and reports
            // that the file exists.
            if (pc.FsGetFileState(strRemoteFile, out exists, out size))
            {
                if (exists)
                {
                    pc = PhoneModuleInterface.GetOpenedConnection();
                    pb = PhoneModuleInterface.ConnectionManager;
                    if (pc == null || pb == null)
                    {
                        _inportFailedResult = CONNECTION_LOST;
                        return false;
                    }
                    pc.FsRmFile(strRemoteFile, out resultFileDelete);
                }
            }

            pc = PhoneModuleInterface.GetOpenedConnection();
            pb = PhoneModuleInterface.ConnectionManager;
            if (pc == null || pb == null)
            {
                _inportFailedResult = CONNECTION_LOST;
                return false;
            }
            string putResult = "";
            // No progress callback is passed, so the test push does not move the progress bar.
            bool putFileB = pc.FsPushFile(strLocalFile, strRemoteFile, null, out putResult);
            // Only a failure whose message contains "Permission denied" returns false here. For
            // example, a push failing with any other message falls through to the cleanup and the
            // method returns true.
            if (!putFileB)
            {
                if (!string.IsNullOrEmpty(putResult))
                {
                    if (putResult.Contains("Permission denied"))
                    {
                        return false;
                    }
                }
            }
            pb = PhoneModuleInterface.ConnectionManager;
            pc = PhoneModuleInterface.GetOpenedConnection();
            if (pc == null || pb == null)
            {
                _inportFailedResult = CONNECTION_LOST;
                return false;
            }
            // The cleanup result is ignored; it does not affect the probe's outcome.
            pc.FsRmFile(strRemoteFile, out resultFileDelete);
            return true;
        }

        /// <summary>
        /// The steps run in order: cancel check, free-space check, permission probe, import, then
        /// the wait for the photo counter. When the space check fails, it returns without setting
        /// e.Cancel, so the completion handler reports the reason stored in _inportFailedResult.
        /// </summary>
        void _executeBkgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (_executeBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                if (!AccquireContentSize(this.TotalSize))
                {
                    return;
                }

                // Appending the slash lets names be concatenated directly; for example,
                // "/sdcard/DCIM" becomes "/sdcard/DCIM/".
                string strRemoteDirTmp = this._romoteDirectory;//选择的导入目录
                if (!strRemoteDirTmp.EndsWith("/"))
                {
                    strRemoteDirTmp = strRemoteDirTmp + "/";
                }

                // The probe's result selects the transfer method used for every file in
                // ImportFiles.
                this._isPermissionDenied = CheckImportDestinationPermission(strRemoteDirTmp);
                if (_executeBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                ImportFiles(strRemoteDirTmp, e);

                // Polls every 10 ms until the processed-photo count equals the number of files
                // registered with the phone model, or until cancellation is requested.
                if (_photoFinishFunc != null)
                {
                    while (_importedCount != _photoFinishFunc.Invoke() && _executeBkgWorker.CancellationPending == false)
                    {
                        WindowContentText = "正在生成图片...";
                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected error leaves a generic message. Because it is none of the codes,
                // the completion handler shows it as it stands and reports failure.
                _inportFailedResult = "导入文件失败：遇到未知错误";
                _logger.Error("_executeBkgWorker_DoWork execute failed. Error:" + ex.Message);
                if (!DispatchedException.RethrowInGui(ex)) throw;
            }
            Thread.Sleep(100);
        }

        /// <summary>
        /// import empty folder to phone.
        /// </summary>
        private void ImportEmptyFolder(string strRomoteDir, DoWorkEventArgs e)
        {
            IPhoneConnection pc = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager pb = PhoneModuleInterface.ConnectionManager;
            if (pc == null || pb == null)
            {
                return;
            }
            _localDirs.ForEach(item =>
            {
                string remoteDirLastFolder = item.Substring(item.LastIndexOf("\\") + 1);
                string remoteDirPath = strRomoteDir + remoteDirLastFolder;
                string existName = "";
                bool exists = false;
                int size = 0;
                if (pc.FsGetFileState(remoteDirPath, out exists, out size))
                {
                    if (exists)
                    {
                        if (!_IsExecutSameOperation)
                        {
                            Application.Current.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                FileExistedPromptWindow fileExistedPropgmtWindow = new FileExistedPromptWindow(false, WindowType.CopyWindow);
                                fileExistedPropgmtWindow.Owner = Application.Current.MainWindow;
                                fileExistedPropgmtWindow.ShowDialog();
                                _existFileOperation = fileExistedPropgmtWindow.OperationIndex;

                                _IsExecutSameOperation = fileExistedPropgmtWindow.IsExecuteSameOperation;
                            })
                            );
                        }
                        if (_existFileOperation == CopyOperation.CopyAndReplace)
                        {
                            try
                            {
                                string resultMsg = "";
                                pc = PhoneModuleInterface.GetOpenedConnection();
                                pb = PhoneModuleInterface.ConnectionManager;
                                if (pc == null || pb == null)
                                {
                                    _inportFailedResult = CONNECTION_LOST;
                                    return;
                                }
                                bool bResult = pc.FsRmFile(remoteDirPath, out resultMsg);
                                if (!bResult)
                                {
                                    ModuleInterface.Action(_eventId, 0, 0, "RmFile failed.");
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("(Exporting) file delete Error." + ex.Message);
                            }
                        }

                        if (_existFileOperation == CopyOperation.CancelCopy && _IsExecutSameOperation)
                        {
                            return;
                        }

                        if (_existFileOperation == CopyOperation.CopyAndRemainBoth)
                        {
                            int num = 1;
                            while (true)
                            {
                                pc = PhoneModuleInterface.GetOpenedConnection();
                                pb = PhoneModuleInterface.ConnectionManager;
                                if (pc == null || pb == null)
                                {
                                    _inportFailedResult = CONNECTION_LOST;
                                    return;
                                }
                                if (!pc.FsGetFileState(remoteDirPath, out exists, out size))
                                {
                                    break;
                                }
                                if (exists == false)
                                {
                                    break;
                                }

                                existName = "(" + num.ToString() + ")";
                                remoteDirPath = strRomoteDir + remoteDirLastFolder + existName;
                                num++;
                            }
                        }
                    }
                }
                pc = PhoneModuleInterface.GetOpenedConnection();
                pb = PhoneModuleInterface.ConnectionManager;
                if (pc == null || pb == null)
                {
                    return;
                }
                string resultData = "";
                pc.FsCreateFile2(remoteDirPath, true, out resultData);
            });
        }

        /// <summary>
        /// import files
        /// </summary>
        private void ImportFiles(string strRomoteDir, DoWorkEventArgs e)
        {
            if (_localDirs != null && _localDirs.Count > 0)
            {
                foreach (string localDir in this._localDirs)
                {
                    if (_executeBkgWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    string remoteDir = strRomoteDir;//选择的导入目录

                    bool exists = false;
                    int size = 0;

                    IPhoneConnection pc = PhoneModuleInterface.GetOpenedConnection();
                    IConnectionManager pb = PhoneModuleInterface.ConnectionManager;
                    if (pc == null || pb == null)
                    {
                        _inportFailedResult = CONNECTION_LOST;
                        ModuleInterface.Action(this._eventId, 0, 0, CONNECTION_LOST, null);
                        return;
                    }
                    // Uses the last backslash segment as the folder name; for example,
                    // "C:\Photos\Trip" with target "/sdcard/DCIM/" gives "/sdcard/DCIM/Trip/".
                    remoteDir = remoteDir + localDir.Substring(localDir.LastIndexOf("\\") + 1);

                    if (!remoteDir.EndsWith("/"))
                    {
                        remoteDir += "/";
                    }

                    // If the state query itself fails, the folder is neither created nor recorded.
                    if (pc.FsGetFileState(remoteDir, out exists, out size))
                    {
                        if (exists)
                        {
                            if (!_IsExecutSameFolderCopyOperation)
                            {
                                // Invoke blocks this worker until the dialog closes, so the answer
                                // is set before it is read below.
                                Application.Current.Dispatcher.Invoke(
                                (Action)(() =>
                                {
                                    FolderExistedPromptWindow folderExistedPromptWindow = new FolderExistedPromptWindow(WindowType.CopyWindow);
                                    folderExistedPromptWindow.Owner = Application.Current.MainWindow;
                                    folderExistedPromptWindow.ShowDialog();

                                    _existFolderOperation = folderExistedPromptWindow.OperationIndex;

                                    _IsExecutSameFolderCopyOperation = folderExistedPromptWindow.IsExecuteSameOperation;
                                })
                                );
                            }
                            // Whatever is chosen, an existing folder is neither created nor
                            // recorded. Files under it are still pushed in the second pass, where
                            // each file's own conflict is handled.
                            if (_existFolderOperation == FolderCopyOperation.CancelCopy)
                            {
                                continue;
                            }
                        }
                        else//不存在相同文件名的文件夹，则执行常规导入操作
                        {
                            pc = PhoneModuleInterface.GetOpenedConnection();
                            pb = PhoneModuleInterface.ConnectionManager;
                            if (pc == null || pb == null)
                            {
                                return;
                            }
                            string resultData = "";
                            pc.FsCreateFile2(remoteDir, true, out resultData);
                            // The recorded path drops the trailing slash; for example,
                            // "/sdcard/DCIM/Trip/" is recorded as "/sdcard/DCIM/Trip".
                            var path = remoteDir.Substring(0, remoteDir.LastIndexOf("/"));
                            if (_importSuceeedFilePathList != null)
                            {
                                _importSuceeedFilePathList.Add(path);
                            }
                        }
                    }
                }
            }
            foreach (BasePhoneFile basePhoneFile in this._listFiles)
            {
                if (_executeBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                // Set when an existing remote file is replaced, so that success is reported as
                // SuccessfulAndCover.
                bool isExistFile = false;
                string remoteFile = "";
                string remoteDir = strRomoteDir;
                string remoteNameExtend = "";
                bool exists = false;
                int sizeFromCheck = 0;

                IPhoneConnection pc = PhoneModuleInterface.GetOpenedConnection();
                IConnectionManager pb = PhoneModuleInterface.ConnectionManager;
                if (pc == null || pb == null)
                {
                    _inportFailedResult = CONNECTION_LOST;
                    ModuleInterface.Action(_eventId, 0, 0, CONNECTION_LOST);
                    return;
                }
                // Files outside every selected folder keep remoteDir as the target directory
                // itself. For a file inside one, its relative directory is rebuilt under that
                // folder's name, and the first matching folder wins.
                if (this._localDirs != null && this._localDirs.Count > 0)
                {
                    foreach (string localDir in this._localDirs)
                    {
                        string ldir = localDir;
                        if (!ldir.EndsWith("\\"))
                        {
                            ldir += "\\";
                        }
                        // Matching against the folder path plus a trailing backslash keeps
                        // "C:\Trip" from matching "C:\Trip2\a.jpg".
                        if (basePhoneFile.FilePathInlocal.Contains(ldir))
                        {
                            // For example, folder "C:\Photos\Trip" and file
                            // "C:\Photos\Trip\day1\a.jpg" give fullPath "day1/a.jpg" and remoteDir
                            // "/sdcard/DCIM/Trip/day1/". For "C:\Photos\Trip\a.jpg" there is no
                            // "/", so nothing is added after "Trip/".
                            var fullPath = basePhoneFile.FilePathInlocal.Substring(localDir.Length + 1);
                            fullPath = fullPath.Replace("\\", "/");
                            remoteDir += localDir.Substring(localDir.LastIndexOf("\\") + 1);
                            if (!remoteDir.EndsWith("/"))
                            {
                                remoteDir += "/";
                            }
                            remoteDir += fullPath.Substring(0, fullPath.LastIndexOf("/") + 1);
                            if (remoteDir.EndsWith("/"))
                            {
                                break;
                            }
                            else
                            {
                                remoteDir += "/";
                            }
                            break;
                        }
                    }
                }
                remoteFile = remoteDir + basePhoneFile.FileName;


                pc = PhoneModuleInterface.GetOpenedConnection();
                pb = PhoneModuleInterface.ConnectionManager;
                if (pc == null || pb == null)
                {
                    _inportFailedResult = CONNECTION_LOST;
                    ModuleInterface.Action(_eventId, 0, 0, CONNECTION_LOST);

                    return;
                }
                // If the state query fails, the file is pushed to remoteFile without any conflict
                // handling.
                if (pc.FsGetFileState(remoteFile, out exists, out sizeFromCheck))
                {
                    if (exists)
                    {
                        if (!_IsExecutSameOperation)
                        {
                            Application.Current.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                FileExistedPromptWindow fileExistedPropgmtWindow = new FileExistedPromptWindow(false, WindowType.CopyWindow);
                                fileExistedPropgmtWindow.Owner = Application.Current.MainWindow;
                                fileExistedPropgmtWindow.ShowDialog();
                                _existFileOperation = fileExistedPropgmtWindow.OperationIndex;

                                _IsExecutSameOperation = fileExistedPropgmtWindow.IsExecuteSameOperation;
                            }));
                        }
                        // Replace deletes the remote file first. If the delete fails, the file is
                        // marked Fail and skipped without being pushed. An exception during the
                        // delete is only logged, and the push still goes ahead.
                        if (_existFileOperation == CopyOperation.CopyAndReplace)
                        {
                            isExistFile = true;
                            try
                            {
                                string resultMsg = "";
                                pc = PhoneModuleInterface.GetOpenedConnection();
                                pb = PhoneModuleInterface.ConnectionManager;
                                if (pc == null || pb == null)
                                {
                                    _inportFailedResult = CONNECTION_LOST;
                                    return;
                                }
                                bool bResult = pc.FsRmFile(remoteFile, out resultMsg);
                                if (!bResult)
                                {
                                    SetFileStatus(basePhoneFile.FilePathInlocal, remoteFile, OperateStatus.Fail);
                                    ModuleInterface.Action(_eventId, 0, 0, "RmFile failed.");
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("(Exporting) file delete Error." + ex.Message);
                            }
                        }

                        // A skipped file still counts its size as processed so the progress can
                        // reach TotalSize; for example, skipping a 700-byte file raises
                        // ProceedSize by 700.
                        if (_existFileOperation == CopyOperation.CancelCopy)
                        {
                            ProceedSize += basePhoneFile.FileSize;
                            _finishedSize = ProceedSize;
                            continue;
                        }
                        // Tries numbered names until one is free or the query fails; for example,
                        // "a.jpg" becomes "a(1).jpg", then "a(2).jpg".
                        if (_existFileOperation == CopyOperation.CopyAndRemainBoth)
                        {
                            int num = 1;
                            while (true)
                            {
                                pc = PhoneModuleInterface.GetOpenedConnection();
                                pb = PhoneModuleInterface.ConnectionManager;
                                if (pc == null || pb == null)
                                {
                                    _inportFailedResult = CONNECTION_LOST;
                                    return;
                                }
                                if (!pc.FsGetFileState(remoteFile, out exists, out sizeFromCheck))
                                {
                                    break;
                                }
                                if (exists == false)
                                {
                                    break;
                                }

                                remoteNameExtend = "(" + num.ToString() + ")";
                                remoteFile = remoteDir + Path.GetFileNameWithoutExtension(PathHelper.RemoveInvalidPathChars(basePhoneFile.FileName)) + remoteNameExtend + Path.GetExtension(PathHelper.RemoveInvalidPathChars(basePhoneFile.FileName));
                                num++;
                            }
                        }
                    }
                }

                if (_executeBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                pc = PhoneModuleInterface.GetOpenedConnection();
                pb = PhoneModuleInterface.ConnectionManager;
                if (pc == null || pb == null)
                {
                    _inportFailedResult = CONNECTION_LOST;
                    ModuleInterface.Action(_eventId, 0, 0, CONNECTION_LOST);
                    return;
                }
                string errorMessageWhenPut = "";
                bool bPutFile = false;
                // The probe result picks the transfer: FsPushFile when the test push went through,
                // otherwise FsImportFile2 with the known file size. Both report progress through
                // PutFileCallback.
                if (_isPermissionDenied)
                {
                    bPutFile = pc.FsPushFile(basePhoneFile.FilePathInlocal, remoteFile, new AdbFileTransportCallback(this.PutFileCallback), out errorMessageWhenPut);
                }
                else
                {
                    bPutFile = pc.FsImportFile2(basePhoneFile.FilePathInlocal, remoteFile, basePhoneFile.FileSize, new AdbFileTransportCallback(this.PutFileCallback), out errorMessageWhenPut);
                }
                string fileExtension = "";
                // A cancel noticed after the transfer returns before the file's status is set,
                // before it is registered, and before its path is recorded.
                if (_executeBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                if (bPutFile)
                {
                    OperateStatus opStatus = OperateStatus.Successful;
                    if (isExistFile)
                    {
                        opStatus = OperateStatus.SuccessfulAndCover;
                    }
                    basePhoneFile.FilePath = remoteFile;
                    basePhoneFile.OperateStatus = opStatus;
                    // Moves the progress base to the current total so the next file's callback
                    // counts from here.
                    _finishedSize = ProceedSize;
                    SetFileStatus(basePhoneFile.FilePathInlocal, remoteFile, opStatus);
                    try
                    {
                        fileExtension = Path.GetExtension(PathHelper.RemoveInvalidPathChars(remoteFile));
                    }
                    catch (Exception)
                    {

                    }
                }
                else
                {
                    basePhoneFile.FilePath = remoteFile;
                    basePhoneFile.OperateStatus = OperateStatus.Fail;
                    if (errorMessageWhenPut == null)
                    {
                        errorMessageWhenPut = string.Empty;
                    }
                    SetFileStatus(basePhoneFile.FilePathInlocal, remoteFile, OperateStatus.Fail);
                    try
                    {
                        fileExtension = Path.GetExtension(PathHelper.RemoveInvalidPathChars(remoteFile));
                    }
                    catch (Exception)
                    {

                    }
                    // Running out of space ends the whole file loop with INSUFFICIENT_STORAGE. Any
                    // other failure keeps going but leaves the generic message, so the run reports
                    // failure even if later files succeed.
                    if (errorMessageWhenPut.Contains("No space left on device"))
                    {
                        _inportFailedResult = INSUFFICIENT_STORAGE;
                        break;
                    }
                    else
                    {
                        _inportFailedResult = "文件导入失败：遇到未知错误";
                    }
                }
                // Each successful file is registered with the phone model on its own, and
                // _importedCount counts it for the photo wait loop in DoWork.
                IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                if (bPutFile && phoneModel != null)
                {
                    phoneModel.ImportFileToDatabase(new List<BasePhoneFile> { basePhoneFile });
                    _importedCount++;
                }
                // Without an extension, for example for "README" or after an exception above, the
                // file name is reported instead.
                if (string.IsNullOrEmpty(fileExtension))
                {
                    fileExtension = basePhoneFile.FileName;
                }
                ModuleInterface.Action(_eventId, 0, 0, bPutFile ? "OK" : errorMessageWhenPut, fileExtension);
                if (bPutFile && _importSuceeedFilePathList != null)
                {
                    _importSuceeedFilePathList.Add(remoteFile);
                }
            }
        }

        /// <summary>
        /// Progress is the bytes finished before this file plus this file's current bytes; for
        /// example, _finishedSize 1000 and current 250 set ProceedSize to 1250. The callback
        /// returns false once cancellation is requested.
        /// </summary>
        private bool PutFileCallback(long totoal, long current, bool bConnectionOpened)
        {
            long value = this._finishedSize;
            value += current;
            this.ProceedSize = value;
            if (_executeBkgWorker.CancellationPending)
            {
                return false;
            }
            else { return true; }
        }

        /// <summary>
        /// In SD-card mode, the query must succeed, the card must be mounted, and Available must
        /// exceed the content size plus 104857600. For example, 50,000,000 bytes need more than
        /// 154,857,600 available. An unmounted card or failed query records
        /// SDCARD_STORAGE_INFO_QUERY. In the other mode, only the second storage entry is checked,
        /// and only when at least two exist; with fewer entries, the check passes.
        /// </summary>
        private bool AccquireContentSize(long remainingContentSize)
        {
            if (this._isSdCardDefault)
            {
                IStorageLoaderRequestHandle driveDict = StorageDataLoader.Instance.Request();
                // The wait is bounded at 3000; afterwards, IsSdCardSucceed below tells whether the
                // data arrived.
                driveDict.Wait(3000);
                IPhoneConnection pc = PhoneModuleInterface.GetOpenedConnection();
                IConnectionManager pb = PhoneModuleInterface.ConnectionManager;
                if (pc == null || pb == null)
                {
                    _inportFailedResult = CONNECTION_LOST;
                    ModuleInterface.Action(_eventId, 0, 0, CONNECTION_LOST);
                    return false;
                }

                bool driveChecked = driveDict.SdCardInfo.Mounted;

                if (driveDict.IsSdCardSucceed)
                {
                    if (driveChecked)
                    {
                        if (driveDict.SdCardInfo.Available > (ulong)remainingContentSize + 104857600)
                        {
                            return true;
                        }
                        else
                        {
                            _logger.Error("SD card Available storage is insufficiently .");
                            _inportFailedResult = INSUFFICIENT_STORAGE;
                            ModuleInterface.Action(this._eventId, 0, 0, CONNECTION_LOST);
                            return false;
                        }
                    }
                }
                _logger.Error("SD card storage info query failed.");
                _inportFailedResult = SDCARD_STORAGE_INFO_QUERY;
                ModuleInterface.Action(this._eventId, 0, 0, SDCARD_STORAGE_INFO_QUERY);
                return false;
            }
            else
            {
                List<StorageInfo> storageInfo = new List<StorageInfo>();
                IPhoneConnection pc = PhoneModuleInterface.GetOpenedConnection();
                if (pc == null)
                {
                    _logger.Error("LoadStorageFromPhone, conn is null");
                    return false;
                }
                pc.SysQueryAllExternalStorageInfo(storageInfo);

                if (storageInfo.Count() >= 2)
                {
                    // The comparison is inclusive, so content of 5000 bytes against 5000 available
                    // counts as insufficient.
                    if (remainingContentSize >= (long)storageInfo[1].Available)
                    {
                        _inportFailedResult = INSUFFICIENT_STORAGE;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Updates the first file whose local path matches exactly; a path with no match changes
        /// nothing, and later duplicates are left untouched.
        /// </summary>
        private void SetFileStatus(string fulleNameInLocal, string fullNameInMobile, OperateStatus operateStatus)
        {
            var f = _listFiles.Find(delegate(BasePhoneFile bpf)
            {
                return bpf.FilePathInlocal == fulleNameInLocal;
            });

            if (f != null)
            {
                f.OperateStatus = operateStatus;
                f.FilePath = fullNameInMobile;
            }
        }

        #endregion

        #region base override

        /// <summary>
        /// Requests cancellation of whichever worker is running. The workers notice at their next
        /// check or through PutFileCallback, but the run is marked not completed immediately.
        /// </summary>
        public override void CancelExecute()
        {
            if (this._prepareExecuteBkgWorker.IsBusy)
            {
                this._prepareExecuteBkgWorker.CancelAsync();
            }
            if (this._executeBkgWorker.IsBusy)
            {
                this._executeBkgWorker.CancelAsync();
            }

            _isExecuteComplated = false;
        }
        /// <summary>
        /// Starts only the size pass; the copy phase follows from its completion handler. Calling
        /// this while the prepare worker is still busy makes BackgroundWorker throw.
        /// </summary>
        public override void Execute()
        {
            this._prepareExecuteBkgWorker.RunWorkerAsync();
        }

        #endregion
    }
}
