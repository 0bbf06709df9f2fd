/*
 * Deletes a list of contacts from the phone on a background worker in batches of up to 200,
 * counting progress in contacts and reporting the outcome through ExecuteCompleted. The
 * constructor copies the contacts and sets TotalSize to their count. Each full batch, and then any
 * remainder after the loop, is sent to PimDelectContact on a freshly fetched connection. On full
 * success ProceedSize grows by the batch size and the same contacts are removed from the phone
 * model through ContactDelect. A short batch result stops the work and records an error text,
 * which the completion handler passes on as the result message unless the connection is gone.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using Elvidor.Phone;
using Elvidor.View;
using Elvidor.Helper;

// 删除进度
namespace Elvidor.PhoneManagementCenter.Internel
{
    internal class ContactDeleteViewModel : FileOperationViewModelBase
    {
        private const string CONNECTION_LOST = "CONNECTION_LOST";
        private const string INSUFFICIENT_STORAGE = "INSUFFICIENT_STORAGE";

        private BackgroundWorker _executeBkgWorker;
        private string _inportFailedResult = "";
        /// <summary>
        /// Private copy of the caller's contacts, filled in the constructor so later changes to the
        /// passed list do not affect the run.
        /// </summary>
        private List<Backup.Contact> _deleteContactList = new List<Backup.Contact>();

        public ContactDeleteViewModel(string windowTitleText, string windowContentText, List<Backup.Contact> tempContactList)
            : base(windowTitleText, windowContentText)
        {
            tempContactList.ForEach(item => _deleteContactList.Add(item));
            this.TotalSize = _deleteContactList.Count;
            _executeBkgWorker = new BackgroundWorker();
            _executeBkgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_executeBkgWorker_DoWork);
            _executeBkgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_executeBkgWorker_RunWorkerCompleted);
            _executeBkgWorker.WorkerSupportsCancellation = true;
        }

        void _executeBkgWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            IPhoneConnection tPhoneConnection = PhoneModuleInterface.GetOpenedConnection();
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            // Starts from any error text recorded by the worker; a lost connection replaces it
            // with the disconnect message.
            string result = this._inportFailedResult;

            if (tPhoneConnection == null || connectionManager == null)
            {
                this._inportFailedResult = CONNECTION_LOST;
                result = "手机连接已断开，请重新连接后再操作。";
                _isExecuteComplated = false;
            }

            // When no error text is recorded, progress is forced to the total even if fewer
            // contacts were counted.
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
                IPhoneConnection tConnection = PhoneModuleInterface.GetOpenedConnection();
                IConnectionManager tConnectionManager = PhoneModuleInterface.ConnectionManager;
                // Without a connection nothing is deleted; the completion handler reports the
                // disconnect.
                if (tConnection == null || tConnectionManager == null) return;

                int tSucceedRowsCount;
                List<Backup.Contact> tempList = new List<Backup.Contact>();
                foreach (Backup.Contact contactItem in this._deleteContactList)
                {
                    if (this._executeBkgWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    tempList.Add(contactItem);
                    // Batches hold 200 contacts: with 450 contacts, two full batches are sent here
                    // and the remaining 50 are sent after the loop.
                    if (tempList.Count == 200)
                    {
                        // The connection is fetched again before each batch because it may have
                        // dropped while earlier batches ran.
                        tConnection = PhoneModuleInterface.GetOpenedConnection();
                        tConnectionManager = PhoneModuleInterface.ConnectionManager;
                        if (tConnection == null || tConnectionManager == null)
                        {
                            return;
                        }

                        int succeedRowsCount = tConnection.PimDelectContact(tempList);
                        // Any shortfall ends the whole run: later batches are not sent, and the
                        // phone model is not updated for this batch.
                        if (succeedRowsCount != tempList.Count)
                        {
                            _inportFailedResult = "删除联系人失败：遇到未知错误";
                            _isExecuteComplated = false;
                            return;
                        }
                        ProceedSize += succeedRowsCount;

                        IPhoneModel tPhoneModel = PhoneModuleInterface.PhoneModel;
                        if (tPhoneModel != null)
                        {
                            // Keeps the local phone model in step with the phone by removing the
                            // same contacts from it.
                            tPhoneModel.ContactDelect(tempList);
                        }
                        // The list is reused for the next batch, so it is emptied only after both
                        // the phone and the model have used it.
                        tempList.Clear();
                    }
                }
                if (!string.IsNullOrEmpty(_inportFailedResult))
                {
                    return;
                }

                // Sends the final partial batch of 1 to 199 contacts under the same checks as a
                // full batch; with an empty contact list nothing is sent.
                if (tempList.Count > 0)
                {
                    tConnection = PhoneModuleInterface.GetOpenedConnection();
                    tConnectionManager = PhoneModuleInterface.ConnectionManager;
                    if (tConnection == null || tConnectionManager == null)
                    {
                        return;
                    }
                    tSucceedRowsCount = tConnection.PimDelectContact(tempList);
                    if (tSucceedRowsCount != tempList.Count)
                    {
                        _inportFailedResult = "删除联系人失败：遇到未知错误";
                        _isExecuteComplated = false;
                        return;
                    }
                    ProceedSize += tSucceedRowsCount;

                    IPhoneModel tPhoneModel = PhoneModuleInterface.PhoneModel;
                    if (tPhoneModel != null)
                    {
                        tPhoneModel.ContactDelect(tempList);
                    }
                    tempList.Clear();
                }
                
            }
            catch (Exception ex)
            {
                _isExecuteComplated = false;
                _inportFailedResult = "删除联系人失败：遇到未知错误";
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
            // Marks the run unsuccessful right away; the worker notices the request only at its
            // next per-contact check.
            _isExecuteComplated = false;
        }

        public override void Execute()
        {
            this._executeBkgWorker.RunWorkerAsync();
        }
    }
}
