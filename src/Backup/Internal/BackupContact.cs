/*
 * Holds the phone's contacts and contact groups for one backup module item and writes them out as
 * a vCard file. The constructor subscribes to three events on the shared phone model. It then
 * checks whether contact loading is still running, has failed or has finished, and either sets the
 * item's state or copies in the contacts and groups that are already loaded. Later summary and
 * progress events refresh the same two lists and counters. ExecuteBackup adds the groups, waits
 * until the phone model reports all contact details loaded, adds the contacts and saves
 * contact.vcf in the given directory. Dispose or CancelSubscribes detaches the handlers.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using Elvidor.Statis;
using Elvidor.Phone;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 联系人模块选择导出信息
    /// </summary>
    internal class BackupContact : BackupModuleItem
    {
        /// <summary>
        /// Filled from the phone model in the constructor or in OnContactSummaryLoaded;
        /// EntitiesCount mirrors its count and ExecuteBackup writes every entry.
        /// </summary>
        private List<Contact> _contactList;
        private List<ContactGroup> _contactGroupList;

        /// <summary>
        /// Set once by Dispose; after that Dispose does nothing and ExecuteBackup returns false.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// 获取当前按钮选择状态对应的图标
        /// </summary>
        public override System.Windows.Media.Imaging.BitmapImage ItemTypeImage
        {
            get
            {
                // Selected's setter also raises a change for ItemTypeImage, so bound views re-read
                // this icon whenever the selection flips.
                if (Selected) return Elvidor.ResourceConsts.ContactsItemSelectedIcon;
                return Elvidor.ResourceConsts.ContactsItemUnselectedIcon;
            }
        }

        public List<Contact> ContactList
        {
            get { return _contactList; }
        }

        public List<ContactGroup> ContactGroupList
        {
            get { return _contactGroupList; }
        }

        public BackupContact()
            : base("联系人")
        {
            _contactList = new List<Contact>();
            _contactGroupList = new List<ContactGroup>();

            // Handlers are attached before the state checks below, so a load that finishes after
            // this point still reaches OnContactSummaryLoaded.
            var pm = PhoneModuleInterface.PhoneModel;
            pm.ContactSummaryRequesting += OnContactSummaryRequesting;
            pm.ContactSummaryLoaded += OnContactSummaryLoaded;
            pm.ContactDetailInfoLoading += pm_ContactDetailInfoLoading;

            // Checks run in the order requesting, failed, loaded; if none holds, the state keeps
            // its default until an event arrives.
            if (pm.IsContactInfoRequesting())
            {
                CurrentState = BackupItemState.BIS_LoadingFromMobile;
            }
            else if (pm.IsContactInfoLoadFailed())
            {
                ErrorMessage = "联系人读取失败，可能没有权限或者没有数据";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
            else if (pm.IsContactInfoLoaded())
            {
                // Either result may be null, in which case the matching list stays empty.
                var contacts = pm.TakeContacts();

                _contactList.Clear();
                if (contacts != null)
                    _contactList.AddRange(contacts);

                var contactGroups = pm.TakeContactGroups();
                _contactGroupList.Clear();
                if (contactGroups != null)
                    _contactGroupList.AddRange(contactGroups);

                EntitiesCount = _contactList.Count;
                ProceedCount = 0;
                
                ErrorMessage = null;
                CurrentState = BackupItemState.BIS_LoadSucceed;

                // A load that yields zero contacts is reported as a failure and cannot be
                // selected: 0 contacts gives BIS_LoadFailed with the error text, while 12 contacts
                // gives a selected item with EntitiesCount 12.
                if (EntitiesCount > 0)
                {
                    Selectable = true;
                    Selected = true;
                }
                else
                {
                    Selectable = false;
                    Selected = false;
                    ErrorMessage = "联系人读取失败，可能没有权限或者没有数据";
                    CurrentState = BackupItemState.BIS_LoadFailed;
                }
            }
        }

        /// <summary>
        /// Receives a running detail-load count from the phone model; through ProceedCount it
        /// drives ProgressPercent against EntitiesCount.
        /// </summary>
        void pm_ContactDetailInfoLoading(int obj)
        {
            ProceedCount = obj;
        }

        private void OnContactSummaryRequesting(object sender, EventArgs e)
        {
            CurrentState = BackupItemState.BIS_LoadingFromMobile;
        }

        private void OnContactSummaryLoaded(object sender, ContactListEventArgs e)
        {
            // A null argument is handled as a failed load; otherwise both lists are replaced, not
            // appended to.
            if (e != null)
            {
                _contactList.Clear();
                _contactList.AddRange(e.Contacts);
                _contactGroupList.Clear();
                _contactGroupList.AddRange(e.Groups);

                EntitiesCount = e.Contacts.Count;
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
                    ErrorMessage = "联系人读取失败，可能没有权限或者没有数据";
                    CurrentState = BackupItemState.BIS_LoadFailed;
                }
            }
            else
            {
                ErrorMessage = "联系人读取失败，可能没有权限或者没有数据";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
        }

        protected override void Dispose(Boolean disposing)
        {
            if (_disposed) return;
            // Handlers are removed whether or not disposing is true, so the phone model stops
            // calling into this item either way.
            CancelSubscribes();
            if (disposing)
            {
                _contactList.Clear();
                _contactGroupList.Clear();
            }
            _disposed = true;
        }

        public override void CancelSubscribes()
        {
            var pm = PhoneModuleInterface.PhoneModel;
            if (pm != null)
            {
                pm.ContactSummaryRequesting -= OnContactSummaryRequesting;
                pm.ContactSummaryLoaded -= OnContactSummaryLoaded;
                pm.ContactDetailInfoLoading -= pm_ContactDetailInfoLoading;
            }
        }

        public override int ModuleId
        {
            get { return (int)BackupRestoreModule.ContactsModule; }
        }
        public override void UpdateSelectable()
        {
            // Same selection rule as after loading: selectable and selected only when at least one
            // contact is held.
            if (_contactList.Count > 0)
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
            //contact已在外部loader好
            return true;
        }
        public override Boolean ExecuteBackup(string directory)
        {
            if (_disposed)
            {
                return false;
            }

            // ProceedCount goes back to 0 so the progress restarts for the backup pass.
            CurrentState = BackupItemState.BIS_DoingBackup;
            ProceedCount = 0;

            var cc = new ContactCodec();

            // Groups are added first; a cancel here returns true without any file being written.
            foreach (var c in _contactGroupList)
            {
                cc.AddGroup(c);

                if (IsCancelSetted)
                {
                    return true;
                }
            }

            bool done = false;

            // Polls once a second until the phone model reports every contact detail loaded, while
            // pm_ContactDetailInfoLoading keeps updating ProceedCount. If the phone model is gone,
            // the loop ends and the contacts already held are written.
            while (!done)
            {
                var pm = PhoneModuleInterface.PhoneModel;
                if (pm != null)
                {
                    if (pm.IsAllContactDetailInfoLoaded())
                    {
                        done = true;
                        // Sets progress to 100 percent once the details are complete.
                        ProceedCount = _contactList.Count;
                    }

                    if (IsCancelSetted)
                    {
                        return true;
                    }

                    System.Threading.Thread.Sleep(1000);

                    if (IsCancelSetted)
                    {
                        return true;
                    }
                }
                else
                {
                    done = true;
                }
            }
            
            _contactList.ForEach(it => cc.AddContact(it));

            if (IsCancelSetted)
            {
                return true;
            }


            // The result of SaveToFile is returned, but the state becomes BIS_BackupComplete
            // whichever way the save went.
            var ret = cc.SaveToFile(directory + "\\contact.vcf");
            CurrentState = BackupItemState.BIS_BackupComplete;

            return ret;
        }
    }
}
