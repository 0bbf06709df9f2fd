/*
 * Gathers the phone's text messages for backup and writes them to a CSV file. The constructor
 * subscribes to the model's message events, then adopts the model's current loading state and
 * takes any messages already loaded. Later loads arrive through OnMessageSummaryLoaded and replace
 * the list. An empty result is shown as a failure and leaves the item unselectable. ExecuteBackup
 * encodes each message through SmsCodec and saves the result, and CancelSubscribes, also run once
 * by Dispose, detaches from the model.
 */
using System;

using System.Windows.Media.Imaging;
using System.Collections.Generic;
using Elvidor.Phone;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 备份短信
    /// </summary>
    class BackupSMS : BackupModuleItem
    {
        /// <summary>
        /// Messages to back up; cleared and refilled on each loaded event.
        /// </summary>
        private List<SMS> _smsList;
        private Boolean _disposed = false;


        public override BitmapImage ItemTypeImage
        {
            get
            {
                if (Selected)
                    return ResourceConsts.SMSItemSelectedIcon;
                else
                    return ResourceConsts.SMSItemUnselectedIcon;
            }
        }

        public List<SMS> SmsList
        {
            get
            {
                return _smsList;
            }
        }

        public BackupSMS()
            : base("短信")
        {
            _smsList = new List<SMS>();
            IPhoneModel model = PhoneModuleInterface.PhoneModel;

            // Handlers are attached before the state check, so a load that finishes later still
            // updates the item.
            model.MessageSummaryLoaded += OnMessageSummaryLoaded;
            model.MessageSummaryRequesting += OnMessageSummaryRequesting;

            // If none of the three model states holds, no state is set here and the item waits for
            // an event.
            if (model.IsSmsInfoRequesting())
            {
                CurrentState = BackupItemState.BIS_LoadingFromMobile;
            }
            else if (model.IsSmsInfoLoadFailed())
            {
                ErrorMessage = "短信读取失败，可能没有权限或者没有数据";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
            else if (model.IsSmsInfoLoaded())
            {
                IList<SMS> messages = model.TakeShortMessages();
                if (messages != null)
                {
                    _smsList.AddRange(messages);
                }
                EntitiesCount = _smsList.Count;
                ProceedCount = 0;
                ErrorMessage = null;
                CurrentState = BackupItemState.BIS_LoadSucceed;
                // Zero messages counts as a failure, the same as in the loaded handler below.
                if (EntitiesCount > 0)
                {
                    Selectable = true;
                    Selected = true;
                }
                else
                {
                    Selectable = false;
                    Selected = false;

                    ErrorMessage = "短信读取失败，可能没有权限或者没有数据";
                    CurrentState = BackupItemState.BIS_LoadFailed;
                }
            }
        }

        /// <summary>
        /// A new request puts the item back into loading, even after an earlier result.
        /// </summary>
        void OnMessageSummaryRequesting(object sender, EventArgs e)
        {
            CurrentState = BackupItemState.BIS_LoadingFromMobile;
        }

        void OnMessageSummaryLoaded(object sender, MessageListEventArgs e)
        {
            // A null argument is reported as a failed load; otherwise the list is replaced, not
            // appended to.
            if (e != null)
            {
                IList<SMS> messages = e.Messages;
                _smsList.Clear();
                _smsList.AddRange(messages);

                EntitiesCount = _smsList.Count;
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

                    ErrorMessage = "短信读取失败，可能没有权限或者没有数据";
                    CurrentState = BackupItemState.BIS_LoadFailed;
                }
            }
            else
            {
                ErrorMessage = "短信读取失败，可能没有权限或者没有数据";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
        }

        protected override void Dispose(Boolean disposing)
        {
            if (_disposed)
            {
                return;
            }
            // Unsubscribes once; any later Dispose call returns at the flag check, and the
            // disposing argument is not consulted.
            CancelSubscribes();
            _disposed = true;
        }

        public override void CancelSubscribes()
        {
            var model = PhoneModuleInterface.PhoneModel;
            if (model != null)
            {
                model.MessageSummaryLoaded -= OnMessageSummaryLoaded;
                model.MessageSummaryRequesting -= OnMessageSummaryRequesting;
            }
        }

        public override Int32 ModuleId
        {
            get
            {
                return 1;
            }
        }

        public override void UpdateSelectable()
        {
            if (_smsList.Count > 0)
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
            SmsCodec _smsCodec = new SmsCodec();
            // ProceedCount rises with each encoded message; a cancel after any message stops
            // before saving and still returns true with BackupComplete.
            foreach (var sms in _smsList)
            {
                _smsCodec.AddSms(sms);
                ProceedCount++;
                if (IsCancelSetted == true)
                {
                    CurrentState = BackupItemState.BIS_BackupComplete;
                    return true;
                }
            }

            // A cancel seen only after the loop also skips saving, but leaves the state at
            // DoingBackup.
            if (IsCancelSetted == true)
            {
                return true;
            }

            // The result is the codec's save of msg.csv inside the given directory.
            Boolean res = _smsCodec.SaveToFile(directory + "\\msg.csv");
            CurrentState = BackupItemState.BIS_BackupComplete;
            return res;
        }
    }
}
