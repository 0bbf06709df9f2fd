/*
 * Deletes a copied list of SMS records from the connected phone on a BackgroundWorker, measuring
 * progress as ProceedSize against TotalSize. Execute starts the worker and CancelExecute requests
 * cancellation. DoWork sends short lists in one call and longer ones in batches of ten, updating
 * the phone model after each successful call and storing any failure text in _failedResult.
 * RunWorkerCompleted re-checks the connection and raises ExecuteCompleted with the success flag
 * and the message.
 */
namespace Elvidor.PhoneManagementCenter.Internel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Elvidor.Backup;
    using Elvidor.Phone;

    /// <summary>
    /// 功能模块：短信管理
    /// </summary>
    internal class SmsDeleteViewModel : FileOperationViewModelBase
    {
        /// <summary>
        /// 分批量执行是的数量
        /// </summary>
        private const int _onceCount = 10;

        /// <summary>
        /// 批量删除短信时，由于连接中断导致的失败结果
        /// </summary>
        private const string CONNECTION_LOST = "CONNECTION_LOST";

        /// <summary>
        /// 由于手机空间不足导致的失败结果
        /// </summary>
        private const string INSUFFICIENT_STORAGE = "INSUFFICIENT_STORAGE";

        /// <summary>
        /// 后台线程
        /// </summary>
        private BackgroundWorker _executeBkgWorker;

        /// <summary>
        /// 短信执行失败的结果
        /// </summary>
        private string _failedResult = "";

        /// <summary>
        /// 要删除的短信列表
        /// </summary>
        private List<SMS> _deleteSmsList = new List<SMS>();

        /// <summary>
        /// 自定义构造函数
        /// </summary>
        /// <param name="windowTitleText">对话框标题内容</param>
        /// <param name="windowContentText">对话框内容</param>
        /// <param name="tempSmsList">存储要删除短信的短信队列</param>
        public SmsDeleteViewModel(string windowTitleText, string windowContentText, List<SMS> tempSmsList)
            : base(windowTitleText, windowContentText)
        {
            // The records are copied into a new list, so later changes to the caller's list do not
            // alter what is deleted.
            this._deleteSmsList.AddRange(tempSmsList);
            this.TotalSize = _deleteSmsList.Count;
            this._executeBkgWorker = new BackgroundWorker();
            this._executeBkgWorker.DoWork += this._executeBkgWorker_DoWork;
            this._executeBkgWorker.RunWorkerCompleted += this._executeBkgWorker_RunWorkerCompleted;
            // This must be true, or the CancelAsync call in CancelExecute throws
            // InvalidOperationException.
            this._executeBkgWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// 后台线程运行完毕的回调
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void _executeBkgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IPhoneConnection phoneConn = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            string result = _failedResult;
            // If the connection is gone after the work ends, the connection-lost message replaces
            // any earlier failure text and the run counts as failed.
            if (phoneConn == null || connMgr == null)
            {
                this._failedResult = CONNECTION_LOST;
                result = "手机连接已断开，请重新连接后再操作。";
                this._isExecuteComplated = false;
            }

            if (string.IsNullOrEmpty(this._failedResult))
            {
                // With no recorded failure, progress is topped up before completion is reported.
                // For example, 20 of 23 becomes 23 of 23.
                if (this.ProceedSize < this.TotalSize)
                {
                    this.ProceedSize = this.TotalSize;
                }
            }

            if (this.ExecuteCompleted != null)
            {
                this.ExecuteCompleted(this._isExecuteComplated, result);
            }
        }

        /// <summary>
        /// 在后台删除短信
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void _executeBkgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                IPhoneConnection phoneConn = PhoneModuleInterface.GetOpenedConnection();
                IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;

                if (phoneConn == null || connMgr == null)
                {
                    // Returns without setting _failedResult. RunWorkerCompleted detects the lost
                    // connection itself.
                    return;
                }

                List<SMS> deleteList = new List<SMS>();
                // Fewer than ten messages go in one PimDeleteSMS call, which has no cancellation
                // check. Ten or more are batched: 23 messages are sent as 10, 10 and a final 3,
                // and exactly 10 as a single batch with nothing left over.
                if (_deleteSmsList.Count < _onceCount)
                {
                    bool bRet = phoneConn.PimDeleteSMS(this._deleteSmsList);

                    if (!bRet)
                    {
                        this._failedResult = "删除短信失败：遇到未知错误";
                        this._isExecuteComplated = false;
                        return;
                    }

                    this.ProceedSize += this._deleteSmsList.Count;

                    // 删除完毕后根据删除的对象更新短信视图模型
                    IPhoneModel phone = PhoneModuleInterface.PhoneModel;
                    if (phone != null)
                    {
                        phone.SmsDelete(this._deleteSmsList);
                    }
                }
                else
                {
                    foreach (SMS item in this._deleteSmsList)
                        {
                            // Checked before each message is added, so batches already sent stay
                            // deleted, and a cancelled run reports no failure text.
                            if (_executeBkgWorker.CancellationPending)
                            {
                                e.Cancel = true;
                                return;
                            }

                            deleteList.Add(item);
                            if (deleteList.Count == _onceCount)
                            {
                                // The connection is fetched again before every batch, so a
                                // disconnect between batches ends the loop.
                                phoneConn = PhoneModuleInterface.GetOpenedConnection();
                                connMgr = PhoneModuleInterface.ConnectionManager;

                                if (phoneConn == null || connMgr == null)
                                {
                                    return;
                                }

                                bool innerRet = phoneConn.PimDeleteSMS(deleteList);

                                if (!innerRet)
                                {
                                    this._failedResult = "删除短信失败：遇到未知错误";
                                    this._isExecuteComplated = false;
                                    return;
                                }

                                // 删除完毕后根据删除的对象更新短信视图模型
                                this.ProceedSize += _onceCount;
                                // The phone model sees this batch before the shared deleteList is
                                // cleared for the next one.
                                IPhoneModel phone = PhoneModuleInterface.PhoneModel;
                                if (phone != null)
                                {
                                    phone.SmsDelete(deleteList);
                                }

                                deleteList.Clear();
                            }
                        }
                }

                if (!string.IsNullOrEmpty(this._failedResult))
                {
                    return;
                }

                // Sends the loop's remainder. After the single-call path, deleteList is empty, so
                // nothing is sent twice.
                if (deleteList.Count > 0)
                {
                    bool bRet = phoneConn.PimDeleteSMS(deleteList);

                    if (!bRet)
                    {
                        this._failedResult = "删除短信失败：遇到未知错误";
                        this._isExecuteComplated = false;
                        return;
                    }

                    this.ProceedSize += deleteList.Count;

                    // 删除完毕后根据删除的对象更新短信视图模型
                    IPhoneModel phone = PhoneModuleInterface.PhoneModel;
                    if (phone != null)
                    {
                        phone.SmsDelete(deleteList);
                    }
                }
            }
            catch (Exception ex)
            {
                this._isExecuteComplated = false;
                this._failedResult = "删除短信失败：遇到未知错误";

                // 如果重新抛出异常，则会变成跨线程操作。
                if (!DispatchedException.RethrowInGui(ex))
                {
                    // When RethrowInGui returns false, the exception is rethrown on the worker
                    // thread. BackgroundWorker then hands it to RunWorkerCompleted as e.Error, and
                    // the failure fields set above still get reported.
                    throw;
                }
            }
        }

        /// <summary>
        /// 取消短信删除执行操作
        /// </summary>
        public override void CancelExecute()
        {
            // CancelAsync only sets CancellationPending, which the batching loop checks. The run
            // is marked as not completed even if the worker was idle.
            if (this._executeBkgWorker.IsBusy)
            {
                this._executeBkgWorker.CancelAsync();
            }

            this._isExecuteComplated = false;
        }

        /// <summary>
        /// 执行短信删除操作
        /// </summary>
        public override void Execute()
        {
            // RunWorkerAsync throws InvalidOperationException while the worker is still busy.
            this._executeBkgWorker.RunWorkerAsync();
        }
    }
}
