/*
 * Loads text messages from a backup folder's msg.csv into a list, then writes them to the
 * connected phone in batches of 20. ExecuteLoader must run before ExecuteRestore: it fills
 * _smsList and sets EntitiesCount, which the restore compares against ProceedCount at the end.
 * Both methods report progress through CurrentState and check IsCancelSetted, and a cancel ends
 * the step as a completed one that returns true.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Elvidor.Phone;

namespace Elvidor.Backup.Internal
{
    class RestoreSMS : RestoreModuleItem
    {
        #region Properties

        /// <summary>
        /// Item的图标
        /// </summary>
        public override BitmapImage ItemTypeImage
        {
            get
            {
                // The icon follows Selected, so it changes whenever the item is ticked or
                // unticked.
                if (Selected)
                    return ResourceConsts.SMSItemSelectedIcon;
                else
                    return ResourceConsts.SMSItemUnselectedIcon;
            }
        }
        #endregion

        #region List<Object> Type Must Implement From Base Class
        /// <summary>
        /// Only ExecuteLoader fills this list, and it clears the list at the start of each load.
        /// ExecuteRestore reads it in order.
        /// </summary>
        private List<SMS> _smsList;
        public List<SMS> SmsList
        {
            get { return _smsList; }
        }
        #endregion
        //------------------------------------------
        public RestoreSMS()
            : base("短信")
        {
            // The list is created here, so SmsList is never null, even before any load.
            _smsList = new List<SMS>();
        }

        bool _disposed = false;
        protected override void Dispose(bool disposing)
        {
            // After the first call this returns at once, so repeated Dispose calls do nothing. The
            // disposing flag is not consulted.
            if (_disposed)
                return;

            CancelSubscribes();
            _disposed = true;
        }

        public override void CancelSubscribes()
        {
            //  这个版本无需实现
        }

        //---------------------------------
        //加载
        public override bool ExecuteLoader(string directory)
        {
            // The list is cleared before the cancel check, so a cancelled load returns true with
            // an empty list while EntitiesCount and the state keep their earlier values.
            _smsList.Clear();

            if (IsCancelSetted)
            {
                return true;
            }

            CurrentState = RestoreItemState.RIS_LoadingFromDisk;

            SmsCodec codec = new SmsCodec();
            // The file name is appended with a backslash to the given directory. When loading
            // fails, the list stays empty and the state becomes LoadFailed.
            if (!codec.LoadFormFile(directory + "\\msg.csv"))
            {
                CurrentState = RestoreItemState.RIS_LoadFailed;
                return false;
            }

            for (int i = 0; i < codec.SmsesCount; i++)
            {
                SMS sms = codec.GetSms(i);
                _smsList.Add(sms);
            }

            EntitiesCount = _smsList.Count;
            ProceedCount = 0;
            // The item is selectable only when at least one message was read, and it is then
            // ticked automatically.
            Selectable = (EntitiesCount > 0);
            CurrentState = RestoreItemState.RIS_LoadSucceed;

            if (Selectable)
                Selected = true;

            return true;
        }

        //恢复
        public override bool ExecuteRestore()
        {
            // This first connection check fails the restore before any message is sent.
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            if (conn == null)
            {
                CurrentState = RestoreItemState.RIS_RestoreFailed;
                return false;
            }

            CurrentState = RestoreItemState.RIS_DoingRestore;
            List<SMS> tmpSMList = new List<SMS>();
            foreach (var sms in _smsList)
            {
                // Cancelling mid-way leaves the batches already sent on the phone, counted in
                // ProceedCount, and still reports RestoreComplete with true.
                if (IsCancelSetted)
                {
                    CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }//if

                tmpSMList.Add(sms);
                // For 45 messages, two batches of 20 are sent inside the loop, and the remaining 5
                // go out in the tail block after it.
                if (tmpSMList.Count == 20)
                {
                    if (IsCancelSetted)
                    {
                        CurrentState = RestoreItemState.RIS_RestoreComplete;
                        return true;
                    }//if

                    // The connection is fetched again before every batch because it may have
                    // dropped. A null connection fails the whole restore.
                    conn = PhoneModuleInterface.GetOpenedConnection();
                    if (conn == null)
                    {
                        CurrentState = RestoreItemState.RIS_RestoreFailed;
                        return false;
                    }

                    // A failed batch stops the restore without retrying. ProceedCount keeps
                    // counting only the earlier batches that succeeded.
                    if (!conn.PimCreateMultiSMS(tmpSMList))
                    {
                        CurrentState = RestoreItemState.RIS_RestoreFailed;
                        return false;
                    }
                    else
                    {
                        // Messages are counted only after their batch is accepted. The buffer is
                        // then emptied for the next 20.
                        ProceedCount += tmpSMList.Count;
                        tmpSMList.Clear();
                    }
                }//if
            }//for

            // This sends the final partial batch, which is smaller than 20, with the same cancel,
            // connection and failure checks as the loop.
            if (tmpSMList.Count > 0)
            {
                if (IsCancelSetted)
                {
                    CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }//if

                conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null)
                {
                    CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                if (!conn.PimCreateMultiSMS(tmpSMList))
                {
                    CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }
                else
                {
                    ProceedCount += tmpSMList.Count;
                    tmpSMList.Clear();
                }
            }

            // The message reports how many items were not restored, and the method returns false
            // in the same case.
            if (ProceedCount != EntitiesCount)
                ErrorMessage = String.Format("还原完成，{0}项还原失败", EntitiesCount - ProceedCount);
            else
                ErrorMessage = null;

            CurrentState = RestoreItemState.RIS_RestoreComplete;
            return ProceedCount == EntitiesCount;
        }//Restore()
    }
}//namespace
