/*
 * Keeps an observable list of phone contacts in step with a phone model and a connection manager,
 * and exposes the selection, loading and edit-panel state a contact page binds to. The constructor
 * subscribes to the model's load, create, update and delete events and to connect and disconnect
 * events. Most handlers do their work on a background task and push each collection change onto
 * the WPF dispatcher. A checkbox change on a ContactItem raises Selected, which schedules
 * UpdateState; UpdateState recomputes the all-selected and any-selected flags, and those flags
 * gate the delete command. Create and edit requests go to the model asynchronously and come back
 * through its events. ManualDispose detaches the handlers the constructor attached.
 */
#define DEBUG_THIS
#define TRACE

#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using Elvidor.Business;
using Elvidor.Phone;
using Elvidor.Backup;
using Elvidor.Helper;
using log4net;
using System.Threading;
using System.Windows.Threading;
using Elvidor.Statis;
using Microsoft.Win32;
using FrameworkDiagnostics = System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;
using Elvidor.PhoneManagementCenter.Internel;

#endregion Using Directives

namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    ///     Represents the ContactManager mode.
    /// </summary>
    public class ContactManagerViewModel : ModelBase
    {
        #region Event

        /// <summary>
        /// Occurs when 路由选择会话消息联系人
        /// </summary>
        public event EventHandler ToSelectItemRoute;

        /// <summary>
        /// Raised by SetNewCreateFolderFocus with the item and its index in ContactList, after a
        /// 500 ms pause on the calling thread.
        /// </summary>
        public event Action<ContactItem, int> FocusSelectedItem;

        #endregion

        #region Init ContactManager

        /// <summary>
        /// Set only through SetNewContactInfo and read by NewOneContact. It is not cleared after
        /// use, so a later create reuses the old value unless the setter runs again.
        /// </summary>
        private string _newContactName;

        private string _newContactPhoneNum;

        private string _newContactOtherNum;


        /// <summary>
        /// 是否正在加载联系人
        /// </summary>
        private bool _isLoadingContent = true;

        /// <summary>
        ///     Initializes a new instance of the ContactManagerViewModel class.
        /// </summary>
        public ContactManagerViewModel()
        {
            // Created before anything else because the CollectionChanged hook and
            // LoadPhoneContactInfo below both use it.
            ContactList = new ObservableCollection<ContactItem>();

            this.NewContactCommand = new RelayCommand(this.OnNewContact);
            this.RefreshCommand = new RelayCommand(this.OnRefresh);

            // Events are hooked only if a model exists at construction. If it is null here, this
            // instance never receives contact load, create, update or delete events.
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if ( phoneModel != null )
            {
                phoneModel.ContactDetailLoaded += pm_ContactDetailLoaded;
                phoneModel.ContactDeleted += pm_ContactDeleted;
                phoneModel.ContactCreated += pm_ContactCreated;
                phoneModel.ContactUpdate += pm_ContactUpdate;
            }

            IConnectionManager connectionMgr = Elvidor.Phone.PhoneModuleInterface.ConnectionManager;
            if (connectionMgr != null)
            {
                connectionMgr.ConnectionLosed += this.OnConnectionLosed;
                connectionMgr.ConnectionEstablished += this.OnConnectionEstablished;

                // Connected starts from whether a connection is already open. If the connection
                // manager is null, it keeps its default of false.
                if (connectionMgr.GetCurrentConnection() == null)
                {
                    Connected = false;
                }
                else
                {
                    Connected = true;
                }
            }

            _logger =  log4net.LogManager.GetLogger("PhoneManagementCenter");

            // Keeps IsNoContactInfo in step with the list. The handler treats an empty list during
            // loading differently from an empty list after loading.
            this.ContactList.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(ContactList_CollectionChanged);

            // 页面晚于加载打开时，取已加载的联系人
            if (Connected)
            {
                // When the page opens after the device is already connected, the contacts may
                // already be loaded, so they are taken from the model now instead of waiting for
                // ContactDetailLoaded.
                LoadPhoneContactInfo();
            }
        }

        /// <summary>
        /// Ignored while a load is in progress. For each contact in the event, a fresh ContactItem
        /// replaces CurSelectedContactItem at that item's own index. The index is not looked up by
        /// record id. For example, if the selected item sits at index 3, index 3 is removed and the
        /// new item is inserted at 3, keeping the list order.
        /// </summary>
        private void pm_ContactUpdate(object sender, ContactListEventArgs e)
        {
            if (IsLoadingContent)
            {
                return;
            }

            if (e != null && e.Contacts.Count >= 0)
            {
                List<ContactItem> tempList = new List<ContactItem>();
                foreach (Contact c in e.Contacts)
                {
                    ContactItem ct = new ContactItem(c);
                    // Selected is set before PropertyChanged is hooked, so this assignment does
                    // not schedule UpdateState.
                    ct.Selected = true; 
                    ct.PropertyChanged += this.OnContactItemPropertyChanged;
                    tempList.Add(ct);
                    // Invoke is synchronous, so the swap has finished before
                    // CurSelectedContactItem moves to the new item on the next line.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(()=>{
                        int i = ContactList.IndexOf(CurSelectedContactItem);
                        ContactList.Remove(CurSelectedContactItem);
                        ContactList.Insert(i, ct);  
                        CommonTipUI.ShowTip("联系人编辑完成");
                    }));
                    // The setter calls UpdataEditInfo, which refreshes the edit panel's name and
                    // number fields from the new item.
                    CurSelectedContactItem = ct;
                       
                }
                // The number-attribution lookup for the replaced items runs on its own task.
                QueryPhoneNumberAttribution(tempList);
               
            }
        }

        /// <summary>
        /// Each created contact is inserted at the top of the list, already checked, and gets its
        /// own attribution query. Focus is then requested at index 0.
        /// </summary>
        private void pm_ContactCreated(object sender, ContactListEventArgs e)
        {                                  
            if (e != null && e.Contacts.Count >= 0)
            {
                foreach (Contact c in e.Contacts)
                {
                    ContactItem ct = new ContactItem(c);
                    ct.Selected = true; 
                    ct.PropertyChanged += this.OnContactItemPropertyChanged;
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        ContactList.Insert(0, ct);
                    }));
                    List<ContactItem> tempList = new List<ContactItem>();
                    tempList.Add(ct);
                    QueryPhoneNumberAttribution(tempList);
                    // This sleeps 500 ms on the thread that raised ContactCreated for each created
                    // contact before FocusSelectedItem fires.
                    SetNewCreateFolderFocus(ct,0);
                }          
            }
        }


        /// <summary>
        /// There are three outcomes. An empty list while loading hides the empty state, because
        /// Clear runs at the start of a load. An empty list after loading shows the empty state.
        /// Any non-empty list hides it.
        /// </summary>
        private void ContactList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (this.ContactList.Count == 0)
            {
                if (IsLoadingContent)
                {
                    IsNoContactInfo = false;
                    return;
                }

                IsNoContactInfo = true;
                return;
            }
            IsNoContactInfo = false;
            
        }


        /// <summary>
        /// Deletion runs on a background task. Matching items are gathered under the lock, then
        /// removed one at a time on the dispatcher, and UpdateState runs last. If the current
        /// selection is among the deleted contacts, it is cleared, which also hides the edit panel.
        /// </summary>
        private void pm_ContactDeleted(object sender, ContactListEventArgs e)
        {
            if (e != null)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {

                        ObservableCollection<ContactItem> tempList;
                        // The lock only excludes other blocks that lock ContactList, such as
                        // OnDeleteSelectedContact, SetFileInfoListViewSelected and
                        // SetDefaultSelectedItme.
                        lock (ContactList)
                        { 
                             tempList = new ObservableCollection<ContactItem>();
                             foreach ( ContactItem item in this.ContactList )
                             {
                                 foreach ( Contact deleteItem in e.Contacts )
                                 {
                                     // Items are matched by RecordId with a nested loop, so the
                                     // cost is list size times deleted count. For example, 500
                                     // items and 20 deletions make 10,000 comparisons. The handler
                                     // is detached so the removed item no longer schedules
                                     // UpdateState.
                                     if ( deleteItem.RecordId == item.PhoneContactEntity.RecordId )
                                     {
                                         item.PropertyChanged -= OnContactItemPropertyChanged;
                                         tempList.Add(item);
                                     }
                                     if(CurSelectedContactItem != null && deleteItem.RecordId == CurSelectedContactItem.PhoneContactEntity.RecordId)
                                     {
                                         CurSelectedContactItem = null;
                                     }
                                 }
                             }
                             Elvidor.Statis.PerformanceCounter.Get1();
                        }
                        foreach ( ContactItem item in tempList)
                        {
                            // Each item is removed and then disposed on the UI thread, one
                            // synchronous Invoke per item.
                            Application.Current.Dispatcher.Invoke(new Action(() => {
                                ContactList.Remove(item);
                                item.Dispose();
                            }));
                            // The worker pauses 1 ms between removals rather than removing
                            // everything in one dispatcher call.
                            Thread.Sleep(1);
                        }
                        // Recomputes the selection flags after all removals. It also sets
                        // IsNoContactInfo when the list ended up empty.
                        Application.Current.Dispatcher.Invoke(new Action(() => {
                            UpdateState();
                        })  
                        );
                    }
                    catch (Exception _ex)
                    {
                        // Failures are only logged. Nothing escapes the task.
                        _logger.Error("pm_ContactDeleted execute failed. Error : " + _ex.Message);
                    }                    
                });
            }         
        }

        /// <summary>
        /// 删除联系人
        /// </summary>
        private ICommand _deleteSelectedContactsCommand;
        /// <summary>
        /// Created lazily on first read. CanExecute returns IsAnyContactItemSelected, so the
        /// command is enabled only while UpdateState has found at least one checked item.
        /// </summary>
        public ICommand DeleteSelectedContactsCommand
        {
            get
            {
               
                if (_deleteSelectedContactsCommand == null)
                    _deleteSelectedContactsCommand =
                      new RelayCommand(OnDeleteSelectedContact,
                                       param => IsAnyContactItemSelected);

                return _deleteSelectedContactsCommand;
              
            }
        }

        /// <summary>
        /// 新建联系人命令响应
        /// </summary>
        public RelayCommand NewContactCommand
        {
            get;
            set;
        }

        /// <summary>
        /// 刷新命令响应
        /// </summary>
        public RelayCommand RefreshCommand
        {
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the List used to represent the contact list.
        /// </summary>
        public ObservableCollection<ContactItem> ContactList
        {
            get;
            set;
        }

        /// <summary>
        /// Assigned in the constructor after the event subscriptions. Used by the background
        /// handlers to log caught exceptions.
        /// </summary>
        private ILog _logger;

        /// <summary>
        /// 没有联系人标志
        /// </summary>
        private bool _isNoContactInfo;

        /// <summary>
        /// 设置标志
        /// </summary>
        public bool IsNoContactInfo
        {
            get { return _isNoContactInfo; }

            set
            {
                if (_isNoContactInfo != value)
                {
                    _isNoContactInfo = value;
                    // The select-all checkbox is usable only when there are contacts and no load
                    // is running. The value is recomputed here and in IsLoadingContent's setter
                    // because it depends on both flags.
                    IsEnabledAllChecklBox = !IsNoContactInfo && !IsLoadingContent;
                    this.RaisePropertyChanged("IsNoContactInfo");
                }

            }
        }
        /// <summary>
        /// 全选联系人checkbox是否可用
        /// </summary>
        private bool _isEnabledAllChecklBox;

        /// <summary>
        /// 设置标志
        /// </summary>
        public bool IsEnabledAllChecklBox
        {
            get { return _isEnabledAllChecklBox; }

            set
            {
                if (_isEnabledAllChecklBox != value)
                {
                    _isEnabledAllChecklBox = value;

                    this.RaisePropertyChanged("IsEnabledAllChecklBox");
                }

            }
        }

        private bool _isAllContactItemSelected;

        /// <summary>
        /// Setter is private. The value is written by UpdateState, OnRefresh and the connection
        /// handlers.
        /// </summary>
        public bool IsAllContactItemSelected
        {
            get
            {
                return _isAllContactItemSelected;
            }
            private set
            {
                if (_isAllContactItemSelected != value)
                {

                    _isAllContactItemSelected = value;
                    this.RaisePropertyChanged("IsAllContactItemSelected");
                }
            }
        }



        /// <summary>
        /// Computed on read. Its change notification is raised from IsLoadingContent's setter,
        /// since it has no field of its own.
        /// </summary>
        public bool IsCanRefreshing
        {
            get
            {
                return !IsLoadingContent;
            }
        }
        /// <summary>
        /// 设置正在交换数据标志
        /// </summary>
        public bool IsLoadingContent
        {
            get { return _isLoadingContent; }

            set
            {
                if (_isLoadingContent != value)
                {
                    _isLoadingContent = value;
                    this.RaisePropertyChanged("IsLoadingContent");
                    this.RaisePropertyChanged("IsCanRefreshing");
                    IsEnabledAllChecklBox = !IsNoContactInfo && !IsLoadingContent;
                    // Starting a load forces the empty state off. If IsNoContactInfo was true, its
                    // setter recomputes the checkbox again. With loading true, the checkbox stays
                    // disabled either way.
                    if (IsLoadingContent)
                    {
                        IsNoContactInfo = false;
                    }
                }

            }
        }


        /// <summary>
        /// Written by SetDefaultSelectedItme and read by SelectDefaultSelectedItme to restore focus
        /// after routing from a message.
        /// </summary>
        public ContactItem DefualtSelectedContactItem { get; set; }
        private ContactItem _curSelectedContactItem;
        public ContactItem CurSelectedContactItem
        {
            get { return _curSelectedContactItem; }
            set
            {
                if (_curSelectedContactItem != value)
                {
                    _curSelectedContactItem = value;
                    // Every change of the current item refreshes the edit panel. A null item hides
                    // the panel.
                    UpdataEditInfo(value);
                }
            }
        }

        private bool _isShowContactEidtArea;

        /// <summary>
        /// 是否显示联系人面板
        /// </summary>
        public bool IsShowContactEidtArea
        {
            get { return _isShowContactEidtArea; }
            set {
                if (_isShowContactEidtArea != value)
                {
                    _isShowContactEidtArea = value;
                   
                    this.RaisePropertyChanged("IsShowContactEidtArea");
                }
            
            }

        }


        private string _curSelContactItemName;

        public string CurSelContactItemName
        {
            get { return  _curSelContactItemName; }
            set {
                if ( _curSelContactItemName != value)
                {
                    _curSelContactItemName = value;
                    this.RaisePropertyChanged("CurSelContactItemName");

                }
            
            }

        }

        private string _curItemFristPhoneNumber;
        public string CurItemFristPhoneNumber
        {
            get { return _curItemFristPhoneNumber; }
            set
            {
                if (_curItemFristPhoneNumber != value)
                {
                    _curItemFristPhoneNumber = value;
                    this.RaisePropertyChanged("CurItemFristPhoneNumber");

                }

            }

        }
        
        private string _curItemSecondPhoneNumber;
        public string CurItemSecondPhoneNumber
        {
            get { return _curItemSecondPhoneNumber; }
            set
            {
                if (_curItemSecondPhoneNumber != value)
                {
                    _curItemSecondPhoneNumber = value;
                    this.RaisePropertyChanged("CurItemSecondPhoneNumber");
                    // IsHasSecondPhoneNumber follows whether the second number is non-empty. The
                    // return only skips the assignment to true.
                    if(string.IsNullOrEmpty(_curItemSecondPhoneNumber))
                    {
                        IsHasSecondPhoneNumber = false;
                        return;
                    }
                    
                    IsHasSecondPhoneNumber = true;
                

                }

            }

        }

        private bool _isHasSecondPhoneNumber;
        public bool IsHasSecondPhoneNumber
        {
            get { return _isHasSecondPhoneNumber; }
            set
            {
                if (_isHasSecondPhoneNumber != value)
                {
                    _isHasSecondPhoneNumber = value;
                    this.RaisePropertyChanged("IsHasSecondPhoneNumber");

                }

            }

        }

        private bool _isAnyContactItemSelected;
        /// <summary>
        /// Public setter, also written directly by OnConnectionEstablished. The delete command's
        /// CanExecute reads this value.
        /// </summary>
        public bool IsAnyContactItemSelected
        {
            get { return _isAnyContactItemSelected; }
            set
            {
                if (_isAnyContactItemSelected != value)
                {
                    _isAnyContactItemSelected = value;
                    this.RaisePropertyChanged("IsAnyContactItemSelected");

                }

            }
        }

        /// <summary>
        /// 设置是否连接设备
        /// </summary>
        private bool _bConnected;
        /// <summary>
        /// Set by the constructor and the two connection handlers. A true value at construction
        /// triggers the immediate contact load.
        /// </summary>
        public bool Connected
        {
            get { return _bConnected; }

            set
            {
                if (_bConnected != value)
                {
                    _bConnected = value;
                    this.RaisePropertyChanged("Connected");

                }
            }
        }


        #region 删除进度条
        /// <summary>
        /// 删除联系人总数
        /// </summary>
        private int _iDeleteContactTotalCount;
        /// <summary>
        /// Changing the total or the deleted count also raises IDeleteProgresse, because the
        /// percentage is computed from both.
        /// </summary>
        public int IDeleteContactTotalCount
        {
            get 
            {
                return _iDeleteContactTotalCount; 
            }

            set
            {
                if (_iDeleteContactTotalCount != value)
                {
                    _iDeleteContactTotalCount = value;
                    this.RaisePropertyChanged("IDeleteContactTotalCount");
                    this.RaisePropertyChanged("IDeleteProgresse");
                }
            }
        }

        /// <summary>
        /// 已删除联系人数
        /// </summary>
        private int _iDeleteCount;
        public int IDeleteCount
        {
            get
            {
                return _iDeleteCount;
            }

            set
            {
                if (_iDeleteCount != value)
                {
                    _iDeleteCount = value;
                    this.RaisePropertyChanged("IDeleteCount");
                    this.RaisePropertyChanged("IDeleteProgresse");
                }
            }
        }

        public int IDeleteProgresse
        {
            get
            {
                if (IDeleteContactTotalCount == 0)
                {
                    return 0;
                }
                // Integer percentage, truncated. For example, 7 of 20 gives 700 / 20 = 35, and 1
                // of 3 gives 33. A total of zero returns 0 instead of dividing.
                return IDeleteCount * 100 / IDeleteContactTotalCount;
            }

        }
        #endregion
        #endregion Init ContactManager

        #region Event Respons

        /// <summary>
        /// 刷新
        /// </summary>
        /// <param name="obj"></param>
        private void OnRefresh(object obj)
        {
            // Unchecks every item on a background task and clears the current selection, then asks
            // the model to reload. The new contacts arrive through pm_ContactDetailLoaded.
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if ( phoneModel != null )
            {
                SetFileInfoListViewSelected(false);
                CurSelectedContactItem = null;
                phoneModel.RefershContactAsync();
            }
            // The loading state is entered even when there is no model, so IsCanRefreshing becomes
            // false either way.
            this.IsLoadingContent = true;
            IsAllContactItemSelected = false;
        }

        /// <summary>
        /// 创建新联系人
        /// </summary>
        /// <param name="obj"></param>
        private void OnNewContact(object obj)
        {
            // Modal dialog owned by the main window. Only a true dialog result leads to a create
            // request, built from the fields staged by SetNewContactInfo.
            NewContactWindow newCtWindow = new NewContactWindow(this);
            newCtWindow.Owner = App.Current.MainWindow;
            Elvidor.Statis.ModuleInterface.Action(24002, 1, 0, "NewContactButton", "");
            if (newCtWindow.ShowDialog() == true)
            {
                NewOneContact(false);
            }
        }

        /// <summary>
        /// Builds one Contact with one name entry and up to two phone entries, then passes it to
        /// the model asynchronously. The new row is added later, in pm_ContactCreated, not here.
        /// </summary>
        private void NewOneContact(bool isNewOne)
        {
           
                try
                {
                    _logger.Debug("**********start NewOneContact ");
                    List<Elvidor.Backup.Contact> newContactList = new List<Elvidor.Backup.Contact>();
                    Contact newContact = new Contact();
                    ContactDataItem itemName = new ContactDataItem(newContact);
                   
                    itemName.NameFirstName = this._newContactName;
                    // The name entry is added even when the staged name is null or empty. The
                    // phone entries are added only when their strings are non-empty.
                    newContact.Names.Add(itemName);

                    if (!string.IsNullOrEmpty(_newContactPhoneNum))
                    {
                        itemName = new ContactDataItem(newContact);
                        itemName.PhoneNumber = _newContactPhoneNum;
                        newContact.Phones.Add(itemName);
                    }

                    if (!string.IsNullOrEmpty(_newContactOtherNum))
                    {
                        itemName = new ContactDataItem(newContact);
                        itemName.PhoneNumber = _newContactOtherNum;
                        newContact.Phones.Add(itemName);
                    }

                    newContactList.Add(newContact);
                    IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                     if (phoneModel != null)
                    {
                         phoneModel.ContactCreateAsync(newContactList);
                    }
                 
              
                }
                catch ( Exception  _ex)
                {
                    // Errors are logged and swallowed, so a failed create leaves the list
                    // unchanged and shows nothing to the user.
                    _logger.Error("**********NewOneContact failed. Error : " + _ex.Message);
                }
        }

        private void SetNewCreateFolderFocus(ContactItem ct, int index)
        {
            try
            {
                // The 500 ms pause happens on whichever thread calls this: the ContactCreated
                // event thread, or the caller of SelectDefaultSelectedItme.
                Thread.Sleep(500);
                Action<ContactItem, int> handler = FocusSelectedItem;
                if (handler != null)
                {
                    handler(ct, index);
                }
            }
            catch (Exception _ex)
            {
                // RethrowInGui decides the outcome. If it returns false, the exception is rethrown
                // with its stack intact.
                if (DispatchedException.RethrowInGui(_ex)) { }
                else { throw; }
            }
        }

        /// <summary>
        /// 删除联系人
        /// </summary>
        /// <param name="obj"></param>
        private void OnDeleteSelectedContact(object obj)
        {
            // Only Cancel aborts. Any other result goes on to delete every checked item, collected
            // under the list lock.
            if (MessageBoxUI.Show("确定要删除选中项？", "提示", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                return;
            Elvidor.Statis.ModuleInterface.Action(24002, 1, 0, "DeleteButton", "");
            List<ContactItem> deleteContactList = new List<ContactItem>();  //用于取消列表选中后，返回选中状态
            List<Contact> tempContactList = new List<Contact>();
            lock (ContactList)
            {
                foreach (ContactItem ct in ContactList)
                {
                    if (ct.Selected)  //勾选后
                    {
                        deleteContactList.Add(ct);
                        tempContactList.Add(ct.PhoneContactEntity);
                    }
                }
            }     
            // The list itself is updated when the model raises ContactDeleted, not by this call.
            DeleteContactList(tempContactList);
        }


        /// <summary>
        /// Wraps the current selection as a one-item delete. It dereferences
        /// _curSelectedContactItem, so a selection must exist.
        /// </summary>
        private void DeleteSingleSelectedContact()
        {
            List<ContactItem> deleteContactList = new List<ContactItem>();  //用于取消列表选中后，返回选中状态
            List<Contact> tempContactList = new List<Contact>();
            deleteContactList.Add(_curSelectedContactItem);

            tempContactList.Add(_curSelectedContactItem.PhoneContactEntity);
            DeleteContactList(tempContactList);
        }

        /// <summary>
        /// ContactDeleteViewModel receives the contacts along with the dialog text. ShowDialog
        /// blocks the caller until the progress window closes.
        /// </summary>
        private void DeleteContactList(List<Contact> tempContactList)
        {
            string dialogTitle = "联系人删除";
            string tipContent = "正在删除联系人...";


            ContactDeleteViewModel contactDeleteViewModel = new ContactDeleteViewModel(dialogTitle, tipContent, tempContactList);
            ProgressShowWindow2 progressWindow = new ProgressShowWindow2(contactDeleteViewModel);
            progressWindow.Owner = System.Windows.Application.Current.MainWindow;
            progressWindow.ShowDialog();
        }



        #endregion Event Respons

        /// <summary>
        /// 当联系人选择项发生变化时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnContactItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Selected changes matter. BeginInvoke moves UpdateState onto the UI thread,
            // because Selected can change on a worker, as in SetFileInfoListViewSelected.
            if (e.PropertyName == "Selected")
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.UpdateState();
                }));
            }
        }


        private void UpdateState()
        {

            try
            {
                // VerifyAccess throws off the dispatcher thread, and the catch makes the method
                // return silently. The flags are therefore only recomputed on the UI thread.
                System.Windows.Application.Current.Dispatcher.VerifyAccess();
            }
            catch
            {
                return;
            }

            int selectCount = 0;
            foreach (ContactItem item in ContactList)
            {
                if (item.Selected)
                {
                    selectCount++;
                }
            }
            // For example, 5 items with 5 checked gives all-selected true, and 5 with 3 checked
            // gives false. An empty list always gives false rather than a vacuous true.
            if (ContactList.Count() != 0)
            {
                IsAllContactItemSelected = ContactList.Count() == selectCount;
            }
            else
            {
                IsAllContactItemSelected = false;
            }

            IsAnyContactItemSelected = selectCount > 0;

            // This only ever sets the empty flag. Clearing it when items arrive is left to
            // ContactList_CollectionChanged.
            if (this.ContactList.Count == 0)
            {
                IsNoContactInfo = true;
            }
        }

          /// <summary>
          /// Copies the item's name and first and second numbers into the bound edit fields.
          /// Setting the second number also updates IsHasSecondPhoneNumber.
          /// </summary>
          private void UpdataEditInfo(ContactItem curContactItem)
        {
            if (curContactItem == null)
            {
                IsShowContactEidtArea = false;
                return;
            }
            IsShowContactEidtArea = true;
            CurSelContactItemName = curContactItem.ContactName;
            CurItemFristPhoneNumber = curContactItem.FristPhoneNumber;
            CurItemSecondPhoneNumber = curContactItem.SecondPhoneNumber;

        }
        /// <summary>
        /// PhoneModel组合完成后再抛出，得到联系人项
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pm_ContactDetailLoaded(object sender, ContactListEventArgs e)
        {
            // Performs a full reload. A task clears the list on the UI thread, then adds one item
            // per contact, each with its own synchronous Invoke and a 1 ms pause. It then queries
            // attribution for all added items.
            if (e != null)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            ContactList.Clear();
                        }
                        )
                    );

                        List<ContactItem> tempList = new List<ContactItem>();
                        IList<Contact> data = e.Contacts;
                        if (data.Count != 0)
                        {
                            foreach (Contact contact in data)
                            {
                                Application.Current.Dispatcher.Invoke(
                                 new Action(() =>
                                 {
                                     // Here the ContactItem is built on the UI thread, unlike in
                                     // LoadPhoneContactInfo.
                                     ContactItem ct = new ContactItem(contact);
                                     ct.PropertyChanged += this.OnContactItemPropertyChanged;
                                     ContactList.Add(ct);
                                     tempList.Add(ct);
                                 }
                                 )
                                );

                                Thread.Sleep(1);
                            }


                            QueryPhoneNumberAttribution(tempList);
                        }
                    }

                    catch (Exception _ex)
                    {
                        _logger.Error("pm_ContactDetailLoaded execute failed. Error : " + _ex.Message);
                    }
                });

            }

            // This runs as soon as the task is started, without waiting for it. The count check
            // below therefore sees whatever the task has added so far.
            this.IsLoadingContent = false;

            lock (ContactList)
            {
                if (this.ContactList.Count == 0)
                {
                    IsNoContactInfo = true;
                }
                else
                {
                    IsEnabledAllChecklBox = !IsNoContactInfo && !IsLoadingContent;
                }
            }
        }

        /// <summary>
        /// 查询号码归属地
        /// </summary>
        /// <param name="tempList"></param>
        private void QueryPhoneNumberAttribution(List<ContactItem> tempList)
        {
            // Runs on a background task. It does nothing unless there is both an open connection
            // and a connection manager. The item list goes to the connection as passed.
            Task.Factory.StartNew(()=>
            {
                IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
                IConnectionManager _connectionManager = PhoneModuleInterface.ConnectionManager;
                if (connection == null || _connectionManager == null)
                {
                    return;
                }

                connection.PimQueryPhoneNumberAttribution(tempList);
            });
        }

        #region Event handle


        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            // Application.Current is null once the application has shut down, so the handler
            // returns without touching state.
            if (System.Windows.Application.Current == null)
            {
                return;
            }
            // Resets the page to a fresh loading state on the UI thread. The list is not cleared
            // here; contacts arrive later through ContactDetailLoaded.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Connected = true;
                IsLoadingContent = true;
                IsNoContactInfo = false;
                IsAllContactItemSelected = false;
                Connected = true;
                CurSelectedContactItem = null;
                IsAnyContactItemSelected = false;
            }));
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            // These flags are set on the calling thread. The list clear is posted to the
            // dispatcher, and the lock is held only while posting, not while clearing.
            IsLoadingContent = false;
            IsAllContactItemSelected = false;
            Connected = false;
            lock (ContactList)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ContactList.Clear();
                    CurSelectedContactItem = null;
                    // Runs after the clear, so the selection flags fall to false and
                    // IsNoContactInfo becomes true.
                    this.UpdateState();
                }));
            }
        }

        /// <summary>
        /// 通过model取得所有联系人信息
        /// </summary>
        private void LoadPhoneContactInfo()
        {
            // If the model reports every contact detail as loaded, the list is rebuilt from
            // TakeContacts now. Otherwise the page enters loading and waits for
            // ContactDetailLoaded.
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel == null)
            {
                return;
            }

            if (phoneModel.IsAllContactDetailInfoLoaded())
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(
                        () =>
                        {
                            this.IsLoadingContent = false;
                            IsAllContactItemSelected = false;
                            lock (ContactList)
                            {
                                ContactList.Clear();
                            }
                        }
                    ));
                    // TakeContacts runs on the calling thread. Items are built there too, and each
                    // is added with a synchronous Invoke.
                    IList<Elvidor.Backup.Contact> contactList = phoneModel.TakeContacts();

                    foreach (Contact contact in contactList)
                    {
                        Contact tempContact = contact;
                        ContactItem temp = new ContactItem(tempContact);
                        temp.PropertyChanged += this.OnContactItemPropertyChanged;
                        Application.Current.Dispatcher.Invoke(
                              new Action(() =>
                                  {
                                      ContactList.Add(temp);
                                  }
                              )
                        );
                    }
                    // ToList takes a snapshot of the list, so the background attribution query
                    // gets its own list rather than the bound collection.
                    QueryPhoneNumberAttribution(new List<ContactItem>(ContactList.ToList<ContactItem>()));
            }
            else
            {
                this.IsLoadingContent = true;
            }

        }

        #endregion

        /// <summary>
        /// 选择列表项触发的事件
        /// </summary>
        /// <param name="contactItem"></param>
        public void SelectedChanged(ContactItem contactItem)
        {
            // Routes through the setter, so the edit panel follows the list's selection.
            CurSelectedContactItem = contactItem;
        }    

        /// <summary>
        /// 重置所有列表选中状态
        /// </summary>
        /// <param name="isSelected"></param>
        public void SetFileInfoListViewSelected(bool isSelected)
        {
            // Runs on a background task and is not awaited, so callers such as OnRefresh continue
            // at once. Each item's Selected change posts an UpdateState to the dispatcher.
            Task.Factory.StartNew(() =>
            {
                lock (ContactList)
                {
                    foreach (ContactItem item in this.ContactList)
                    {
                        item.Selected = isSelected;
                    }
                }
            });
        }

        /// <summary>
        /// Only stores the three strings. NewOneContact reads them after the dialog confirms.
        /// </summary>
        public void SetNewContactInfo(string newConatactName, string newContactPhoneNum, string newContactOtherNum)
        {
            _newContactName = newConatactName;
            _newContactPhoneNum = newContactPhoneNum;
            _newContactOtherNum = newContactOtherNum;
        }


        /// <summary>
        /// Returns early when name and both numbers are unchanged. Otherwise it rewrites the
        /// selected contact's entity in place: the names become a single entry, and the phones are
        /// cleared and refilled with up to two non-empty numbers. The entity is then sent to the
        /// model, and the list row is replaced when ContactUpdate fires.
        /// </summary>
        public void EditCurSelContect(string newConatactName, string newContactPhoneNum, string newContactOtherNum)
        {
            try
            {
                if (newConatactName == _curSelectedContactItem.ContactName && newContactPhoneNum == _curSelectedContactItem.FristPhoneNumber && newContactOtherNum == _curSelectedContactItem.SecondPhoneNumber)
                {
                    return;
                }
                List<Contact> tempList = new List<Contact>();

                CurSelectedContactItem.PhoneContactEntity.Names.Clear();
                ContactDataItem itemName = new ContactDataItem(CurSelectedContactItem.PhoneContactEntity);
                itemName.NameFirstName = newConatactName;
                CurSelectedContactItem.PhoneContactEntity.Names.Add(itemName);

                // Phones are rebuilt rather than patched. For example, clearing only the second
                // number leaves a single phone entry holding the first number.
                CurSelectedContactItem.PhoneContactEntity.Phones.Clear();
                if (!string.IsNullOrEmpty(newContactPhoneNum))
                {
                    itemName = new ContactDataItem(CurSelectedContactItem.PhoneContactEntity);
                    itemName.PhoneNumber = newContactPhoneNum;
                    CurSelectedContactItem.PhoneContactEntity.Phones.Add(itemName);
                }

                if (!string.IsNullOrEmpty(newContactOtherNum))
                {
                    itemName = new ContactDataItem(CurSelectedContactItem.PhoneContactEntity);
                    itemName.PhoneNumber = newContactOtherNum;
                    CurSelectedContactItem.PhoneContactEntity.Phones.Add(itemName);
                }

                tempList.Add(CurSelectedContactItem.PhoneContactEntity);
                IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                if (phoneModel != null)
                {
                    phoneModel.ContactUpdateAsync(tempList);
                }


            }
            catch (Exception _ex)
            {
                // Logged first. Then RethrowInGui decides whether the exception is rethrown.
                _logger.Error("EditCurSelContect failed. Error : " + _ex.Message);
                if (DispatchedException.RethrowInGui(_ex)) { }
                else { throw; }
            }
        }

        #region 弹消息面板后选择对应联系人

        public void RaiseToSelectItemRouteNotify()
        {
            FrameworkDiagnostics.Debug.WriteLine("CALL RaiseToSelectItemRouteNotify", "前往消息@路由进入联系人菜单");

            // Takes the message currently selected in the SMS manager view model. The route event
            // fires only if a contact matching its name and number was found and selected.
            SmsItemViewModel smsItem = ModuleInterface.GetSmsManagerViewModelUniqueInstance().CurSelectedSmsItem;
            bool isExit = SetDefaultSelectedItme(smsItem.Name, smsItem.PhoneNumber);

            EventHandler handler = ToSelectItemRoute;
            if (handler != null)
            {
                if (isExit)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }


        /// <summary>
        /// A contact matches when its first number is a suffix of the given number and its name is
        /// equal. For example, 0012345 against 12345 gives LastIndexOf 2, and 2 + 5 = 7 equals the
        /// length, so it matches. The first match in list order wins.
        /// </summary>
        public bool SetDefaultSelectedItme(string contactName, string contactNumber)
        {
            lock (ContactList)
            {
                if (ContactList.Count > 0)
                {
                    foreach (ContactItem contact in this.ContactList)
                    {
                        if (contactNumber.Contains(contact.FristPhoneNumber))
                        {
                            int index = contactNumber.LastIndexOf(contact.FristPhoneNumber);

                            if ((index + contact.FristPhoneNumber.Length ==
                                 contactNumber.Length) &&
                                (contact.ContactName == contactName))
                            {
                                // The match becomes the current selection and the stored default,
                                // and is checked. CurSelectedContactItem and
                                // DefualtSelectedContactItem refer to the same item.
                                CurSelectedContactItem = contact;
                                CurSelectedContactItem.Selected = true;
                                this.DefualtSelectedContactItem = contact;
                                this.DefualtSelectedContactItem.Selected = true;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public void SelectDefaultSelectedItme()
        {
            if (DefualtSelectedContactItem != null )
            {
                // If the stored item has since left the list, IndexOf yields -1, and that index is
                // passed on to FocusSelectedItem.
                int index = ContactList.IndexOf(DefualtSelectedContactItem);
                SetNewCreateFolderFocus(DefualtSelectedContactItem,index);
            }
        }



        #endregion
        /// <summary>
        /// 手动清除事件关联
        /// </summary>
        public void ManualDispose()
        {
            // Detaches the model and connection handlers added in the constructor, using the
            // instances PhoneModuleInterface returns at this call. Handlers on individual
            // ContactItems are not touched here.
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            
            if ( phoneModel != null )
            {
                phoneModel.ContactDetailLoaded -= pm_ContactDetailLoaded;
                phoneModel.ContactDeleted -= pm_ContactDeleted;
                phoneModel.ContactCreated -= pm_ContactCreated;
                phoneModel.ContactUpdate -= pm_ContactUpdate;
            }

            IConnectionManager connectionMgr = PhoneModuleInterface.ConnectionManager;
            if (connectionMgr != null)
            {
                connectionMgr.ConnectionLosed -= this.OnConnectionLosed;
                connectionMgr.ConnectionEstablished -= this.OnConnectionEstablished;
            }

        }
    }
}
