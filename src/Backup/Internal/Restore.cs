/*
 * Restores contacts with their groups, and call records, from a backup folder back onto a
 * connected phone. Each item follows the same order. ExecuteLoader parses one file into an
 * in-memory list, sets EntitiesCount, resets ProceedCount and marks the item selectable and
 * selected when anything was found. ExecuteRestore then sends that list to the phone in batches of
 * 20. The connection is fetched again from PhoneModuleInterface before every phone call, and a set
 * cancel flag stops work at the next check, leaving RIS_RestoreComplete and a true result.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Elvidor;
using Elvidor.Phone;
using Elvidor.Statis;

namespace Elvidor.Backup.Internal
{
    using ModuleInterface = Elvidor.Statis.ModuleInterface;
    class RestoreContact : RestoreModuleItem
    {
        /// <summary>
        /// Groups and contacts parsed from the backup; refilled by each ExecuteLoader call and
        /// consumed by ExecuteRestore.
        /// </summary>
        private List<Contact> _contactList;
        private List<ContactGroup> _groupList;
        /// <summary>
        /// Makes Dispose idempotent: only the first call runs CancelSubscribes.
        /// </summary>
        private bool _disposed;

        public override BitmapImage ItemTypeImage
        {
            get
            {
                if (this.Selected == false)
                {
                    return ResourceConsts.ContactsItemUnselectedIcon;
                }
                else
                {
                    return ResourceConsts.ContactsItemSelectedIcon;
                }
            }
        }

        public List<Contact> ContactList { get { return _contactList; } }

        public List<ContactGroup> GroupList { get { return _groupList; } }

        public RestoreContact()
            : base("联系人")
        {
            _contactList = new List<Contact>();
            _groupList = new List<ContactGroup>();
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            this.CancelSubscribes();

            _disposed = true;
        }

        public override void CancelSubscribes()
        {
        }


        // override
        public override bool ExecuteLoader(string directory)
        {
            // The lists are cleared before the cancel check. A cancelled load therefore leaves the
            // item empty yet returns true, without touching state or counts.
            _contactList.Clear();
            _groupList.Clear();

            if (this.IsCancelSetted)
            {
                return true;
            }

            this.CurrentState = RestoreItemState.RIS_LoadingFromDisk;

            // 载入联系人
            ContactCodec contactCodec = new ContactCodec();
            // Contacts and groups come from contact.vcf directly inside the backup directory. A
            // load failure marks the item RIS_LoadFailed, reports a statistics action and returns
            // false with both lists still empty.
            if (contactCodec.LoadFormFile(directory + "\\contact.vcf") == false)
            {
                this.CurrentState = RestoreItemState.RIS_LoadFailed;
                ModuleInterface.Action(21006, 1, 0, "【RestoreContact】loadContactFailed", "");
                return false;
            }

            for (int i = 0; i < contactCodec.GroupsCount; ++i)
            {
                _groupList.Add(contactCodec.GetGroup(i));
            }

            for (int i = 0; i < contactCodec.ContactsCount; ++i)
            {
                _contactList.Add(contactCodec.GetContact(i));
            }

            // 统计一下
            this.EntitiesCount = _contactList.Count;
            this.ProceedCount = 0;
            this.Selectable = (this.EntitiesCount > 0);
            this.CurrentState = RestoreItemState.RIS_LoadSucceed;

            // A non-empty item starts selected. An empty one is made unselectable, and its
            // Selected value is left as it was.
            if (this.Selectable)
            {
                this.Selected = true;
            }

            return true;
        }

        // override
        public override bool ExecuteRestore()
        {
            // phoneGroups starts as the phone's existing groups and grows with each group created
            // below. It ends as the full lookup used when rewriting contact group ids.
            List<ContactGroup> phoneGroups = new List<ContactGroup>();
            List<ContactGroup> needCreateGroups = new List<ContactGroup>();

            IConnectionManager cm = PhoneModuleInterface.ConnectionManager;
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            if (conn == null || cm == null)
            {
                this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                return false;
            }

            // 列出手机分组
            if (conn.PimLoadContactGroupList(phoneGroups) == false)
            {
                this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                ModuleInterface.Action(21006, 1, 0, "【RestoreContact】LoadContactGroupList", "");
                return false;
            }

            // 计算备份文件夹中的分组，哪些是手机中没有的
            this.CurrentState = RestoreItemState.RIS_DoingRestore;
            // Groups are matched by exact Name only, and a backup group whose name already exists
            // on the phone is reused. For example, backup groups A and B against phone group A
            // leave only B to create.
            foreach (ContactGroup backupGroup in _groupList)
            {
                ContactGroup existGroup = null;
                foreach (ContactGroup phoneGroup in phoneGroups)
                {
                    if (backupGroup.Name == phoneGroup.Name)
                    {
                        existGroup = phoneGroup;
                        break;
                    }
                }

                if (existGroup == null)
                {
                    needCreateGroups.Add(backupGroup);
                }
            }

            // 创建手机中没有的分组
            foreach (ContactGroup group in needCreateGroups)
            {
                // Cancel is checked both before and after each creation, so at most one group is
                // created after the flag is set.
                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }

                cm = PhoneModuleInterface.ConnectionManager;
                conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null || cm == null)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                // 调用手机创建联系人分组
                if (conn.PimCreateContactGroup(group) == false)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    ModuleInterface.Action(21006, 1, 0, "【RestoreContact】CreateContactGroup", "");
                    return false;
                }

                // The backup group object itself joins the lookup so that contacts naming it can
                // find it. The RecordId used later is whatever that object holds after
                // PimCreateContactGroup returns.
                phoneGroups.Add(group);

                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }
            }

            int successNum;
            List<Contact> needRestoreContacts = new List<Contact>();

            foreach (Contact c in _contactList)
            {
                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }

                // 替换联系人中的分组编号为手机的联系人分组编号
                foreach (ContactDataItem item in c.Groups)
                {
                    string bakGroupId = item.GroupId;

                    foreach (ContactGroup phoneGroup in phoneGroups)
                    {
                        if (phoneGroup.Name == bakGroupId)
                        {
                            item.GroupId = string.Format("{0}", phoneGroup.RecordId);
                            break;
                        }
                    }
                }

                needRestoreContacts.Add(c);

                // 缓存20条后，创建联系人
                if (needRestoreContacts.Count == 20)
                {
                    if (this.IsCancelSetted)
                    {
                        this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                        return true;
                    }

                    cm = PhoneModuleInterface.ConnectionManager;
                    conn = PhoneModuleInterface.GetOpenedConnection();
                    if (conn == null || cm == null)
                    {
                        this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                        return false;
                    }

                    // The call reports how many contacts were created. Zero fails the whole item,
                    // while a partial count is accepted and only that many are added to
                    // ProceedCount.
                    successNum = conn.PimCreateMultiContact(needRestoreContacts);
                    if (successNum == 0)
                    {
                        this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                        return false;
                    }

                    this.ProceedCount += successNum;
                    needRestoreContacts.Clear();
                }

                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }
            }

            // 创建剩余没有创建的联系人
            if (needRestoreContacts.Count > 0)
            {
                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }

                cm = PhoneModuleInterface.ConnectionManager;
                conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null || cm == null)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                successNum = conn.PimCreateMultiContact(needRestoreContacts);
                if (successNum == 0)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                this.ProceedCount += successNum;
                needRestoreContacts.Clear();
            }

            // Short counts from partial batches surface here. For example, 45 contacts with one
            // batch creating 19 give ProceedCount 44, a message reporting one failure, and a false
            // return even though the state is RIS_RestoreComplete.
            if (this.ProceedCount != this.EntitiesCount)
            {
                this.ErrorMessage = string.Format("还原完成，{0}项还原失败", this.EntitiesCount - this.ProceedCount);
            }
            else
            {
                this.ErrorMessage = null;
            }

            this.CurrentState = RestoreItemState.RIS_RestoreComplete;
            return this.ProceedCount == this.EntitiesCount;
        }
    }
}


namespace Elvidor.Backup.Internal
{
    using ModuleInterface = Elvidor.Statis.ModuleInterface;
    // 还原通话记录（不覆盖）
    class RestoreCallRecord : RestoreModuleItem
    {
        /// <summary>
        /// Call records parsed by ExecuteLoader; ExecuteRestore walks them in file order.
        /// </summary>
        private List<CallRecord> _callRecList;
        private bool _disposed;

        public override BitmapImage ItemTypeImage
        {
            get
            {
                if (this.Selected == false)
                {
                    return ResourceConsts.CallRecordItemUnselectedIcon;
                }
                else
                {
                    return ResourceConsts.CallRecordItemSelectedIcon;
                }
            }
        }

        public List<CallRecord> CallRecList
        {
            get { return _callRecList; }
        }

        public RestoreCallRecord()
            : base("通话记录")
        {
            _callRecList = new List<CallRecord>();
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            this.CancelSubscribes();

            _disposed = true;
        }

        public override void CancelSubscribes()
        {
        }

        /// <summary>
        /// 从备份文件中加载数据
        /// </summary>
        public override bool ExecuteLoader(string directory)
        {
            _callRecList.Clear();

            // As in the contact loader, a cancel after the clear returns true with an empty list
            // and no state change.
            if (this.IsCancelSetted)
            {
                return true;
            }

            this.CurrentState = RestoreItemState.RIS_LoadingFromDisk;
            CallRecordCodec callLogCodec = new CallRecordCodec();

            // Records come from CallRecord.csv in the backup directory. On failure the item is
            // marked RIS_LoadFailed and returns false.
            if (callLogCodec.LoadFormFile(directory + "\\CallRecord.csv") == false)
            {
                this.CurrentState = RestoreItemState.RIS_LoadFailed;
                ModuleInterface.Action(21006, 1, 0, "【RestoreCallRecord】LoadFormFile", "");
                return false;
            }

            for (int i = 0; i < callLogCodec.CallRecordsCount; ++i)
            {
                _callRecList.Add(callLogCodec.GetCallRecord(i));
            }

            // 统计一下
            this.EntitiesCount = _callRecList.Count;
            this.ProceedCount = 0;
            this.Selectable = (this.EntitiesCount > 0);

            this.CurrentState = RestoreItemState.RIS_LoadSucceed;
            if (this.Selectable)
            {
                this.Selected = true;
            }

            return true;
        }

        public override bool ExecuteRestore()
        {
            // Unlike the contact restore, the connection is not checked up front. With fewer than
            // 20 records, the phone is first contacted in the leftover step after the loop.
            this.CurrentState = RestoreItemState.RIS_DoingRestore;

            List<CallRecord> needRestoreCalls = new List<CallRecord>();

            IConnectionManager cm;
            IPhoneConnection conn;
            foreach (CallRecord c in _callRecList)
            {
                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }

                needRestoreCalls.Add(c);

                // 缓存20条后， 就写入手机
                if (needRestoreCalls.Count == 20)
                {
                    if (this.IsCancelSetted)
                    {
                        this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                        return true;
                    }

                    cm = PhoneModuleInterface.ConnectionManager;
                    conn = PhoneModuleInterface.GetOpenedConnection();
                    if (conn == null || cm == null)
                    {
                        this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                        return false;
                    }

                    // 调用手机 写入通话记录
                    if (conn.PimCreateMultiCallRecord(needRestoreCalls) == false)
                    {
                        this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                        ModuleInterface.Action(21006, 1, 0, "【RestoreCallRecord】CreateMultiCallRecord", "");
                        return false;
                    }

                    this.ProceedCount += needRestoreCalls.Count;
                    needRestoreCalls.Clear();
                }

                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }
            }

            // 缓存不足20条，则继续写入
            if (needRestoreCalls.Count > 0)
            {
                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }

                cm = PhoneModuleInterface.ConnectionManager;
                conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null || cm == null)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                if (conn.PimCreateMultiCallRecord(needRestoreCalls) == false)
                {
                    ModuleInterface.Action(21006, 1, 0, "【RestoreCallRecord】CreateMultiCallRecord", "");
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                this.ProceedCount += needRestoreCalls.Count;
                needRestoreCalls.Clear();
            }

            // Builds the summary from the counts; when they match, any earlier message is cleared.
            if (this.ProceedCount != this.EntitiesCount)
            {
                this.ErrorMessage = string.Format("还原完成，{0}项还原失败", this.EntitiesCount - this.ProceedCount);
            }
            else
            {
                this.ErrorMessage = null;
            }

            this.CurrentState = RestoreItemState.RIS_RestoreComplete;
            return this.ProceedCount == this.EntitiesCount;
        }
    }
}
