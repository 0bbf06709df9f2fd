/*
 * Deletes a set of phone files on a background worker and reports progress and the outcome through
 * the base view model. The constructor copies the files and sets TotalSize to their count, so
 * progress is counted in files rather than bytes. Execute starts the worker. Each file is removed
 * either by the optional delegate or by the open connection's FsRmFile, and its OperateStatus is
 * set to Successful or Fail. When the worker finishes, the completion handler rechecks the
 * connection, fills the progress if no failure text was recorded, and raises ExecuteCompleted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using Elvidor.Phone;
using Elvidor.View;
using System.Threading;
using Elvidor.Helper;
using System.Linq;

// 删除进度
namespace Elvidor.PhoneManagementCenter.Internel
{
    internal class CommonFileDeleteViewModel : FileOperationViewModelBase
    {
        private const string CONNECTION_LOST = "CONNECTION_LOST";
        private const string INSUFFICIENT_STORAGE = "INSUFFICIENT_STORAGE";

        private BackgroundWorker _executeBkgWorker;
        private List<BasePhoneFile> _fileItems;
        private string _inportFailedResult = "";
        private Func<BasePhoneFile, bool> _deleteFunc;

        public CommonFileDeleteViewModel(string windowTitleText, string windowContentText, IEnumerable<BasePhoneFile> fileList, Func<BasePhoneFile, bool> func=null)
            : base(windowTitleText, windowContentText)
        {
            // ToList takes a copy, so later changes to the passed sequence do not change which
            // files are deleted or the TotalSize computed here.
            this._fileItems = fileList.ToList();
            this.TotalSize = this._fileItems.Count;
            this._deleteFunc = func;
            _executeBkgWorker = new BackgroundWorker();
            _executeBkgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_executeBkgWorker_DoWork);
            _executeBkgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_executeBkgWorker_RunWorkerCompleted);
            _executeBkgWorker.WorkerSupportsCancellation = true;
        }

        void _executeBkgWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            IPhoneConnection tPhoneConnection = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            string result = "";

            if (tPhoneConnection == null || connectionManager == null)
            {
                this._inportFailedResult = CONNECTION_LOST;
                result = "手机连接已断开，请重新连接后再操作。";
                _isExecuteComplated = false;
            }

            // Failed deletes never advance ProceedSize, so progress is topped up here: with 5
            // files and 2 failures ProceedSize is 3, and it is set to 5 when no failure text is
            // recorded.
            if (this._inportFailedResult == "" && this.ProceedSize < this.TotalSize)
            {
                this.ProceedSize = this.TotalSize;
            }

            if (ExecuteCompleted != null)
                ExecuteCompleted(_isExecuteComplated, result);
        }

        private void _executeBkgWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                foreach (var item in this._fileItems)
                {
                    // Cancellation is checked only between files, so a delete already under way
                    // still finishes.
                    if (_executeBkgWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    string remoteFullName = item.FilePath;

                    IPhoneConnection tConnection = PhoneModuleInterface.GetOpenedConnection();
                    IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
                    // A lost connection ends the loop without a message; the completion handler
                    // detects the same condition and reports the disconnect.
                    if (tConnection == null || connectionManager == null) return;


                    bool deleteSucceed = false;
                    string outPut = "";
                    // With no delegate supplied, the file is removed by its FilePath through
                    // FsRmFile.
                    if (this._deleteFunc != null)
                    {
                        deleteSucceed = this._deleteFunc(item);
                    }
                    else
                    {
                        deleteSucceed = tConnection.FsRmFile(remoteFullName, out outPut);
                    }
                    if (deleteSucceed)
                    {
                        this.ProceedSize += 1;
                        Thread.Sleep(1);
                        item.OperateStatus = OperateStatus.Successful;
                    }
                    else
                    {
                        item.OperateStatus = OperateStatus.Fail;
                    }
                }
            }
            catch (Exception ex)
            {
                _isExecuteComplated = false;
                _inportFailedResult = "删除文件失败：遇到未知错误";
                if (!ex.RethrowInGui())
                    throw;
            }
        }

        public override void CancelExecute()
        {
            if (this._executeBkgWorker.IsBusy)
            {
                this._executeBkgWorker.CancelAsync();
            }
            // The outcome is marked unsuccessful at once, before the worker actually stops, so
            // ExecuteCompleted later reports false.
            _isExecuteComplated = false;
        }

        public override void Execute()
        {
            this._executeBkgWorker.RunWorkerAsync();
        }
    }
}
