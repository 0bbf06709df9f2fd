/*
 * Gathers the phone's call records for backup and writes them to a CSV file. The constructor
 * subscribes to the phone model's requesting and loaded events, then adopts whatever state the
 * model already reports. Records loaded before construction are taken directly, and later loads
 * arrive through OnCallRecordSummaryLoaded. Both paths fill _callRecList and set counts, state and
 * selection, and an empty list is reported as a load failure. ExecuteBackup feeds the list through
 * CallRecordCodec, and Dispose or CancelSubscribes detaches the handlers from the model.
 */
using System;

using System.Windows.Media.Imaging;
using System.Collections.Generic;
using Elvidor.Phone;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 备份通话记录
    /// </summary>
    class BackupCallRecord : BackupModuleItem
    {
        /// <summary>
        /// Records shown and backed up; each loaded event replaces the whole list rather than
        /// merging into it.
        /// </summary>
        private List<CallRecord> _callRecList;
        private Boolean _disposed = false;


        public override BitmapImage ItemTypeImage
        {
            get
            {
                // The icon follows the selection, so the item's image changes when the user ticks
                // or unticks it.
                if (Selected)
                    return ResourceConsts.CallRecordItemSelectedIcon;
                else
                    return ResourceConsts.CallRecordItemUnselectedIcon;
            }
        }

        public List<CallRecord> CallRecList
        {
            get
            {
                return _callRecList;
            }
        }

        public BackupCallRecord()
            : base("通话记录")
        {
            _callRecList = new List<CallRecord>();
            var model = PhoneModuleInterface.PhoneModel;

            // Handlers are attached before the model's state is read, so a load that finishes
            // after this point still reaches the item.
            model.CallRecordSummaryRequesting += OnCallRecordSummaryRequesting;
            model.CallRecordSummaryLoaded += OnCallRecordSummaryLoaded;

            //判断当前信息读取情况
            if (model.IsCallRecordInfoRequesting())
            {
                CurrentState = BackupItemState.BIS_LoadingFromMobile;
            }
            else if (model.IsCallRecordInfoLoadFailed())
            {
                ErrorMessage = "通话记录读取失败，可能没有权限或者没有数据";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
            else if (model.IsCallRecordInfoLoaded())
            {
                //将数据传递到备份界面
                IList<CallRecord> callRecords = model.TakeCallRecords();
                // TakeCallRecords may yield null; the list then stays empty and the item ends in
                // the failed state below.
                if (callRecords != null)
                {
                    _callRecList.AddRange(callRecords);
                }
                EntitiesCount = _callRecList.Count;
                ProceedCount = 0;
                ErrorMessage = null;
                CurrentState = BackupItemState.BIS_LoadSucceed;
                // Zero records counts as a failure: the item is made unselectable and unticked,
                // and the error text covers both missing permission and no data.
                if (EntitiesCount > 0)
                {
                    Selectable = true;
                    Selected = true;
                }
                else
                {
                    Selectable = false;
                    Selected = false;

                    ErrorMessage = "通话记录读取失败，可能没有权限或者没有数据";
                    CurrentState = BackupItemState.BIS_LoadFailed;
                }
            }
        }


        /// <summary>
        /// Runs on each completed load and clears the list first, so repeated loads replace rather
        /// than append; a null argument is treated as a failed load.
        /// </summary>
        void OnCallRecordSummaryLoaded(object sender, CallRecordListEventArgs e)
        {
            if (e != null)
            {
                IList<CallRecord> records = e.CallRecords;
                _callRecList.Clear();
                _callRecList.AddRange(records);
                EntitiesCount = _callRecList.Count;
                ProceedCount = 0;
                ErrorMessage = null;
                CurrentState = BackupItemState.BIS_LoadSucceed;

                if (EntitiesCount > 0)
                {
                    Selectable = true;
                    Selected = true;
                }
                else
                {
                    Selectable = false;
                    Selected = false;

                    ErrorMessage = "通话记录读取失败，可能没有权限或者没有数据";
                    CurrentState = BackupItemState.BIS_LoadFailed;
                }
            }
            else
            {
                ErrorMessage = "通话记录读取失败，可能没有权限或者没有数据";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
        }

        /// <summary>
        /// A new request moves the item back to loading, even after an earlier success.
        /// </summary>
        void OnCallRecordSummaryRequesting(object sender, EventArgs e)
        {
            CurrentState = BackupItemState.BIS_LoadingFromMobile;
        }

        protected override void Dispose(Boolean disposing)
        {
            // The flag makes Dispose unsubscribe only once; the disposing argument is not
            // consulted here.
            if (_disposed)
            {
                return;
            }
            CancelSubscribes();
            _disposed = true;
        }

        public override void CancelSubscribes()
        {
            var model = PhoneModuleInterface.PhoneModel;
            // With no model at this point there are no handlers to detach.
            if (null != model)
            {
                model.CallRecordSummaryRequesting -= OnCallRecordSummaryRequesting;
                model.CallRecordSummaryLoaded -= OnCallRecordSummaryLoaded;
            }
        }

        public override Int32 ModuleId
        {
            get
            {
                return 2;
            }
        }

        public override void UpdateSelectable()
        {
            // Selection follows whether any records are held: 0 records leaves the item
            // unselectable and unticked.
            if (_callRecList.Count > 0)
            {
                Selectable = true;
                Selected = true;
            }
            else
            {
                Selectable = false;
                Selected = false;
            }
        }

        public override Boolean ExecuteLoader()
        {
            //设备里没有的数据不需要执行还原操作
            return false;
        }

        public override Boolean ExecuteBackup(String directory)
        {
            CurrentState = BackupItemState.BIS_DoingBackup;
            CallRecordCodec _callRecordCodec = new CallRecordCodec();
            // Each record is added to the codec before the cancel check, so cancelling during the
            // third record leaves ProceedCount at 3.
            foreach (var callRecord in _callRecList)
            {
                _callRecordCodec.AddCallRecord(callRecord);
                ProceedCount++;
                // On cancel the file is never written, yet the item reports BackupComplete and
                // returns true.
                if (IsCancelSetted == true)
                {
                    CurrentState = BackupItemState.BIS_BackupComplete;
                    return true;
                }
            }

            // A cancel seen only after the loop also skips writing, but leaves the state at
            // DoingBackup.
            if (IsCancelSetted == true)
            {
                return true;
            }

            // The CSV is written straight into the given directory, and the codec's save result
            // becomes the method's result.
            Boolean res = _callRecordCodec.SaveToFile(directory + "\\CallRecord.csv");
            CurrentState = BackupItemState.BIS_BackupComplete;
            return res;
        }
    }
}
