/*
 * Deletes a list of phone files and folders on a BackgroundWorker thread and reports the outcome
 * through ExecuteCompleted. The constructor wires up the worker and hands the caller a list that
 * fills with each item that is deleted. Execute starts DoWork, which deletes the items one at a
 * time, counts progress in items and keeps the text of the latest failure. RunWorkerCompleted then
 * checks the connection, tops up progress and raises the callback. CancelExecute only asks the
 * worker to stop, and DoWork sees that request before it starts the next item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using log4net;
using Elvidor.Helper;
using Elvidor.Phone;
using Elvidor.Statis;

namespace Elvidor.PhoneManagementCenter.Internel
{
    class FileDeleteViewModel : FileOperationViewModelBase
    {
        private const string CONNECTION_LOST = "CONNECTION_LOST";
        private const string INSUFFICIENT_STORAGE = "INSUFFICIENT_STORAGE";
        private BackgroundWorker _executeBkgWorker;
        private List<FileItem> _fileItems;



        /// <summary>
        /// 删除成功的文件列表
        /// </summary>
        private List<FileItem> _deleteSucceedFileList;

        private string _inportFailedResult = "";
        private string _warningTip = "";
        /// <summary>
        /// Once any delete reports a permission error, this flag stays set, and that item and every
        /// later one go through FsRemoveFile2 instead of the plain delete calls.
        /// </summary>
        private bool _isPermissionDenied = false;

        public FileDeleteViewModel(string windowTitleText, string windowContentText, List<FileItem> fileList, out List<FileItem> deleteSucceedFileList) 
            : base(windowTitleText, windowContentText)
        {
            _fileItems = fileList;

            // Progress is counted in items, not bytes: each successful delete adds one to
            // ProceedSize, so three selected entries give a total of 3.
            TotalSize = fileList.Count;
            
            deleteSucceedFileList = new List<FileItem>();

            // The field and the out parameter are the same list object, so the caller sees every
            // item that DoWork adds, even before the callback runs.
            _deleteSucceedFileList = deleteSucceedFileList;
            //初始化后台操作，这个操作会通过连接池的连接对手机进行文件管理的操作
            _executeBkgWorker = new BackgroundWorker();
            _executeBkgWorker.DoWork += new DoWorkEventHandler(_executeBkgWorker_DoWork);
            _executeBkgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_executeBkgWorker_RunWorkerCompleted);
            _executeBkgWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// 操作完后台操作才开始，这个操作主要是检查执行结果，若执行完成调用回调函数
        /// </summary>
        /// <param name="sender">传进来的对象</param>
        /// <param name="e">传进来的参数</param>
        void _executeBkgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // When DoWork loses the connection it only logs a statistic and returns, so the loss
            // is found here and turned into a warning.
            if (PhoneModuleInterface.GetOpenedConnection() == null
                || PhoneModuleInterface.ConnectionManager == null)
            {
                _inportFailedResult = CONNECTION_LOST;
                _warningTip = "手机连接已断开，请重新连接后再操作。";
                _isExecuteComplated = false;
            }

            // The bar is filled whenever the connection is still present, so a run where some
            // items failed or that was cancelled also shows full progress; such an outcome shows
            // only through the flag and the warning.
            if (_inportFailedResult == "" && ProceedSize < TotalSize)
            {
                ProceedSize = TotalSize;
            }


            if (ExecuteCompleted != null)
            {
                ExecuteCompleted(_isExecuteComplated, _warningTip);
            }
        }

        /// <summary>
        /// 这个方法会经常用到，由删除按钮弹出对话框后进入子线程处理手机文件管理的操作，完成后执行回调函数执行完成
        /// </summary>
        /// <param name="sender">传进来的对象</param>
        /// <param name="e">传进来的参数</param>
        void _executeBkgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                string fileRomoteFullName;
                IPhoneConnection connection;
                IConnectionManager connectionManager;
                string resultInfo;
                
                foreach (var item in _fileItems)
                {
                    // Cancellation is checked only between items, so a delete already sent to the
                    // phone runs to its end.
                    if (_executeBkgWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    connection = PhoneModuleInterface.GetOpenedConnection();
                    connectionManager = PhoneModuleInterface.ConnectionManager;
                    if (connection == null || connectionManager == null)
                    {
                        Statis.ModuleInterface.Action(15005,
                            0,
                            0,
                            "Connencttion_Lost",
                            null);
                        return;
                    }
                    bool deleteSucceed = false;
                    const string PERMISSION_DENIED = "Permission denied";

                    fileRomoteFullName = item.FullName;

                    if (!_isPermissionDenied)
                    {
                        if (item.IsDirectory)
                        {
                            deleteSucceed = connection.FsRmDirectoryRecursion(fileRomoteFullName, out resultInfo);
                        }
                        else
                        {
                            deleteSucceed = connection.FsRmFile(fileRomoteFullName, out resultInfo);
                        }
                        if (!String.IsNullOrEmpty(resultInfo) && resultInfo.Contains(PERMISSION_DENIED))
                        {
                            _isPermissionDenied = true;
                        }
                    }
                    else
                    {
                        resultInfo = "";
                    }
                    // For the first denied item both blocks run: the plain delete sets the flag,
                    // then this block retries the same item and its result replaces the first one.
                    if (_isPermissionDenied)
                    {
                        resultInfo = "";
                        connection = PhoneModuleInterface.GetOpenedConnection();
                        connectionManager = PhoneModuleInterface.ConnectionManager;
                        if (connection == null || connectionManager == null)
                        {
                            Statis.ModuleInterface.Action(15005,
                                0,
                                0,
                                "Connencttion_Lost",
                                null);
                            return;
                        }
                        deleteSucceed = connection.FsRemoveFile2(fileRomoteFullName, item.IsDirectory, out resultInfo);
                    }
                    if (deleteSucceed)
                    {
                        ProceedSize++;
                        _deleteSucceedFileList.Add(item);
                    }
                    else
                    {
                        // Each failure overwrites the tip, so when several items fail only the
                        // last message reaches the callback.
                        _warningTip = resultInfo;
                        _isExecuteComplated = false;
                    }

                    // Errors from the statistics call are swallowed so that a reporting problem
                    // does not stop the remaining deletes.
                    try
                    {
                        var extension = Path.GetExtension(PathHelper.RemoveInvalidPathChars(fileRomoteFullName));
                        Statis.ModuleInterface.Action(15005,
                            0,
                            0,
                            deleteSucceed ? "OK" : resultInfo,
                            extension);
                    }
                    catch (Exception)
                    { }

                }
            }
            catch (Exception ex)
            {
                _warningTip = "删除文件失败：遇到未知异常";
                LogManager.GetLogger("PhoneManagementCenter").Error("(_executeBkgWorker_DoWork)Error:" + ex.Message);
                // The exception is rethrown on the worker thread only when RethrowInGui returns
                // false.
                if (!DispatchedException.RethrowInGui(ex, null))
                    throw;
            }
        }

        #region FileOperationViewModelBase members

        /// <summary>
        /// The flag is cleared at once even if the worker is idle; a running worker stops only at
        /// its next check between items.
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
