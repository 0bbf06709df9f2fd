/*
 * Exports phone files chosen by the user into a folder on the PC in two background phases. The
 * first worker walks the selected items and their tree nodes, loads folder contents that are not
 * loaded yet, and adds file sizes to TotalSize. When it finishes, a free-space check on the target
 * drive decides whether the second worker starts. That worker recreates folders and pulls each
 * file over the open phone connection, asking on the UI thread what to do when a name already
 * exists. It records the first failure in _exportFailedResult, and its completion handler turns
 * that value into a warning for ExecuteCompleted and, on success, passes the written paths to the
 * callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

using Elvidor.Phone;
using Elvidor.View;
using log4net;
using Elvidor.Helper;
using System.IO;

namespace Elvidor.PhoneManagementCenter.Internel
{
    using Directory = System.IO.Directory;
    /// <summary>
    /// 预加载需要导出的文件所占空间
    /// </summary>
    class FileExportViewModel:FileOperationViewModelBase
    {
        /// <summary>
        /// Phase one: runs LoadSubContent over the selection to total the sizes, and its completion
        /// handler starts _fileExportBkgWorker.
        /// </summary>
        private BackgroundWorker _preExportBkgWorker = null;
        /// <summary>
        /// Phase two: walks the same selection through Exporting and pulls the files from the
        /// phone.
        /// </summary>
        private BackgroundWorker _fileExportBkgWorker = null;
        /// <summary>
        /// A separate list filled in the constructor, so the caller's list can change without
        /// changing what is exported; the FileItem objects themselves are shared.
        /// </summary>
        private List<FileItem> _selectedFileItems = new List<FileItem>();
        private List<TreeNoteItem> _selectedTreeItems = new List<TreeNoteItem>();
        private string _localPath;
        /// <summary>
        /// Built once and handed to both workers; it carries the selection, the root tree node and
        /// the destination folder.
        /// </summary>
        private FileExpandBkgWorkerArgument _workerArgument = null;
        /// <summary>
        /// 执行完成事件
        /// </summary>
        private event Action<List<string>> _executeComplatedCallBack;
        ILog _logger = LogManager.GetLogger("PhoneManagementCenter");

        #region SDCard连接错误信息，特定的常量
        /// <summary>
        /// These two values are markers stored in _exportFailedResult and mapped to fixed messages
        /// on completion; any other non-empty value is shown to the user as it is.
        /// </summary>
        private const string CONNECTION_LOST = "CONNECTION_LOST";
        private const string INSUFFICIENT_STORAGE = "INSUFFICIENT_STORAGE";
        /// <summary>
        /// An empty string means no failure so far; the pull-failure path writes only while it is
        /// empty, but the two markers overwrite whatever is there.
        /// </summary>
        private string _exportFailedResult = "";
        #endregion


        /// <summary>
        /// Local full paths of the files that were pulled successfully; it is handed to the
        /// completion callback only when the whole run counts as complete.
        /// </summary>
        private List<string> _exportSucceedFileFullNameList = new List<string>();





        /// <summary>
        /// The arguments come in as object and are cast with as: argument1 must be a
        /// List&lt;FileItem&gt; because it is enumerated, argument2 is the tree node whose Children
        /// hold the selected folders, and argument3 is the destination folder on the PC.
        /// </summary>
        public FileExportViewModel(string windowTitleText, string windowContentText, object argument1, object argument2,
                                       object argument3, Action<List<string>> executeComplatedCallAction = null)
            : base(windowTitleText, windowContentText)
        {
            List<FileItem> selectedFileItems = argument1 as List<FileItem>;
            TreeNoteItem treeNoteItem = argument2 as TreeNoteItem;
            this._localPath = argument3 as string;

            foreach (FileItem fileItem in selectedFileItems)
            {
                _selectedFileItems.Add(fileItem);
            }
            this._executeComplatedCallBack = executeComplatedCallAction;


            // Both workers set WorkerSupportsCancellation because CancelExecute calls CancelAsync,
            // which throws InvalidOperationException on a worker that does not support
            // cancellation.
            _preExportBkgWorker = new BackgroundWorker();
            _preExportBkgWorker.DoWork += new DoWorkEventHandler(_preExportBkgWorker_DoWork);
            _preExportBkgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_preExportBkgWorker_RunWorkerCompleted);
            _preExportBkgWorker.WorkerSupportsCancellation = true;


            _fileExportBkgWorker = new BackgroundWorker();
            _fileExportBkgWorker.DoWork += new DoWorkEventHandler(_fileExpordBkgWorker_DoWork);
            _fileExportBkgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_fileExpordBkgWorker_RunWorkerCompleted);
            _fileExportBkgWorker.WorkerSupportsCancellation = true;


            _workerArgument = new FileExpandBkgWorkerArgument(_selectedFileItems, treeNoteItem, _localPath);
        }

    


        /// <summary>
        /// Runs after the size pass and checks free space for the full TotalSize before any copying
        /// starts; if space is short, nothing is exported and the run ends with a warning. After a
        /// cancel, it ends with an empty warning.
        /// </summary>
        void _preExportBkgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled)
                {
                    if (AccquireContentSize(this.TotalSize))
                    {
                        this._fileExportBkgWorker.RunWorkerAsync(_workerArgument);
                    }
                    else
                    {
                        RefreshUI(false, "PC磁盘空间不足，请清理后在操作");
                    }
                }
                else
                {
                    RefreshUI(false, "");
                }
            }
            catch (Exception ex)
            {
                RefreshUI(false, "导出文件失败：遇到未知错误");
                _logger.Error("_preExportBkgWorker_RunWorkerCompleted execute failed. Error:" + ex.Message);
                // The exception is rethrown here only when DispatchedException.RethrowInGui
                // returns false.
                if (!DispatchedException.RethrowInGui(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Cancellation is checked between top-level items and also inside LoadSubContent, but only
        /// this loop sets e.Cancel so the completion handler can see it.
        /// </summary>
        void _preExportBkgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                FileExpandBkgWorkerArgument argument = e.Argument as FileExpandBkgWorkerArgument;
                List<FileItem> selectedFileItems = argument.SelectedFileItems;
                TreeNoteItem treeNoteItem = argument.TreeNoteItem;

                foreach (FileItem item in selectedFileItems)
                {
                    if (_preExportBkgWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    LoadSubContent(item, treeNoteItem);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("_preExportBkgWorker_DoWork execute failed. Error:" + ex.Message);
                if (!DispatchedException.RethrowInGui(ex))
                {
                    throw;
                }

            }
        }

        /// <summary>
        /// Decides the final outcome. The connection is checked again first, so a dropped phone
        /// replaces any earlier reason, even low disk space. Cancellation is not read from e here;
        /// CancelExecute has already cleared _isExecuteComplated, which suppresses the callback.
        /// </summary>
        void _fileExpordBkgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
                IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
                if (connection == null || connectionManager == null)
                {
                    _exportFailedResult = CONNECTION_LOST;
                }

                string warningTip = "";
                if (_exportFailedResult == INSUFFICIENT_STORAGE)
                {
                    warningTip = "本地磁盘空间不足，请清理后再操作。";
                    _logger.Error("RunWorkerCompleted , export file failed:: 本地磁盘空间不足，请清理后再操作。");
                    this._isExecuteComplated = false;
                }
                else if (_exportFailedResult == CONNECTION_LOST)
                {
                    warningTip = "手机连接已断开，请重新连接后再操作。";
                    _logger.Error("RunWorkerCompleted , export file failed: 手机连接已断开，请重新连接后再操作。");
                    this._isExecuteComplated = false;
                }
                else if (!string.IsNullOrEmpty(_exportFailedResult))
                {
                    warningTip = _exportFailedResult;
                    _logger.Error("RunWorkerCompleted , export file failed: " + _exportFailedResult);
                    this._isExecuteComplated = false;
                }

                // Every branch raises ExecuteCompleted, but the success callback fires only when
                // no step cleared _isExecuteComplated.
                RefreshUI(this._isExecuteComplated, warningTip);
                if (_isExecuteComplated && _executeComplatedCallBack != null)
                {
                    _executeComplatedCallBack(this._exportSucceedFileFullNameList);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("_fileExpordBkgWorker_RunWorkerCompleted execute failed. Error:" + ex.Message);
                if (!DispatchedException.RethrowInGui(ex))
                {
                    throw;
                }
            }
        }



        /// <summary>
        /// Raises ExecuteCompleted only when something is subscribed, so a view with no handler
        /// gets no result.
        /// </summary>
        private void RefreshUI(bool isExecuteComplated, string warningTip)
        {
            if (this.ExecuteCompleted != null)
            {
                this.ExecuteCompleted(isExecuteComplated,warningTip);
            }
        }

        /// <summary>
        /// Bytes done by files that already finished; GetFileCallback adds the current file's
        /// progress on top of it.
        /// </summary>
        private long _finishedSize = 0;
        /// <summary>
        /// Any exception from Exporting stops the rest of the selection, and its message replaces
        /// whatever failure was stored before.
        /// </summary>
        void _fileExpordBkgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                FileExpandBkgWorkerArgument argument = e.Argument as FileExpandBkgWorkerArgument;
                List<FileItem> selectedFileItems = argument.SelectedFileItems;
                TreeNoteItem treeNoteItem = argument.TreeNoteItem;
                String localPathOnPc = argument.LocalPathOnPc;

                foreach (FileItem item in selectedFileItems)
                {
                    if (_fileExportBkgWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    Exporting(item, treeNoteItem, localPathOnPc, e);
                }
            }
            catch (Exception ex)
            {
                // Set before the rethrow decision so that the completion handler still shows a
                // generic failure if the exception is swallowed.
                _exportFailedResult = "导出文件失败：遇到未知错误";

                _logger.Error("_fileExpordBkgWorker_DoWork execute failed. Error:" + ex.Message);
                if (!DispatchedException.RethrowInGui(ex))
                {
                    throw;
                }
            }
        }
        #region dowork 子线程要在UI上弹出窗口 FileCopyMoveViewModel的命名参考
        // 覆盖文件
        private Elvidor.View.CopyOperation _existFileOperation;             //如果同名文件名存在后的操作
        /// <summary>
        /// When true, the last answer to the file-exists prompt is reused and no prompt is shown
        /// again; it comes from the prompt's apply-to-all option.
        /// </summary>
        private bool _IsExecutSameOperation;                                //是否应用于所有文件的操作

        // 覆盖文件夹
        private Elvidor.View.FolderCopyOperation _existFolderOperation;
        /// <summary>
        /// Same apply-to-all flag for the folder-exists prompt, paired with _existFolderOperation.
        /// </summary>
        private bool _IsExecutSameFolderCopyOperation;
        #endregion


        /// <summary>
        /// Recursive. A folder is created or confirmed on the PC and then its children are exported
        /// into it. A file is checked for disk space, has its name cleaned and checked, has name
        /// clashes resolved, and is then pulled from the phone.
        /// </summary>
        private void Exporting(FileItem item, TreeNoteItem treeNoteItem, string localPathOnPc, DoWorkEventArgs e)
        {
            if (_fileExportBkgWorker.CancellationPending)
            {
                e.Cancel = true;

                return;
            }

            // The recursive call passes localPathOnPc + item.Name with no trailing separator, so
            // this step adds one before names are appended.
            if (!localPathOnPc.EndsWith(@"\"))
            {
                localPathOnPc += @"\";
            }

            if (item.IsDirectory)
            {
                if (!Directory.Exists(localPathOnPc + item.Name))
                {
                    // An illegal folder name skips that folder and everything under it, and no
                    // failure is recorded.
                    if (!CheckNewNameLegitimacy(item.Name))
                    {
                        return;
                    }

                    try
                    {
                        Directory.CreateDirectory(localPathOnPc + item.Name);
                    }
                    catch (Exception ex)
                    {
                        // A failed CreateDirectory is only logged, and the walk still goes on into
                        // the folder's children.
                        _logger.Error("CreateDirectory failed.  Error = " + ex.Message);
                    }
                }
                else
                {
                    // Dispatcher.Invoke blocks this worker until the dialog closes, because WPF
                    // windows must be created on the UI thread and the answer is needed before
                    // going on.
                    if (_IsExecutSameFolderCopyOperation == false)
                    {                        
                        System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            
                            FolderExistedPromptWindow folderExistedPromptWindow = new FolderExistedPromptWindow(WindowType.CopyWindow);
                            folderExistedPromptWindow.Owner = Application.Current.MainWindow;
                            folderExistedPromptWindow.ShowDialog();
                            _existFolderOperation = folderExistedPromptWindow.OperationIndex;
                            _IsExecutSameFolderCopyOperation = folderExistedPromptWindow.IsExecuteSameOperation;
                        }));
                    }

                    // CancelCopy skips only this folder and its contents; any other choice goes on
                    // into the existing folder.
                    if (_existFolderOperation == FolderCopyOperation.CancelCopy)
                    {
                        return;
                    }

                }

                // The child node is found by matching FullName; its SubFileInfoList was filled
                // during the size pass. If no child matches, nothing under this folder is
                // exported.
                foreach (TreeNoteItem node in treeNoteItem.Children)
                {
                    if (node.FsObject.FullName == item.FullName)
                    {
                        foreach (FileItem subItem in node.SubFileInfoList)
                        {
                            Exporting(subItem, node, localPathOnPc + item.Name, e);
                        }
                    }
                }
            }
            else
            {
                // Checks free space again before each file, against the bytes still to come; for
                // example, TotalSize 3 GB with ProceedSize 1 GB asks for 2 GB on top of the 1 GB
                // reserve.
                if (!AccquireContentSize(this.TotalSize - ProceedSize))
                {
                    _exportFailedResult = INSUFFICIENT_STORAGE;
                    Elvidor.Statis.ModuleInterface.Action(15004, 0, 0, INSUFFICIENT_STORAGE, null);

                    return;
                }

                string newName = PathHelper.RemoveInvalidPathChars(item.Name);
                newName = PathHelper.RemoveInvaliFileNameChars(item.Name);
                newName = newName.Replace("|", ""); // ADB上传下载时会将竖线替换成 "ǀ"，所以要事先将其替除

                string fullName = localPathOnPc + newName;

                _logger.Info("====> fullName : " + fullName);

                string fileNameAppend = "";

                // windows不允许创建con,com1,lpt1,这样的文件以及含有特殊字符的文件
                String fileName = Path.GetFileNameWithoutExtension(fullName);
                // Only the extensionless part is compared, so both "con" and "CON.txt" are skipped
                // without any failure being recorded.
                if(fileName.Equals("con",StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("com1", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("lpt1", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!CheckNewNameLegitimacy(newName))
                {
                    Elvidor.Statis.ModuleInterface.Action(15004, 0, 0, "illegal file name", null);
                    return;
                }

                // The folder prompt and the file prompt keep separate answers, so an apply-to-all
                // choice for folders does not answer file clashes.
                if (File.Exists(fullName))
                {
                    if (_IsExecutSameOperation == false)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                             FileExistedPromptWindow fileExistedPromptWindow = new FileExistedPromptWindow(false, WindowType.CopyWindow);
                            fileExistedPromptWindow.Owner = Application.Current.MainWindow;
                            fileExistedPromptWindow.ShowDialog();
                            _existFileOperation = fileExistedPromptWindow.OperationIndex;
                            _IsExecutSameOperation = fileExistedPromptWindow.IsExecuteSameOperation;
                        }));
                    }

                    // If the delete fails it is only logged, and the pull still goes to the same
                    // path.
                    if (_existFileOperation == CopyOperation.CopyAndReplace)
                    {
                        try
                        {
                            File.Delete(fullName);                            
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("(Exporting) file delete Error." + ex.Message);
                        }
                    }

                    if (_existFileOperation == CopyOperation.CancelCopy)
                    {
                        return;
                    }
                    // Counts up until the name is free; for example, with "a.jpg" and "a(1).jpg"
                    // present, the file is saved as "a(2).jpg".
                    if (_existFileOperation == CopyOperation.CopyAndRemainBoth)
                    {
                        int i = 1;
                        while (true)
                        {
                            if (File.Exists(fullName) == false)
                            {
                                break;
                            }
                            fileNameAppend = "(" + i.ToString() + ")";
                            fullName = localPathOnPc + Path.GetFileNameWithoutExtension(newName) + fileNameAppend + Path.GetExtension(PathHelper.RemoveInvalidPathChars(newName));
                            i++;
                        }
                    }

                }
    


                // The connection is looked up for each file; when it is gone, this file is skipped
                // with the marker set, and the next items check again.
                IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
                IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
                if (connection == null || connectionManager == null)
                {
                    _exportFailedResult = CONNECTION_LOST;
                    Elvidor.Statis.ModuleInterface.Action(15004, 0, 0, CONNECTION_LOST, null);

                    return;
                }
                string errorString = "";
                // Pulls the phone path item.FullName to fullName; GetFileCallback reports
                // progress, and it returns false once cancellation is pending.
                bool isSuccess = connection.FsPullFile(fullName, item.FullName, GetFileCallback, out errorString);

                // After a cancel, the file is not added to the success list even if the pull
                // returned true.
                if (_fileExportBkgWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                if (isSuccess)
                {
                    // Moves the progress base to the bytes actually reported, so the next file's
                    // progress starts from here.
                    _finishedSize = ProceedSize;
                    _exportSucceedFileFullNameList.Add(fullName);
                }
                else
                {
                    this._isExecuteComplated = false;
                    if (string.IsNullOrEmpty(_exportFailedResult))
                    {
                        _exportFailedResult = "导出文件失败：" + errorString;
                    }
                }

                try
                {
                    // The statistics entry uses the extension, or the whole file name when there
                    // is none; any exception in this reporting is ignored so it cannot change the
                    // export result.
                    string suffix = Path.GetExtension(PathHelper.RemoveInvalidPathChars(fullName));
                    if (String.IsNullOrEmpty(suffix))
                    {
                        suffix = item.Name;
                    }
                    Elvidor.Statis.ModuleInterface.Action(15004, 0, 0, isSuccess ? "OK" : errorString, suffix);
                }
                catch (Exception)
                {

                }
                
            }

            
        }



        /// <summary>
        /// Total progress is the finished base plus this file's current count, e.g. _finishedSize
        /// 1000 and current 250 give ProceedSize 1250.
        /// </summary>
        private bool GetFileCallback(long totoal, long current, bool bConnectionOpened)
        {
            long total = _finishedSize;
            total += current;
            ProceedSize = total;//安卓工具算出来的值大于文件实际的大小，如 文件总大小为707627 一共发出去700160。

            if (_fileExportBkgWorker.CancellationPending)
                return false;

            return true;
        }

        /// <summary>
        /// 检验文件名的合法性
        /// </summary>
        /// <param name="name">文件名</param>
        /// <returns>true表示合法，false表示不合法</returns>
        bool CheckNewNameLegitimacy(string name)
        {
            // A name is illegal if it is blank, contains any of the listed characters, or ends
            // with a dot; for example, "photo." is rejected.
            bool nameIsLegitimate = true;

            if (string.IsNullOrWhiteSpace(name))
            {
                nameIsLegitimate = false;
            }
            // Windows 不允许这些字符和以点结尾的名字；以点开头、含单引号或分号的名字是合法的
            if (name.IndexOfAny(new Char[] { '?', '/', '\\', '<', '>', ':', '*', '"', '|' }) >= 0
                || name == "")
            {
                nameIsLegitimate = false;
            }

            if (name.EndsWith("."))
            {
                nameIsLegitimate = false;
            }
            return nameIsLegitimate;
        }

        /// <summary>
        /// 加载下级目录的信息
        /// </summary>
        /// <param name="item"></param>
        /// <param name="treeNoteItem"></param>
        private void LoadSubContent(FileItem item, TreeNoteItem treeNoteItem)
        {
            // Returns without any flag; the calling loop in _preExportBkgWorker_DoWork is what
            // reports the cancel.
            if (_preExportBkgWorker.CancellationPending)
            {
                return;
            }

            if (item.IsDirectory)
            {
                foreach (TreeNoteItem node in treeNoteItem.Children)
                {
                    // The child node is matched by reference to the FileItem here, while Exporting
                    // matches by FullName.
                    if (node.FsObject == item)
                    {
                        if (node.IsFileContentLoaded == false)
                        {
                            // Loads the folder's listing on this worker thread, only when it is
                            // not loaded yet, so the export phase can walk SubFileInfoList.
                            node.LoadContent();
                        }

                        foreach (FileItem subItem in node.SubFileInfoList)
                        {
                            LoadSubContent(subItem, node);
                        }
                    }
                }
            }
            else
            {
                // Only files add to TotalSize; folders add only through the files inside them.
                TotalSize += item.FileSize;
            }
        }

        /// <summary>
        /// Takes the drive root from the text up to the first backslash, e.g. "D:\Export" gives
        /// "D:\". With 5 GB free, the check passes when the size is under 4 GB, because 1 GB is
        /// always kept back. If the drive is missing or not ready, the space stays 0 and the check
        /// fails.
        /// </summary>
        private bool AccquireContentSize(long remainingContentSize)
        {
            string localPath = this._localPath;
            String localDriveName = localPath.Substring(0, localPath.IndexOf(@"\")+1);


            DriveInfo[] drives = DriveInfo.GetDrives();
            long availableSpace = 0;
            foreach (DriveInfo drive in drives)
            {
                if (drive.IsReady 
                    && string.Compare(drive.Name, localDriveName, true) == 0)
                {
                    availableSpace = drive.AvailableFreeSpace;
                    break;
                }
            }

            return (availableSpace > 1 * 1024 * 1024 * 1024) && (availableSpace - 1 * 1024 * 1024 * 1024 > remainingContentSize);
        }





        #region IFileExportViewModel 成员

        /// <summary>
        /// Asks whichever phase is running to stop and marks the run as not complete, so the
        /// success callback cannot fire afterwards.
        /// </summary>
        public override void CancelExecute()
        {
            // 如果后台正在预加载文件大小
            if (_preExportBkgWorker.IsBusy)
            {
                _preExportBkgWorker.CancelAsync();
            }

            // 如果后台正在下载文件
            if (_fileExportBkgWorker.IsBusy)
            {
                _fileExportBkgWorker.CancelAsync();
            }
            this._isExecuteComplated = false;
        }


        /// <summary>
        /// Starts phase one only; phase two is started from its completion handler. RunWorkerAsync
        /// throws InvalidOperationException if the worker is still busy.
        /// </summary>
        public override void Execute()
        {
            this._preExportBkgWorker.RunWorkerAsync(_workerArgument);
        }


        #endregion
    }
    /// <summary>
    /// 预加载文件的后台线程的参数属性
    /// </summary>
    public class FileExpandBkgWorkerArgument
    {
        /// <summary>
        /// Set only by the constructor, so both workers read the same values.
        /// </summary>
        public TreeNoteItem TreeNoteItem
        {
            get;
            private set;
        }
        public List<FileItem> SelectedFileItems
        {
            get;
            private set;
        }
        public String LocalPathOnPc
        {
            get;
            private set;
        }
        /// <summary>
        /// Stores the references it is given, so the workers read the view model's own list and the
        /// caller's tree node.
        /// </summary>
        public FileExpandBkgWorkerArgument(List<FileItem> selectedFileItems, TreeNoteItem treeNoteItem, String localPath)
        {
            this.SelectedFileItems = selectedFileItems;
            this.LocalPathOnPc = localPath;
            this.TreeNoteItem = treeNoteItem;
        }
    }
}
