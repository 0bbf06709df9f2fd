/*
 * Copies local files and folders to a directory on the phone in two background phases and tracks
 * progress in bytes. Execute starts a preparation worker that walks the selected items through the
 * folder tree nodes, loads folder contents as needed and sums file sizes into TotalSize. Its
 * completion handler starts the copy worker only when preparation neither failed nor was
 * cancelled. The copy worker checks free SD card space, then copies each item recursively. It asks
 * the user on the UI thread how to handle existing targets and adds transferred bytes to
 * ProceedSize through a transfer callback. Failures are recorded as a code in _inportFailedResult
 * or as text in _warningTip, and the copy completion handler turns them into the final
 * ExecuteCompleted message.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using log4net;
using Elvidor.Phone;
using Elvidor.View;
using Elvidor.Helper;
using Elvidor.Statis;


namespace Elvidor.PhoneManagementCenter.Internel
{
    internal class FileCopyViewModel : FileOperationViewModelBase
    {
        private const string CONNECTION_LOST = "CONNECTION_LOST";
        private const string INSUFFICIENT_STORAGE = "INSUFFICIENT_STORAGE";

        private BackgroundWorker _executeBkgWorker;
        /// <summary>
        /// Runs the size-summing pass; its completion handler starts _executeBkgWorker.
        /// </summary>
        private BackgroundWorker _prepareExecuteBkgWorker;
        /// <summary>
        /// Failure code, CONNECTION_LOST or INSUFFICIENT_STORAGE, that the copy completion handler
        /// maps to a user message; it stays empty while no such failure has occurred.
        /// </summary>
        private string _inportFailedResult = "";
        private ILog _logger = LogManager.GetLogger("PhoneManagementCenter");
        private string _sExecuteFailedTip = "复制文件失败：";
        /// <summary>
        /// User-facing failure text. Non-empty text makes the preparation phase report failure, and
        /// it becomes the final message of the copy phase.
        /// </summary>
        private string _warningTip = "";
        private List<FileItem> _fileItems;
        private string _romoteDirectory;
        private TreeNoteItem _treeNoteItem;
        /// <summary>
        /// Passed to the file-exists prompt window when that window is created.
        /// </summary>
        private bool _isSameDirectory;
        /// <summary>
        /// Caller-owned list that receives the target path of each copied file and each processed
        /// folder; may be null.
        /// </summary>
        private List<string> _copySuceeedFilePathList;
        /// <summary>
        /// Last choice from the file-exists prompt; it is reused without asking again once
        /// _IsExecutSameOperation is true.
        /// </summary>
        private CopyOperation _existFileOperation = CopyOperation.CancelCopy;
        private bool _IsExecutSameOperation;
        /// <summary>
        /// Last choice from the folder-exists prompt: CancelCopy skips an existing folder, and any
        /// other value copies into it.
        /// </summary>
        private Elvidor.View.FolderCopyOperation _existFolderOperation;
        private bool _IsExecutSameFolderCopyOperation;

        public FileCopyViewModel(string windowTitleText, string windowContentText, List<FileItem> fileList, TreeNoteItem treeNoteItem, string romoteDirectory, bool isSameDirectory, List<string> copySuceeedFilePathList)
            : base(windowTitleText, windowContentText)
        {
            this._copySuceeedFilePathList = copySuceeedFilePathList;
            this._fileItems = new List<FileItem>(fileList);
            this._romoteDirectory = romoteDirectory;
            this._treeNoteItem = treeNoteItem;
            this._isSameDirectory = isSameDirectory;
            _prepareExecuteBkgWorker = new BackgroundWorker();
            _prepareExecuteBkgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_prepareExecuteBkgWorker_DoWork);
            _prepareExecuteBkgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_prepareExecuteBkgWorker_RunWorkerCompleted);
            _prepareExecuteBkgWorker.WorkerSupportsCancellation = true;


            _executeBkgWorker = new BackgroundWorker();
            _executeBkgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_executeBkgWorker_DoWork);
            _executeBkgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_executeBkgWorker_RunWorkerCompleted);
            _executeBkgWorker.WorkerSupportsCancellation = true;

        }

        private void _prepareExecuteBkgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Walks the selected items to compute TotalSize before anything is copied,
                // stopping early on cancellation.
                foreach (var item in this._fileItems)
                {
                    if (this._prepareExecuteBkgWorker.CancellationPending)
                    {
                        break;
                    }

                    LoadSubContent(item, _treeNoteItem);
                }
                // Reports cancellation to the completion handler, which then finishes with
                // RefreshUI(false, "") instead of starting the copy.
                e.Cancel = this._prepareExecuteBkgWorker.CancellationPending;
            }
            catch (Exception ex)
            {
                // Errors here are logged and turned into _warningTip rather than rethrown; the
                // completion handler sees the text and reports failure.
                _logger.Error(@"(_prepareExecuteBkgWorker_DoWork). Error : " + ex.Message);
                this._warningTip = this._sExecuteFailedTip + "遇到未知错误";
                return;
            }
        }

        /// <summary>
        /// 加载各文件、文件夹的大小
        /// </summary>
        /// <param name="item"></param>
        /// <param name="treeNoteItem"></param>
        private void LoadSubContent(FileItem item, TreeNoteItem treeNoteItem)
        {
            if (this._prepareExecuteBkgWorker.CancellationPending)
            {
                return;
            }

            // A folder adds no size of its own. Its size is the sum of the files found by
            // recursing into the child tree node that matches it by name and directory flag.
            if (item.IsDirectory)
            {
                foreach (var subitem in treeNoteItem.Children)
                {
                    if (subitem.FsObject.Name == item.Name && subitem.FsObject.IsDirectory == item.IsDirectory)
                    {
                        // Loads the child node's listing on demand so SubFileInfoList is filled
                        // before the recursion.
                        if (!subitem.IsFileContentLoaded)
                        {
                            subitem.LoadContent();
                        }
                        foreach (FileItem subItem in subitem.SubFileInfoList)
                        {
                            LoadSubContent(subItem, subitem);
                        }
                    }
                }
            }
            else
            {
                // Sizes are summed in bytes: a folder holding files of 100 and 250 bytes adds 350
                // to TotalSize.
                this.TotalSize += item.FileSize;
            }
        }

        /// <summary>
        /// Decides whether the copy phase runs. With no warning and no cancellation it starts
        /// _executeBkgWorker; cancellation reports false with an empty message, and any warning
        /// reports the generic failure text.
        /// </summary>
        private void _prepareExecuteBkgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // 安全退出
            if (String.IsNullOrWhiteSpace(this._warningTip))
            {
                try
                {
                    if (!e.Cancelled)
                    {
                        _executeBkgWorker.RunWorkerAsync();
                    }
                    else
                    {
                        this.RefreshUI(false, "");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(@"(_prepareExecuteBkgWorker_RunWorkerCompleted). Error : " + ex.Message);
                    this._warningTip = this._sExecuteFailedTip + "遇到未知错误";
                    this.RefreshUI(false, this._sExecuteFailedTip + "遇到未知错误");
                    if (!ex.RethrowInGui())
                        throw;
                }
            }
            else
            {
                this.RefreshUI(false, this._sExecuteFailedTip + "遇到未知错误");
            }
        }

        private void _executeBkgWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {

                // Connection and storage codes are mapped to messages only when no other warning
                // text was set, so a copy error text from CopyFile takes precedence.
                if (this._warningTip == "")
                {
                    IPhoneConnection tPhoneConnection = PhoneModuleInterface.GetOpenedConnection();
                    IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
                    if (tPhoneConnection == null || connectionManager == null)
                    {
                        _inportFailedResult = CONNECTION_LOST;
                    }

                    if (this._inportFailedResult == INSUFFICIENT_STORAGE)
                    {
                        this._warningTip = "SD卡检测失败或存储空间不足，请清理后再操作。";
                        _isExecuteComplated = false;
                    }
                    else if (this._inportFailedResult == CONNECTION_LOST)
                    {
                        this._warningTip = "手机连接已断开，请重新连接后再操作。";
                        _isExecuteComplated = false;
                    }
                }

                // With no warning text, progress is forced to TotalSize, which covers bytes never
                // reported through the callback.
                if (this._warningTip == "" && this.ProceedSize < this.TotalSize)
                {
                    this.ProceedSize = this.TotalSize;
                }

                this.RefreshUI(_isExecuteComplated, this._warningTip);
            }
            catch (Exception ex)
            {
                this.RefreshUI(false, this._sExecuteFailedTip + "遇到未知错误");
                if (!ex.RethrowInGui())
                    throw;
            }
        }

        /// <summary>
        /// 操作执行结果反馈到界面
        /// </summary>
        /// <param name="isExecuteSucceed"></param>
        /// <param name="warning"></param>
        private void RefreshUI(bool isExecuteSucceed, string warning)
        {
            if (ExecuteCompleted != null)
                ExecuteCompleted(isExecuteSucceed, warning);
        }

        /// <summary>
        /// 拷贝回调函数
        /// 每拷贝一次数据块调用一次
        /// </summary>
        /// <param name="totoal">总的文件内容大小</param>
        /// <param name="currentFileCopiedSize">本次已拷贝的文件内容大小</param>
        /// <param name="bConnectionOpened">断线标识</param>
        /// <returns></returns>
        private bool CopyProcessCallBack(long totoal, long currentFileCopiedSize, bool bConnectionOpened)
        {
            // Each call adds that chunk's byte count before the checks, so the chunk just copied
            // is counted even when the method then returns false for a pending cancellation or a
            // closed connection.
            ProceedSize += currentFileCopiedSize;

            if (_executeBkgWorker.CancellationPending)
                return false;

            if (!bConnectionOpened)
                return false;

            return true;
        }

        /// <summary>
        /// 执行文件拷贝
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _executeBkgWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // Free space is checked against the whole TotalSize from the preparation phase. On
                // failure, _inportFailedResult already holds the code that the completion handler
                // turns into a message.
                if (!AccquireContentSize(this.TotalSize))
                {
                    return;
                }
                string tempRemoteDir = _romoteDirectory;
                // A trailing slash is added once so names can be appended directly; CopyFile
                // repeats the check for nested paths.
                if (!tempRemoteDir.EndsWith("/"))
                    tempRemoteDir += "/";
                foreach (var item in this._fileItems)
                {
                    if (_executeBkgWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    CopyFile(item, _treeNoteItem, tempRemoteDir, e);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(@"(_executeBkgWorker_DoWork). Error : " + ex.Message);
                this._warningTip = this._sExecuteFailedTip + "遇到未知错误";
                if (!ex.RethrowInGui())
                    throw;
            }
        }
        /// <summary>
        /// 拷贝文件
        /// </summary>
        /// <param name="file"></param>
        /// <param name="treeNoteItem"></param>
        /// <param name="strRomoteDir"></param>
        /// <param name="e"></param>
        private void CopyFile(FileItem file, TreeNoteItem treeNoteItem, string strRomoteDir, System.ComponentModel.DoWorkEventArgs e)
        {
            if (_executeBkgWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            if (!strRomoteDir.EndsWith("/"))
                strRomoteDir += "/";
            bool bExist = false;
            Int32 fileSize = 0;
            string strRemoteFullName = "";
            string strRemoteDirectory = strRomoteDir;
            // The target path is the directory plus the name: "/dst/" and "a.txt" give
            // "/dst/a.txt". For a folder, this path becomes the directory passed to the recursive
            // calls.
            strRemoteFullName = strRemoteDirectory + file.Name;

            IPhoneConnection tConnection = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            // A fresh connection lookup precedes each phone operation. On loss, the code is
            // recorded, reported through Statis.ModuleInterface.Action, and the item is abandoned.
            if (tConnection == null || connectionManager == null)
            {
                _inportFailedResult = CONNECTION_LOST;

                Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, CONNECTION_LOST, null);

                return;
            }
            if (file.IsDirectory)
            {
                if (_executeBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                //文件夹是否存在                
                if (tConnection.FsGetFileState(strRemoteFullName, out bExist, out fileSize))
                {
                    if (bExist)
                    {
                        if (_executeBkgWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        // This call can block the worker while the user answers on the UI thread;
                        // the answer is stored in _existFolderOperation.
                        ShowFolderExistedDialog(file, this._treeNoteItem);
                    }
                }
                else
                {
                    Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, "GetFileState failed.", null);
                }
                if (_executeBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // 跳过
                if (bExist && _existFolderOperation == Elvidor.View.FolderCopyOperation.CancelCopy)
                {
                    return;
                }

                // Reached for a new folder or one the user chose to copy into. The child tree node
                // matching the folder by full name supplies the contents, and each item is copied
                // under strRemoteFullName so it nests inside the folder.
                foreach (var item in treeNoteItem.Children)
                {
                    if (item.FsObject.FullName == file.FullName)
                    {
                        foreach (var itemTemp in item.SubFileInfoList)
                        {
                            CopyFile(itemTemp, item, strRemoteFullName, e);
                        }
                        //如果这个文件夹为空，也应该创建
                        if (item.SubFileInfoList.Count == 0)
                        {
                            // An empty folder has no children whose copies would create it, so it
                            // is created explicitly here; a failure is only logged.
                            tConnection = PhoneModuleInterface.GetOpenedConnection();
                            connectionManager = PhoneModuleInterface.ConnectionManager;
                            if (tConnection == null || connectionManager == null)
                            {
                                _inportFailedResult = CONNECTION_LOST;

                                Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, CONNECTION_LOST, null);

                                return;
                            }
                            string createFileMsg = "";
                            if (!tConnection.FsCreateFile2(strRemoteFullName, true, out createFileMsg))
                            {
                                _logger.Error(@"[CopyFile]FsCreateFile2 failed. Error : " + createFileMsg);
                            }
                        }
                    }
                }

                // The folder path is recorded after its contents have been processed.
                if (_copySuceeedFilePathList != null)
                {
                    _copySuceeedFilePathList.Add(strRemoteFullName);
                }
            }
            else
            {
                if (_executeBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                if (tConnection.FsGetFileState(strRemoteFullName, out bExist, out fileSize))
                {
                    if (bExist)
                    {
                        // The prompt may rename the target, in which case strRemoteFullName is
                        // replaced, or it may decline. A declined file still adds its size to
                        // ProceedSize so the total stays reachable.
                        if (!this.ShowFileExistedPromptDialog(file, strRomoteDir, strRemoteFullName, out strRemoteFullName))
                        {
                            //取消操作
                            ProceedSize += file.FileSize;
                            return;
                        }
                    }
                }
                else
                {
                    Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, "GetFileState failed.", null);
                }

                tConnection = PhoneModuleInterface.GetOpenedConnection();
                connectionManager = PhoneModuleInterface.ConnectionManager;
                if (tConnection == null || connectionManager == null)
                {
                    _inportFailedResult = CONNECTION_LOST;

                    Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, CONNECTION_LOST, null);
                    return;
                }


                string strOutPut = "";
                // Transfers with the progress callback; on success the final target path, possibly
                // renamed, is recorded.
                if (tConnection.FsCopyFile2(file.FullName, strRemoteFullName, file.FileSize, file.IsDirectory, out strOutPut, new AdbFileTransportCallback(CopyProcessCallBack)))
                {
                    if (_copySuceeedFilePathList != null)
                    {
                        _copySuceeedFilePathList.Add(strRemoteFullName);
                    }
                    Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, "OK", null);
                }
                else
                {
                    // A copy failure keeps the copier's output text as the final warning and marks
                    // the run unsuccessful; later items are still attempted.
                    _isExecuteComplated = false;
                    _warningTip = strOutPut;
                    // The connection is rechecked before cleanup; if it is gone, only the
                    // disconnect code is recorded and the partial target is left in place.
                    tConnection = PhoneModuleInterface.GetOpenedConnection();
                    connectionManager = PhoneModuleInterface.ConnectionManager;
                    if (tConnection == null || connectionManager == null)
                    {
                        _inportFailedResult = CONNECTION_LOST;
                        return;
                    }
                    Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, strOutPut, null);
                    // 复制未成功，需要删除内部残缺文件
                    string tempstrOutput = "";
                    tConnection.FsRemoveFile2(strRemoteFullName, file.IsDirectory, out tempstrOutput);
                }
            }
        }

        /// <summary>
        /// 弹出文件存在提醒窗口
        /// </summary>
        /// <param name="file">待复制的文件</param>
        /// <param name="curRomoteDir">目标目录</param>
        /// <param name="romoteFullName">目标文件路径</param>
        /// <param name="curRomoteFullName">最终使用的目标文件路径</param>
        /// <returns>true：继续  false：取消</returns>
        private bool ShowFileExistedPromptDialog(FileItem file, string curRomoteDir, string romoteFullName, out string curRomoteFullName)
        {
            string appendString = "";
            Int32 fileSize = 0;
            curRomoteFullName = romoteFullName;

            IPhoneConnection tConnection = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            if (tConnection == null || connectionManager == null)
            {
                _inportFailedResult = CONNECTION_LOST;

                Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, CONNECTION_LOST, null);

                return false;
            }

            // The prompt runs on the UI thread through Dispatcher.Invoke and blocks this worker
            // until it closes. Once the window reports IsExecuteSameOperation, later conflicts
            // reuse the stored choice without asking.
            if (!_IsExecutSameOperation)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    FileExistedPromptWindow existedPromptWin = new FileExistedPromptWindow(_isSameDirectory, WindowType.CopyWindow);   // "文件名（2）" 的提示
                    existedPromptWin.Owner = System.Windows.Application.Current.MainWindow;
                    existedPromptWin.ShowDialog();
                    this._existFileOperation = existedPromptWin.OperationIndex;
                    this._IsExecutSameOperation = existedPromptWin.IsExecuteSameOperation;
                }));
            }
            // Replace deletes the existing target first, recursively for a folder, and then falls
            // through to return true with the original path; removal results are not checked.
            if (_existFileOperation == CopyOperation.CopyAndReplace)  // 覆盖
            {
                tConnection = PhoneModuleInterface.GetOpenedConnection();
                connectionManager = PhoneModuleInterface.ConnectionManager;
                if (tConnection == null || connectionManager == null)
                {
                    _inportFailedResult = CONNECTION_LOST;

                    Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, CONNECTION_LOST, null);
                    return false;
                }

                string outPut = "";
                if (file.IsDirectory)
                {
                    tConnection.FsRmDirectoryRecursion(romoteFullName, out outPut);
                }
                else
                {
                    tConnection.FsRmFile(romoteFullName, out outPut);
                }
            }

            if (_existFileOperation == CopyOperation.CancelCopy)
            {
                return false;
            }
            else if (_existFileOperation == CopyOperation.CopyAndRemainBoth)
            {
                // Keep-both probes numbered names until a free one is found: if a.txt and a(1).txt
                // exist, the loop tests a.txt, then a(1).txt, and settles on a(2).txt.
                Int64 iIndex = 1;
                while (true)
                {
                    tConnection = PhoneModuleInterface.GetOpenedConnection();
                    connectionManager = PhoneModuleInterface.ConnectionManager;
                    if (tConnection == null || connectionManager == null)
                    {
                        _inportFailedResult = CONNECTION_LOST;

                        Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, CONNECTION_LOST, null);
                        return false;
                    }

                    bool exist = false;
                    if (tConnection.FsGetFileState(romoteFullName, out exist, out fileSize))
                    {
                        if (exist)
                        {
                            appendString = "(" + iIndex.ToString() + ")";
                            // The number goes between the base name and the extension; invalid
                            // path characters are stripped first so the Path helpers accept the
                            // name.
                            romoteFullName = curRomoteDir + System.IO.Path.GetFileNameWithoutExtension(file.Name.RemoveInvalidPathChars()) + appendString + System.IO.Path.GetExtension(file.Name.RemoveInvalidPathChars());
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        Elvidor.Statis.ModuleInterface.Action(15006, 0, 0, "GetFileState failed.", null);
                        // If the state query fails, the current candidate name is used without
                        // further probing.
                        break;
                    }
                    iIndex++;
                }
            }
            curRomoteFullName = romoteFullName;
            return true;
        }

        /// <summary>
        /// Asks about an existing folder until the user chooses to apply the answer to all;
        /// CopyFile then reads the result from _existFolderOperation.
        /// </summary>
        private void ShowFolderExistedDialog(FileItem item, TreeNoteItem treeNoteItem)
        {
            if (!_IsExecutSameFolderCopyOperation)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    FolderExistedPromptWindow folderExistedWin = new FolderExistedPromptWindow(WindowType.CopyWindow);  // "同名提示"
                    folderExistedWin.Owner = Application.Current.MainWindow;
                    folderExistedWin.ShowDialog();
                    this._existFolderOperation = folderExistedWin.OperationIndex;
                    this._IsExecutSameFolderCopyOperation = folderExistedWin.IsExecuteSameOperation;
                }));
            }
        }

        /// <summary>
        /// 可用空间是否足够
        /// </summary>
        /// <param name="remainingContentSize"></param>
        /// <returns></returns>
        private bool AccquireContentSize(Int64 remainingContentSize)
        {
            IStorageLoaderRequestHandle requestHandle = StorageDataLoader.Instance.Request();
            // Waits up to 3000 ms for the storage loader before reading SD card details.
            requestHandle.Wait(3000);   // 毫秒

            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            if (connection == null || connectionManager == null)
            {
                _inportFailedResult = CONNECTION_LOST;
                return false;
            }

            bool sdReady = requestHandle.SdCardInfo.Mounted;

            // Space is counted only when the SD card info was loaded and the card is mounted;
            // every other case reports INSUFFICIENT_STORAGE.
            if (requestHandle.IsSdCardSucceed)
            {
                // SD容量充足
                if (sdReady)
                {
                    // Keeps a 100 MiB (104,857,600-byte) reserve. With 500 MiB available and a 300
                    // MiB copy, 400 MiB remains above the reserve, which exceeds 300 MiB, so the
                    // copy proceeds; with 350 MiB available it would not.
                    if (requestHandle.SdCardInfo.Available > 1024 * 1024 * 100 && (Int64)(requestHandle.SdCardInfo.Available - 1024 * 1024 * 100) > remainingContentSize)
                        return true;
                    // 存储空间不足
                    else
                    {
                        this._inportFailedResult = INSUFFICIENT_STORAGE;
                        return false;
                    }
                }
            }

            this._inportFailedResult = INSUFFICIENT_STORAGE;
            return false;
        }

        /// <summary>
        /// Both workers are asked to stop because cancellation may arrive during either phase; the
        /// outcome is marked unsuccessful at once.
        /// </summary>
        public override void CancelExecute()
        {
            // 取消执行后台准备数据线程
            if (this._prepareExecuteBkgWorker.IsBusy)
            {
                this._prepareExecuteBkgWorker.CancelAsync();
            }

            // 取消执行后台线程
            if (this._executeBkgWorker.IsBusy)
            {
                this._executeBkgWorker.CancelAsync();
            }
            _isExecuteComplated = false;
        }

        public override void Execute()
        {
            // Only the preparation phase starts here; the copy phase follows from its completion
            // handler.
            this._prepareExecuteBkgWorker.RunWorkerAsync();
        }
    }
}
