/*
 * Moves a set of phone files and folders into a remote directory on a BackgroundWorker thread, and
 * asks the user what to do when a name already exists there. DoWork first walks the selection
 * through the tree nodes with LoadSubContent to add up TotalSize in bytes, then calls MoveFile for
 * each item. MoveFile merges into an existing folder by recursion and calls
 * ShowFileExistedPromptDialog or ShowFolderExistedDialog, which block the worker while a modal
 * window runs on the UI thread. The user's choices and their apply-to-all flags are shared fields,
 * so a remembered choice carries over to every later conflict in the same run. RunWorkerCompleted
 * turns failure codes into a warning, tops up progress and reports through RefreshUI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using log4net;
using Elvidor.Helper;
using Elvidor.Phone;
using Elvidor.Statis;
using Elvidor.View;

namespace Elvidor.PhoneManagementCenter.Internel
{
    class FileMoveViewModel : FileOperationViewModelBase
    {
        private const string CONNECTION_LOST = "CONNECTION_LOST";
        private const string INSUFFICIENT_STORAGE = "INSUFFICIENT_STORAGE";

        private ILog _logger = LogManager.GetLogger("PhoneManagementCenter");

        /// <summary>
        /// 移动文件出错时的提示前缀
        /// </summary>
        private string _sExecuteFailedTip = "移动文件失败：";

        private BackgroundWorker _executeBkgWorker;
        private List<FileItem> _fileItems;
        private string _romoteDirectory;
        private string _inportFailedResult = "";
        private string _warningTip = "";
        /// <summary>
        /// Tree node whose Children are searched by name to find the nodes that match the selected
        /// folders, both when counting sizes and when merging.
        /// </summary>
        private TreeNoteItem _treeNoteItem;
        /// <summary>
        /// 用于判断文件名的操作状态，若文件夹有文件同名，用户设置当前操作与之后的操作一致，则赋值为true
        /// </summary>
        private bool _IsExecutSameOperation = false;
        /// <summary>
        /// 现有文件夹的操作状态
        /// </summary>
        private Elvidor.View.FolderCopyOperation _existFolderOperation;
        /// <summary>
        /// 用于判断文件夹同名的操作状态，若文件夹有文件夹的同名，用户设置当前操作与之后的操作一致，则赋值为true
        /// </summary>
        private bool _IsExecutSameFolderCopyOperation = false;
        
        /// <summary>
        /// 现有文件名的操作状态
        /// </summary>
        private Elvidor.View.CopyOperation _existFileOperation = Elvidor.View.CopyOperation.CancelCopy;

        public FileMoveViewModel(string windowTitleText, string windowContentText, List<FileItem> fileList, TreeNoteItem treeNoteItem ,string romoteDirectory) :
            base(windowTitleText, windowContentText)
        {
            // The list is copied, so later changes to the caller's list do not affect this run.
            _fileItems = new List<FileItem>(fileList) ;
            _romoteDirectory = romoteDirectory;
            _treeNoteItem = treeNoteItem;
            _executeBkgWorker = new BackgroundWorker();
            _executeBkgWorker.DoWork += new DoWorkEventHandler(_executeBkgWorker_DoWork);
            _executeBkgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_executeBkgWorker_RunWorkerCompleted);
            _executeBkgWorker.WorkerSupportsCancellation = true;
        }

        void _executeBkgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                

                // Cancelling here only stops the size count; the move loop below still runs, and
                // MoveFile checks the flag itself before it touches each item.
                foreach (var item in _fileItems)
                {
                    if (_executeBkgWorker.CancellationPending)
                    {
                       
                        break;
                    }
                    LoadSubContent(item, _treeNoteItem);
                   
                }
                // This loop runs after every size is known, so progress is measured against the
                // full byte total.
                foreach (var item in _fileItems)
                {
                    MoveFile(item , _treeNoteItem ,  _romoteDirectory , e);
                }



            }
            catch (Exception ex)
            {
                _logger.Error("(_executeBkgWorker_DoWork). Error : " + ex.Message);
                _warningTip = _sExecuteFailedTip + "遇到未知错误";
                if (!DispatchedException.RethrowInGui(ex, null))
                    throw;

            }
        }
        void _executeBkgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // An earlier warning, from DoWork's exception handler or a failed move, takes
                // priority; only when there is none are the connection state and the failure code
                // turned into a message.
                if (_warningTip == "")
                {
                    if (PhoneModuleInterface.GetOpenedConnection() == null
                        || PhoneModuleInterface.ConnectionManager == null)
                    {
                        _inportFailedResult = CONNECTION_LOST;
                    }
                    if (_inportFailedResult == INSUFFICIENT_STORAGE)
                    {
                        _warningTip = "SD卡检测失败或存储空间不足，请清理后再操作。";
                        _isExecuteComplated = false;
                    }
                    else if (_inportFailedResult == CONNECTION_LOST)
                    {
                        _warningTip = "手机连接已断开，请重新连接后再操作。";
                        _isExecuteComplated = false;
                    }
                }

                // When no warning was produced the bar is forced to full, which covers any gap
                // between the bytes counted in TotalSize and those added in MoveFile.
                if (_warningTip == "" && ProceedSize < TotalSize)
                {
                    ProceedSize = TotalSize;
                }

                RefreshUI(_isExecuteComplated, _warningTip);
            }
            catch (Exception ex)
            {
                // A failure while finishing still reports an unsuccessful result to the caller
                // first; the exception is then rethrown only when RethrowInGui returns false.
                RefreshUI(false, _sExecuteFailedTip + "遇到未知错误");
                if (!DispatchedException.RethrowInGui(ex, null))
                    throw;
            }
        }

        /// <summary>
        /// 移动文件
        /// </summary>
        /// <param name="file">移动的文件</param>
        /// <param name="parentTreeNoteItem">当前treeview选中的节点</param>
        /// <param name="romoteDir">移动文件的目标目录</param>
        /// <param name="e">后台操作的参数</param>
        private void MoveFile(FileItem file, TreeNoteItem parentTreeNoteItem, string romoteDir, DoWorkEventArgs e)
        {
            // A null node leaves no tree level in which to look up folders to merge, so the item
            // is not moved.
            if (parentTreeNoteItem == null)
            {
                return;
            }


            string newRomoteDir = romoteDir;
            // Example: romoteDir "/sdcard/Music" and file "a.mp3" give "/sdcard/Music/a.mp3"; a
            // directory that already ends in a slash is used as it is.
            if (!newRomoteDir.EndsWith("/"))
            {
                newRomoteDir += "/";
            }

            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            // A lost connection returns without a warning; RunWorkerCompleted finds the loss
            // afterwards and sets the message.
            if (connection == null || connectionManager == null)
            {
                return;
            }
            if (_executeBkgWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            bool isExist = false;
            int fileLength = 0;
            string fileDestFullName = newRomoteDir + file.Name;

            // If the state query fails, the conflict checks are skipped and a statistic is logged,
            // and the move is still tried under the original name.
            if (connection.FsGetFileState(newRomoteDir + file.Name, out isExist, out fileLength))
            {
                if (isExist)
                {
                    //若目标路径已存在同名文件夹
                    if (file.IsDirectory)
                    {
                        // Blocks until the user answers, unless a folder choice was already
                        // remembered for this run.
                        ShowFolderExistedDialog(file, parentTreeNoteItem);
                        // CancelExecute may have been called while the dialog was open.
                        if (_executeBkgWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        if (_existFolderOperation == Elvidor.View.FolderCopyOperation.CancelCopy)
                        {
                            return;
                        }
                        // For a merge the existing destination folder is kept and each child of
                        // the source folder is moved into it by recursion, so nested conflicts get
                        // the same prompts.
                        foreach (var item in parentTreeNoteItem.Children)
                        {
                            if (item.FsObject.Name == file.Name)
                            {
                                if (!item.IsFileContentLoaded)
                                {
                                    item.LoadContent();
                                }

                                if (item.SubFileInfoList.Count != 0)
                                {
                                    foreach (var items in item.SubFileInfoList)
                                    {
                                        MoveFile(items, item, fileDestFullName, e);
                                        
                                       
                                    }
                                }
                                // Reloading after the children are moved shows whether anything is
                                // left; the source folder is removed only when it is empty, so
                                // skipped items stay in it.
                                item.SetReLoadContent();
                                item.LoadContent();
                                if (item.SubFileInfoList.Count == 0)
                                {
                                   
                                connection = PhoneModuleInterface.GetOpenedConnection();
                                 connectionManager = PhoneModuleInterface.ConnectionManager;
                                    if (connection == null || connectionManager == null)
                                    {
                                        // Leaves the search loop, and the method then returns, so
                                        // nothing more is done for this folder.
                                        break;
                                    }
                                    string strErrorMsg = "";
                                    connection.FsRemoveFile2(item.FsObject.FullName, item.FsObject.IsDirectory, out strErrorMsg);
                                }
                               
                            }
                        }
                        // Once a folder has been merged, the folder itself is never passed to
                        // FsMoveFile2.
                        return;
                    }
                    //若目标路径已存在同名文件
                    else
                    {
                            //弹出提示框
                            bool isMoveAble = ShowFileExistedPromptDialog(file, newRomoteDir, fileDestFullName, out fileDestFullName);
                            //若返回是取消移动则继续执行检测下个文件是否与目标路径已存在的文件有同名
                            if (isMoveAble == false)
                            {
                                // A skipped file still counts as processed, so the progress bar
                                // keeps moving toward the total.
                                ProceedSize += file.FileSize;
                                return;
                            }
                    }
                }
            }
            else
            {
                Statis.ModuleInterface.Action(15006, 0, 0, "GetFileState failed.", null);
            }
           
            // The connection is fetched again because a dialog may have kept the worker waiting.
            connection = PhoneModuleInterface.GetOpenedConnection();
            connectionManager = PhoneModuleInterface.ConnectionManager;
            if (connection == null || connectionManager == null)
            {
                return;
            }

            // On success the item's size is added to progress; on failure the warning names this
            // file, and any later failure replaces it.
            if (connection.FsMoveFile2(file.FullName, fileDestFullName, file.IsDirectory))
            {
                ProceedSize += file.FileSize;
            }
            else
            {
                _isExecuteComplated = false;
                _warningTip = _sExecuteFailedTip + file.Name;
            }
               
        }

        /// <summary>
        /// 在文件列表遇到文件夹，需要展开文件夹
        /// </summary>
        /// <param name="item">循环到的元素</param>
        /// <param name="treeNoteItem">当前选中的目录元素</param>
        private void LoadSubContent(FileItem item, TreeNoteItem treeNoteItem)
        {
            if (_executeBkgWorker.CancellationPending)
            {
                return;
            }
            //如果循环到的文件是文件夹，并且选中的目录元素的子元素内有与循环到的文件同名的文件夹
            if (item.IsDirectory)
            {
                //如果选中目录的子节点有这个文件夹，若还没有加载其内容，则加载
                foreach (var items in treeNoteItem.Children)
                {
                    // An item matches only on both name and kind; a folder with no matching child
                    // node adds nothing to the total.
                    if (items.FsObject.Name == item.Name && items.FsObject.IsDirectory == item.IsDirectory)
                    {
                        if (!items.IsFileContentLoaded)
                        {
                            // Loading runs on the worker thread and fills SubFileInfoList, which
                            // MoveFile walks again when it merges folders.
                            items.LoadContent();
                        }


                        //递归处理子内容
                        foreach (var fileitem in items.SubFileInfoList)
                        {
                            LoadSubContent(fileitem, items);
                        }
                    }
                }
            }
            else
            {
                // Only files add bytes. Example: a 3 MB file plus a folder holding a 1 MB and a 2
                // MB file add 6 MB to TotalSize.
                TotalSize += item.FileSize;
            }
        }

        /// <summary>
        /// 当操作的文件在远程目录存已存在时，弹出提示框，让用户选择如何处理
        /// </summary>
        /// <param name="file">操作文件</param>
        /// <param name="curRomoteDir">当前终端路径</param>
        /// <param name="romoteFullName">操作路径</param>
        /// <param name="curRomoteFullName">最终的目标路径</param>
        /// <returns>返回是否执行移动操作</returns>
        private bool ShowFileExistedPromptDialog(FileItem file, string curRomoteDir, string romoteFullName, out string curRomoteFullName)
        {

            string fileName = "";
            int fileLength = 0;
            curRomoteFullName = romoteFullName;
            // A lost connection marks the run as CONNECTION_LOST and returns false, so MoveFile
            // counts the file as skipped.
            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            if (connection == null || connectionManager == null)
            {
                _inportFailedResult = CONNECTION_LOST;
                Statis.ModuleInterface.Action(15006,
                    0,
                    0,
                    CONNECTION_LOST,
                    null);
                return false;
            }
            if (_IsExecutSameOperation == false)
            {
                // Dispatcher.Invoke runs the modal window on the UI thread and blocks this worker
                // until it closes; the answer and the apply-to-all flag are stored in shared
                // fields.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    FileExistedPromptWindow fileExistedPromptWindow;
                    fileExistedPromptWindow = new FileExistedPromptWindow(false, WindowType.MoveWindow);
                    fileExistedPromptWindow.Owner = Application.Current.MainWindow;
                    fileExistedPromptWindow.ShowDialog();
                    _existFileOperation = fileExistedPromptWindow.OperationIndex;
                    _IsExecutSameOperation = fileExistedPromptWindow.IsExecuteSameOperation;
                }));
            }

            // Replace deletes the existing destination first, ignoring its error text, and then
            // falls through to return true with the original path.
            if (_existFileOperation == Elvidor.View.CopyOperation.CopyAndReplace)
            {
                string errorMsg = "";
   
                connection = PhoneModuleInterface.GetOpenedConnection();
                connectionManager = PhoneModuleInterface.ConnectionManager;
                if (connection == null || connectionManager == null)
                {
                    _inportFailedResult = CONNECTION_LOST;
                    Statis.ModuleInterface.Action(15006,
                        0,
                        0,
                        CONNECTION_LOST,
                        null);
                    return false;
                }
                if (file.IsDirectory)
                {
                    connection.FsRmDirectoryRecursion(romoteFullName, out errorMsg);
                }
                else
                {
                    connection.FsRmFile(romoteFullName, out errorMsg);
                }
            }
            if (_existFileOperation == Elvidor.View.CopyOperation.CancelCopy)
            {
                return false;
            }
            else if (_existFileOperation == Elvidor.View.CopyOperation.CopyAndRemainBoth)
            {
                // Tries names until one is free. The first pass sees the existing name, so a
                // clashing "a.jpg" in "/sdcard/" becomes "/sdcard/a(1).jpg", then "a(2).jpg" if
                // that one exists too.
                int count = 1;
                while (true)
                {
                    connection = PhoneModuleInterface.GetOpenedConnection();
                    connectionManager = PhoneModuleInterface.ConnectionManager;
                    if (connection == null || connectionManager == null)
                    {
                        _inportFailedResult = CONNECTION_LOST;
                        Statis.ModuleInterface.Action(15006,
                            0,
                            0,
                            CONNECTION_LOST,
                            null);
                        return false;
                    }
                    bool isExist = false;
                    if (connection.FsGetFileState(romoteFullName, out isExist, out fileLength))
                    {
                        if (isExist == false)
                        {
                            break;
                        }
                        else
                        {
                            fileName = "(" + count.ToString() + ")";

                            romoteFullName = curRomoteDir + Path.GetFileNameWithoutExtension(PathHelper.RemoveInvalidPathChars(file.Name)) + fileName + Path.GetExtension(PathHelper.RemoveInvalidPathChars(file.Name));
                        }
                    }
                    else
                    {
                        Statis.ModuleInterface.Action(15006,
                            0,
                            0,
                            "GetFileState failed.",
                            null);
                        // If a state query fails the loop stops, and the last name tried is used
                        // without further checks.
                        break;
                    }
                    count++;
                }


            }

            // For Replace this is the original path; for RemainBoth it is the first free name
            // found.
            curRomoteFullName = romoteFullName;

            return true;
        }


        /// <summary>
        /// 当操作的文件夹在远程目录文件夹已存在时，弹出提示框，让用户选择如何处理
        /// </summary>
        /// <param name="item">操作文件夹</param>
        private void ShowFolderExistedDialog(FileItem item, TreeNoteItem treeNoteItem)
        {
            // The window is shown only while no choice has been remembered; otherwise the previous
            // _existFolderOperation is reused.
            if (_IsExecutSameFolderCopyOperation == false)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    FolderExistedPromptWindow folderExistedPromptWindow = new FolderExistedPromptWindow( WindowType.MoveWindow);
                    folderExistedPromptWindow.Owner = Application.Current.MainWindow;


                    folderExistedPromptWindow.ShowDialog();

                    _existFolderOperation = folderExistedPromptWindow.OperationIndex;
                    _IsExecutSameFolderCopyOperation = folderExistedPromptWindow.IsExecuteSameOperation;
                }));
            }
        }

        /// <summary>
        /// 刷新界面
        /// </summary>
        /// <param name="isExecuteSucceed">执行结果转态</param>
        /// <param name="warning">warning 提示信息</param>
        void RefreshUI(bool isExecuteSucceed, string warning)
        {
            //执行完毕。
            if (ExecuteCompleted != null)
            {
                // With no subscriber the result is dropped.
                ExecuteCompleted(isExecuteSucceed, warning);
            }

        }

        #region IFileOperationViewModel members

        /// <summary>
        /// The flag is cleared at once; the worker notices the request only at the checks in
        /// MoveFile and LoadSubContent, so a move already sent to the phone runs to its end.
        /// </summary>
        public override void CancelExecute()
        {
            if (_executeBkgWorker.IsBusy)
            {
                _executeBkgWorker.CancelAsync();
            }
            _isExecuteComplated = false;
        }

        /// <summary>
        /// BackgroundWorker throws if this is called while a run is still busy.
        /// </summary>
        public override void Execute()
        {
            _executeBkgWorker.RunWorkerAsync();
        }

        #endregion
    }
}
