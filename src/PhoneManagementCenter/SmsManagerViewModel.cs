/*
 * Backs the SMS manager screen: it keeps a cache of all phone messages and contacts, builds one
 * list entry per phone number, and writes the selected conversation into a generated script file
 * that the view is told about through JsFileChangedEvent. Data comes in through phone model and
 * connection manager events, and changes to bound state are pushed through
 * Application.Current.Dispatcher.Invoke. A refresh or a new connection clears two load flags; the
 * summary and contact handlers each set one, and whichever finishes second rebuilds the list. The
 * send, delete and selection commands act on the cached messages and the selected entry. Dispose
 * and CancelSubscribes detach every handler the constructor attached.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Elvidor.Backup;
using Elvidor.Directory;
using Elvidor.Phone;
using Elvidor.PhoneManagementCenter.Internel;
using Elvidor.Business;
using System.Collections.Generic;
using System.Windows.Input;
using Elvidor.Helper;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Elvidor.Statis;

namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    /// Holds the SMS screen's bindable state and commands; each property setter raises change
    /// notification only when the value really changes.
    /// </summary>
    public class SmsManagerViewModel:ModelBase
    {
        #region 变量
        /// <summary>
        /// message路径
        /// </summary>
        private string _messagePath;
        /// <summary>
        /// MessageView.js路径
        /// </summary>
        private string _jsPath;
        /// <summary>
        /// MessageView.htm路径
        /// </summary>
        private string _htmlPath;
        log4net.ILog _logger;


        /// <summary>
        /// Cache of every message loaded from the phone. AllDataLoaded groups it into list entries,
        /// and the delete commands pick from it. The send and delete handlers add to it or remove
        /// from it, and the load and send handlers lock it while changing it.
        /// </summary>
        private List<SMS> _smsList = new List<SMS>();
        /// <summary>
        /// Contacts from the last detail load, used only to look up a display name for each phone
        /// number in AllDataLoaded.
        /// </summary>
        private List<Contact> _contactList = new List<Contact>();

        /// <summary>
        /// True when at least one list entry is checked; DeleteSelectedContactsSmsCommand needs it.
        /// </summary>
        private bool _isAnyContactItemSelected;
        private ICommand _selectAllSmsCommand;
        private ICommand _deleteSelectedContactsSmsCommand;
        private ICommand _refreshCommand;
        private ICommand _listViewSelectionChangedCommand;
        private ICommand _deleteSingleSmsCommand;
        /// <summary>
        /// SIM to send from, set by InitSimInfo; while it stays sim_unknow, IsCanSend stays false
        /// and the send command is disabled.
        /// </summary>
        private SimSendType _simSendType = SimSendType.sim_unknow;

        private string _preparedMessage;
        private ICommand _sendMessageCommand;
        private bool _isWaiting;
        private bool _isAllItemSelected;
        private bool _bConnected = false;
        
        /// <summary>
        /// This flag and _isLoadedSms form a handshake between the two load handlers. Each handler
        /// sets its own flag under lock(this) and rebuilds the list only if the other flag is
        /// already set, so AllDataLoaded runs when the second of the two results arrives.
        /// </summary>
        private bool _isLoadedContactDetail = false;
        private bool _isLoadedSms = false;
        /// <summary>
        /// Starts true, so the commands gated on IsCanRefreshing stay disabled until AllDataLoaded
        /// or a lost connection sets it false.
        /// </summary>
        private bool _isLoadingContent = true;
        private bool _isShowDetailSms;

        /// <summary>
        /// Left-hand list with one entry per phone number. AllDataLoaded replaces it whole, and
        /// pm_MessageDeleted and OnConnectionLosed trim it on the dispatcher.
        /// </summary>
        private ObservableCollection<SmsItemViewModel> _smsItemList;

        /// <summary>
        /// Conversation shown in the detail pane; sending, the generated script and the per-number
        /// counts all use its PhoneNumber.
        /// </summary>
        private SmsItemViewModel _curSelectedSmsItem;
        private bool _isCanSend = false;
        private bool _bHasSmsInfo = false;
        /// <summary>
        /// Set by Dispose so that a second call does not unsubscribe again.
        /// </summary>
        private bool _disposed;
        #endregion


        #region 属性
        /// <summary>
        /// 是否有选中项
        /// </summary>
        public bool IsAnyContactItemSelected
        {
            get { return _isAnyContactItemSelected; }
            set
            {
                if (_isAnyContactItemSelected != value)
                {
                    _isAnyContactItemSelected = value;
                    RaisePropertyChanged("IsAnyContactItemSelected");
                }
            }
        }
        /// <summary>
        /// 全选
        /// </summary>
        public ICommand SelectAllSmsCommand
        {
            get
            {
                if (_selectAllSmsCommand == null)
                {
                    // Enabled only when no load is running; the parameter is expected to be the
                    // check box state as a nullable bool.
                    _selectAllSmsCommand = new RelayCommand(OnSelectAllSms, param => this.IsCanRefreshing);
                }
                return _selectAllSmsCommand;
            }
        }
        /// <summary>
        /// 选择全部
        /// </summary>
        /// <param name="obj"></param>
        private void OnSelectAllSms(object obj)
        {
            // Any parameter that is not a bool leaves the selection untouched. SetListViewSelected
            // sets the entry flags on a background task, while the delete button state is updated
            // here at once, but only if the list has entries.
            bool? isSelected = obj as bool?;
            if (isSelected != null)
            {
                SetListViewSelected(isSelected.Value);
                if (_smsItemList != null && _smsItemList.Count != 0)
                {
                    IsAnyContactItemSelected = isSelected.Value;
                }
            }
        }

        /// <summary>
        /// 删除按钮
        /// </summary>
        public ICommand DeleteSelectedContactsSmsCommand
        {
            get
            {
                if (_deleteSelectedContactsSmsCommand == null)
                {
                    // Needs at least one checked entry and no load in progress.
                    _deleteSelectedContactsSmsCommand = new RelayCommand((param) => OnDeleteSelectedSms(), param1 => this.IsAnyContactItemSelected && this.IsCanRefreshing);
                }
                return _deleteSelectedContactsSmsCommand;
            }
        }

        /// <summary>
        /// 删除选中消息
        /// </summary>
        private void OnDeleteSelectedSms()
        {
            // Only a Cancel result stops the delete.
            var result = MessageBoxUI.Show("确定要删除选中项？", "提示", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }
            // Records a usage action with the statistics module before deleting.
            Elvidor.Statis.ModuleInterface.Action(25002, 1, 0, "DelMultiButton", "");
            // Joining on PhoneNumber picks every cached message whose number belongs to a checked
            // entry, so deleting a list entry deletes its whole conversation. Example: two checked
            // numbers with 3 and 5 cached messages give a list of 8.
            List<SMS> deleteList = (from sms in _smsList
                                    join vm in _smsItemList.Where(y => y.Selected) on sms.PhoneNumber equals vm.PhoneNumber
                                    select sms).ToList();
            DeleteSmsList(deleteList);
        }

        /// <summary>
        /// 删除消息
        /// </summary>
        /// <param name="deleteList"></param>
        private void DeleteSmsList(List<SMS> deleteList)
        {
            string caption = "短信删除";
            string message = "正在删除短信...";
            // The list reaches the progress window through SmsDeleteViewModel. The window is modal
            // over the main window, so this call returns only after it closes. The cache is
            // changed in pm_MessageDeleted, not here.
            ProgressShowWindow2 psw = new ProgressShowWindow2(new SmsDeleteViewModel(caption, message, deleteList));
            psw.Owner = Application.Current.MainWindow;
            psw.ShowDialog();
        }

        /// <summary>
        /// 刷新
        /// </summary>
        public ICommand RefreshCommand
        {
            get
            {
                if (_refreshCommand == null)
                {
                    _refreshCommand = new RelayCommand((param) => OnRefresh(), param1 => this.IsCanRefreshing);
                }
                return _refreshCommand;
            }
        }

        /// <summary>
        /// 刷新命令
        /// </summary>
        private void OnRefresh()
        {
            IPhoneModel pm = PhoneModuleInterface.PhoneModel;
            if (pm != null)
            {
                // Clears the checks and the detail view before requesting data, so old selections
                // do not survive the reload.
                SetListViewSelected(false);
                CurSelectedSmsItem = null;

                pm.RefershContactAsync();
                pm.RefershMessagesAsync();
            }

            // The flags are reset even without a phone model; IsLoadingContent then stays true and
            // the refresh-gated commands stay disabled until a load finishes or the connection is
            // lost.
            _isLoadedContactDetail = false;
            _isLoadedSms = false;
            IsLoadingContent = true;
            IsAllItemSelected = false;
        }
        /// <summary>
        /// item选择变化命令
        /// </summary>
        public ICommand ListViewSelectionChangedCommand
        {
            get
            {
                if (_listViewSelectionChangedCommand == null)
                {
                    _listViewSelectionChangedCommand = new RelayCommand(OnSelectionChanged);
                }
                return _listViewSelectionChangedCommand;
            }
        }

        /// <summary>
        /// on item选择变化
        /// </summary>
        /// <param name="obj"></param>
        private void OnSelectionChanged(object obj)
        {
            // The command parameter must be the ListView itself. Its SelectedItem is toggled, so
            // each selection change flips that entry's check, and then the delete and select-all
            // state is recounted.
            ListView lv = obj as ListView;
            var model = lv.SelectedItem as SmsItemViewModel;

            if (model != null)
            {
                model.Selected = !model.Selected;
            }
            UpdateSelectedState();
        }

        /// <summary>
        /// 删除单个短信
        /// </summary>
        public ICommand DeleteSingleSmsCommand
        {
            get
            {
                if (_deleteSingleSmsCommand == null)
                {
                    _deleteSingleSmsCommand = new RelayCommand(OnDeleteDeleteSingleSms);
                }
                return _deleteSingleSmsCommand;
            }
        }

        /// <summary>
        /// 删除单条短信
        /// </summary>
        /// <param name="obj"></param>
        private void OnDeleteDeleteSingleSms(object obj)
        {
            // Throws InvalidOperationException when not called on the dispatcher thread.
            Application.Current.Dispatcher.VerifyAccess();
            var result = MessageBoxUI.Show("您确定要删除此条短信吗？", "提示", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }
            Elvidor.Statis.ModuleInterface.Action(25002, 1, 0, "DelSingleButton", "");
            // The parameter is the detail control, whose DeleteId holds the MessageId to remove;
            // the filter yields every cached message with that id.
            SmsDetailUserControl detailControl = obj as SmsDetailUserControl;
            long id = detailControl.DeleteId;
            List<SMS> deleteList = _smsList.Where(sms => sms.MessageId == id).ToList();
            DeleteSmsList(deleteList);
        }

        /// <summary>
        /// 消息准备
        /// </summary>
        public string PreparedMessage
        {
            get
            {
                return _preparedMessage;
            }
            set
            {
                if (_preparedMessage != value)
                {
                    _preparedMessage = value;
                    RaisePropertyChanged("PreparedMessage");
                    // Sending is allowed only when a SIM is known and the draft is not empty.
                    // Example: with sim1_send and the text "hi" this becomes true; with sim_unknow
                    // it stays false whatever the text.
                    IsCanSend = _simSendType != SimSendType.sim_unknow && !string.IsNullOrEmpty(_preparedMessage);
                }
            }
        }


        /// <summary>
        /// 发送消息命令
        /// </summary>
        public ICommand SendMessageCommand
        {
            get
            {
                if (_sendMessageCommand == null)
                {
                    // Enabled by IsCanSend, which both PreparedMessage and InitSimInfo recompute.
                    _sendMessageCommand = new RelayCommand(OnSendMessage, param => this.IsCanSend);
                }
                return _sendMessageCommand;
            }
        }

        /// <summary>
        /// 发送SMS
        /// </summary>
        /// <param name="obj"></param>
        void OnSendMessage(object obj)
        {
            Elvidor.Statis.ModuleInterface.Action(25002, 1, 0, "SendButton", "");
            SMS sms = new SMS();
            // SMS_INIT is also the status that WriteMessageToJs treats as the user's own message
            // when it picks a sender label.
            sms.Status = SmsStatus.SMS_INIT;
            sms.PhoneNumber = _curSelectedSmsItem.PhoneNumber;
            DateTime begin = new DateTime(1970, 1, 1, 8, 0, 0);
            // A tick is 100 ns, so the tick difference divided by 10000 is the milliseconds
            // elapsed since begin. Example: one second after begin gives 10,000,000 ticks and a
            // Timestamp of 1000.
            sms.Timestamp = (DateTime.Now.Ticks - begin.Ticks) / 10000;
            sms.Content = _preparedMessage;
            IPhoneModel pm = PhoneModuleInterface.PhoneModel;
            if (pm != null)
            {
                // IsWaiting stays true until pm_MessageSended clears it; the SIM choice is passed
                // as its byte value.
                IsWaiting = true;
                pm.SmsSendAsync(sms, (byte)_simSendType);
            }
        }

        /// <summary>
        /// 是否正在相应发送
        /// </summary>
        public bool IsWaiting
        {
            get { return _isWaiting; }
            set
            {
                if (value == _isWaiting)
                    return;
                _isWaiting = value;
                RaisePropertyChanged("IsWaiting");
            }
        }

       
        /// <summary>
        /// 是否全选
        /// </summary>
        public bool IsAllItemSelected
        {
            get { return _isAllItemSelected; }
            private set
            {
                if (_isAllItemSelected != value)
                {
                    _isAllItemSelected = value;
                    RaisePropertyChanged("IsAllItemSelected");
                }
            }
        }

        /// <summary>
        /// 连接执行状态
        /// </summary>
        public bool Connected
        {
            get { return _bConnected; }
            set
            {
                if (_bConnected != value)
                {
                    _bConnected = value;
                    RaisePropertyChanged("Connected");
                }
            }
        }

        /// <summary>
        /// 是否可以刷新
        /// </summary>
        public bool IsCanRefreshing
        {
            get
            {
                // Derived from IsLoadingContent, whose setter raises change notification for both
                // names.
                return !_isLoadingContent;
            }
        }

        /// <summary>
        /// 是否正在加载内容
        /// </summary>
        public bool IsLoadingContent
        {
            get { return _isLoadingContent; }
            set
            {
                if (_isLoadingContent != value)
                {
                    _isLoadingContent = value;
                    RaisePropertyChanged("IsLoadingContent");
                    RaisePropertyChanged("IsCanRefreshing");
                }
            }
        }

        public bool IsShowDetailSms
        {
            get { return _isShowDetailSms; }
            set
            {
                if (_isShowDetailSms != value)
                {
                    _isShowDetailSms = value;
                    RaisePropertyChanged("IsShowDetailSms");
                }
            }
        }

        /// <summary>
        /// 短信列表
        /// </summary>
        public ObservableCollection<SmsItemViewModel> SmsItemList
        {
            get { return _smsItemList; }
            set
            {
                if (value == _smsItemList)
                    return;

                _smsItemList = value;
                RaisePropertyChanged("SmsItemList");
            }
        }

        /// <summary>
        /// 当前选中的item
        /// </summary>
        public SmsItemViewModel CurSelectedSmsItem
        {
            get { return _curSelectedSmsItem; }
            set
            {
                if (_curSelectedSmsItem != value)
                {
                    _curSelectedSmsItem = value;
                    RaisePropertyChanged("CurSelectedSmsItem");
                    // The detail pane shows only while an entry is selected. Selecting a
                    // conversation clears the draft and regenerates the script for that number
                    // through UpdateMsgHtml.
                    IsShowDetailSms = _curSelectedSmsItem != null;
                    if (_curSelectedSmsItem != null)
                    {
                        UpdateMsgHtml();  
                    }
                }
            }
        }

        /// <summary>
        /// 是否可以发送
        /// </summary>
        public bool IsCanSend
        {
            get { return _isCanSend; }
            set
            {
                if (_isCanSend != value)
                {
                    _isCanSend = value;
                    RaisePropertyChanged("IsCanSend");
                }
            }
        }

        /// <summary>
        /// 是否有消息
        /// </summary>
        public bool BHasSmsInfo
        {
            get { return _bHasSmsInfo; }
            set 
            {
                if (_bHasSmsInfo != value)
                {
                    _bHasSmsInfo = value;
                    RaisePropertyChanged("BHasSmsInfo");
                }
            }
        }

        #endregion

        #region 事件
        /// <summary>
        /// 文件改变通知
        /// </summary>
        public event EventHandler<JsFileChangedEventArgs> JsFileChangedEvent;
        #endregion

        #region 构造
        /// <summary>
        /// 构造函数
        /// </summary>
        public SmsManagerViewModel()
        {
            // The script, page and temp files all live in the message folder under the install
            // path.
            _messagePath = Path.Combine(Elvidor.Directory.ModuleInterface.DirectoryService.GetInstalledPath(), "message");

            _jsPath = Path.Combine(_messagePath, "MessageView.js");
            _htmlPath = Path.Combine(_messagePath, "MessageView.htm");
            _logger = log4net.LogManager.GetLogger("PhoneManagementCenter");

            IPhoneModel pm = PhoneModuleInterface.PhoneModel;
            if (pm != null)
            {
                // Handlers are attached only if a phone model exists at construction.
                // CancelSubscribes removes them with new delegates for the same methods, which
                // works because delegates compare equal by target and method.
                pm.MessageSummaryLoaded += new EventHandler<MessageListEventArgs>(pm_MessageSummaryLoaded);
                pm.MessageSended += new EventHandler<MessageEventArgs>(pm_MessageSended);
                pm.MessageDeleted += new EventHandler<MessageListEventArgs>(pm_MessageDeleted);
                pm.ContactDetailLoaded += new EventHandler<ContactListEventArgs>(pm_ContactDetailLoaded);
            }

            IConnectionManager cm = PhoneModuleInterface.ConnectionManager;
            if (cm != null)
            {
                cm.ConnectionLosed += new Action<ConnectionDeviceAbstract>(OnConnectionLosed);
                cm.ConnectionEstablished += new Action<ConnectionDeviceAbstract>(OnConnectionEstablished);

                // With no current connection nothing is loaded here, and IsLoadingContent keeps
                // its initial true.
                if (cm.GetCurrentConnection() == null)
                {
                    Connected = false;
                }
                else
                {
                    Connected = true;
                    // 页面晚于连接打开时：sim卡信息和短信、联系人
                    InitSimInfo(cm.GetCurrentConnection().SimStatus);
                    OnRefresh();
                }
            }
        }

        #endregion

        #region 方法
        protected override void Dispose(bool disposing)
        {
            // This guard makes Dispose run only once. The disposing argument is not inspected, so
            // the false call from ManualDispose unsubscribes the same way.
            if (this._disposed)
            {
                return;
            }
            CancelSubscribes();
            this._disposed = true;
        }

        public override void CancelSubscribes()
        {
            // Looks up the phone model and connection manager again; removal is skipped for any of
            // them that is null.
            IPhoneModel pm = PhoneModuleInterface.PhoneModel;
            if (pm != null)
            {
                pm.MessageSummaryLoaded -= new EventHandler<MessageListEventArgs>(pm_MessageSummaryLoaded);
                pm.MessageSended -= new EventHandler<MessageEventArgs>(pm_MessageSended);
                pm.MessageDeleted -= new EventHandler<MessageListEventArgs>(pm_MessageDeleted);
                pm.ContactDetailLoaded -= new EventHandler<ContactListEventArgs>(pm_ContactDetailLoaded);
            }

            IConnectionManager cm = PhoneModuleInterface.ConnectionManager;
            if (cm != null)
            {
                cm.ConnectionLosed -= new Action<ConnectionDeviceAbstract>(OnConnectionLosed);
                cm.ConnectionEstablished -= new Action<ConnectionDeviceAbstract>(OnConnectionEstablished);
            }
        }
   

        void pm_MessageSummaryLoaded(object sender, MessageListEventArgs e)
        {
            if (e != null)
            {
                IList<SMS> smsList = e.Messages;
                // The cached list is replaced whole under its lock. A null event argument skips
                // the copy but still counts as this half of the load.
                lock (_smsList)
                {
                    _smsList.Clear();
                    _smsList.AddRange(smsList);
                }
            }

            // Checking the other flag and setting this one inside the same lock means that, of two
            // handlers finishing together, one sees the other's flag set. Example: the summary
            // arrives first, finds the contact flag false and only sets _isLoadedSms; the contacts
            // then arrive, see it true and call AllDataLoaded.
            lock (this)
            {
                if (_isLoadedContactDetail)
                {
                    AllDataLoaded();
                }
                _isLoadedSms = true;
            }
        }


        void pm_ContactDetailLoaded(object sender, ContactListEventArgs e)
        {
            if (e != null)
            {
                IList<Contact> contactList = e.Contacts;
                lock (_contactList)
                {
                    _contactList.Clear();
                    _contactList.AddRange(contactList);
                }
            }

            lock (this)
            {
                // Works like the summary handler: it rebuilds only if the messages are already in.
                if (_isLoadedSms)
                {
                    AllDataLoaded();
                }
                _isLoadedContactDetail = true;
            }   
        }

        /// <summary>
        /// 发送完成事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void pm_MessageSended(object sender, MessageEventArgs e)
        {
            // A null Sms in the result means the send failed; the error box is shown on the UI
            // thread and nothing else changes.
            IsWaiting = false;
            if (e.Sms == null)
            {
                Application.Current.Dispatcher.Invoke((Action)(() => MessageBoxUI.Show("发送失败！")));
                return;
            }

            // On success the draft is cleared, the count and the cache gain the new message, and
            // the conversation script is regenerated. WriteMessageToJs then sets SmsCount again
            // from the cache.
            PreparedMessage = null;
            _curSelectedSmsItem.SmsCount++;
            lock (_smsList)
            {
                _smsList.Add(e.Sms);
            }
            // LastMessage is set on the UI thread.
            Application.Current.Dispatcher.Invoke((Action)(() => { _curSelectedSmsItem.LastMessage = e.Sms.Content; }));
            UpdateMsgHtml();
        }

        void pm_MessageDeleted(object sender, MessageListEventArgs e)
        {
            List<SmsItemViewModel> deleteItemVmList;
            {
                List<SMS> tempList = new List<SMS>();
                // Copies the deleted messages so they can still be matched by number after the
                // cache is trimmed.
                tempList.AddRange(e.Messages);

                // Removes every cached message whose MessageId appears in the deleted list.
                _smsList.RemoveAll(s => tempList.Exists(si => si.MessageId == s.MessageId));
                bool isLeftListUpdate = false;

                // 删掉insert进且为空消息项
                deleteItemVmList = new List<SmsItemViewModel>();
                // Any list entry left with no cached message for its number is queued for removal.
                foreach (var item in _smsItemList)
                {
                    if (_smsList.Find(s => s.PhoneNumber == item.PhoneNumber) == null)
                    {
                        deleteItemVmList.Add(item);
                    }
                }
                foreach (var item in deleteItemVmList)
                {
                    // Invoke runs synchronously, so isLeftListUpdate is already set when it is
                    // checked below; the entry is removed on the UI thread.
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        isLeftListUpdate = true;
                        // 左边卡包界面同步更新
                        SmsItemList.Remove(item);
                        BHasSmsInfo = SmsItemList.Count != 0;

                    }));
                }

                // After entries are removed, the detail script is rewritten and the check state is
                // recounted for the remaining entries.
                if (isLeftListUpdate)
                {
                    UpdateMsgHtml();
                    UpdateSelectedState();
                }
                // 更新数字
                if (_curSelectedSmsItem != null)
                {
                    // Counts what is left for the open conversation. If the count changed, only
                    // the deleted ids are sent to the view rather than a full reshow.
                    var similarNumberList = _smsList.Where(s => s.PhoneNumber == _curSelectedSmsItem.PhoneNumber).ToList();
                    if (_curSelectedSmsItem.SmsCount != similarNumberList.Count)
                    {
                        // 判断是否只是从中删掉
                        _curSelectedSmsItem.SmsCount = similarNumberList.Count;
                        _curSelectedSmsItem.LastMessage = similarNumberList.Last().Content;
                        // 找到与已选择界面相似的消息列表
                        var tempSimilarNumberList = tempList.Where(t => t.PhoneNumber == _curSelectedSmsItem.PhoneNumber).ToList();

                        string partChangeId = "";
                        foreach (SMS sms in tempSimilarNumberList)
                        {
                            // Ids are joined as sms_<id>; for the PartDelete event. Example:
                            // deleting ids 12 and 15 gives sms_12;sms_15;.
                            partChangeId += string.Format("sms_{0};", sms.MessageId);
                        }

                        if (!string.IsNullOrEmpty(partChangeId))
                        {
                            if (JsFileChangedEvent != null)
                            {
                                JsFileChangedEvent(this, new JsFileChangedEventArgs(JsChangeFlag.PartDelete, partChangeId));
                            }
                        }
                    }
                }
            }    
        }

        /// <summary>
        /// 连接建立事件
        /// </summary>
        /// <param name="device"></param>
        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            // Bound state is reset on the dispatcher: no selection, no sending, and loading shown.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                Connected = true;
                IsLoadingContent = true;
                IsCanSend = false;
                IsAllItemSelected = false;
                this.Connected = true;
                this.CurSelectedSmsItem = null;
                IsAnyContactItemSelected = false;
            }));

            // Clearing both flags makes the next pair of load results rebuild the list.
            _isLoadedContactDetail = false;
            _isLoadedSms = false;
            // 初始化sim卡信息
            if (device!=null&& device.CurrentConnection != null)
            {
                InitSimInfo(device.CurrentConnection.SimStatus);
            }
        }

        private void InitSimInfo(string simStatus)
        {
            // Status strings are compared case-insensitively. "OK" selects sim_send, "1" and "3"
            // select sim1_send, "2" selects sim2_send, and "FAILED" and "4" select sim_unknow. Any
            // other value, null included, keeps the previous choice.
            if (string.Compare(simStatus, "OK", true) == 0)
            {
                _simSendType = SimSendType.sim_send;
            }
            else if (string.Compare(simStatus, "FAILED", true) == 0)
            {
                _simSendType = SimSendType.sim_unknow;
            }
            else if (string.Compare(simStatus, "1", true) == 0)
            {
                _simSendType = SimSendType.sim1_send;
            }
            else if (string.Compare(simStatus, "2", true) == 0)
            {
                _simSendType = SimSendType.sim2_send;
            }
            else if (string.Compare(simStatus, "3", true) == 0)
            {
                _simSendType = SimSendType.sim1_send;
            }
            else if (string.Compare(simStatus, "4", true) == 0)
            {
                _simSendType = SimSendType.sim_unknow;
            }
            
            // Send permission is recomputed because the SIM choice may have changed while a draft
            // exists.
            IsCanSend = _simSendType != SimSendType.sim_unknow && !string.IsNullOrEmpty(_preparedMessage);
        }
        /// <summary>
        /// 连接断开事件
        /// </summary>
        /// <param name="device"></param>
        void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            // Loading is set false so refresh is allowed again. Sending stays disabled until a new
            // connection supplies SIM info.
            IsLoadingContent = false;
            IsAllItemSelected = false;
            Connected = false;
            IsCanSend = false;
            if (SmsItemList != null)
            {
                // The list is cleared and the selection dropped on the UI thread.
                lock (SmsItemList)
                {
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        SmsItemList.Clear();
                        CurSelectedSmsItem = null;
                        BHasSmsInfo = SmsItemList.Count == 0;
                    }));
                }
            }
            _isLoadedContactDetail = false;
            _isLoadedSms = false;
        }

        #region ListView Item状态
        /// <summary>
        /// 设置所有listview的item选中
        /// </summary>
        /// <param name="isSelected"></param>
        private void SetListViewSelected(bool isSelected)
        {
            // Runs on a thread-pool task, so this method returns before every entry's flag is
            // updated.
            if (SmsItemList != null)
                Task.Factory.StartNew(() =>
                {
                    foreach (var item in SmsItemList)
                    {
                        item.Selected = isSelected;
                    }
                });
        }
        /// <summary>
        /// 更新选中状态
        /// </summary>
        private void UpdateSelectedState()
        {
            try
            {
                // VerifyAccess throws off the UI thread, and the method then returns without
                // recounting, so only UI-thread calls update the button state.
                Application.Current.Dispatcher.VerifyAccess();
            }
            catch
            {
                return;
            }
            // 更新按钮状态
            int count = 0;

            foreach (var item in _smsItemList)
            {
                if (item.Selected)
                {
                    ++count;
                }
            }
            // Example: with 4 entries and 4 checked, IsAllItemSelected is true; with 3 checked it
            // is false. An empty list always gives false, while IsAnyContactItemSelected follows
            // count > 0.
            if (_smsItemList.Count() != 0)
            {
                IsAllItemSelected = _smsItemList.Count() == count;
            }
            else
            {
                IsAllItemSelected = false;
            }
            IsAnyContactItemSelected = count > 0;
        }

        #endregion

        /// <summary>
        /// 数据加载完成
        /// </summary>
        private void AllDataLoaded()
        {
            // GroupBy keeps source order, so sorting with SmsComparer first fixes the order inside
            // each group, and Last() is the final message in that order.
            _smsList.Sort(new SmsComparer());
            var smsGroupList = _smsList.GroupBy(a => a.PhoneNumber, g => g).Select(g => g).ToList();

            // Builds one entry per number with the name looked up in the contact cache, the
            // message count, and the last message's text with "\n" turned into spaces and "\r"
            // dropped. Example: "a\r\nb" becomes "a b".
            List<SmsItemViewModel> smsItemViewModelList = smsGroupList.Select(smsGroup => new SmsItemViewModel(new SmsItemModel
            {
                Name = SmsHelper.GetNameByNumber(_contactList, smsGroup.Last().PhoneNumber),
                PhoneNumber = smsGroup.Last().PhoneNumber,
                SmsCount = smsGroup.Count(),
                LastMessage = smsGroup.Last().Content.Replace("\n"," ").Replace("\r","")
            })).ToList();
            // The new collection replaces the old one on the UI thread, which also ends the
            // loading state and sets BHasSmsInfo from the entry count.
            Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    SmsItemList = new ObservableCollection<SmsItemViewModel>(smsItemViewModelList);
                    IsLoadingContent = false;
                    BHasSmsInfo = SmsItemList.Count != 0;
                }));
        }

        #endregion

        #region 文件操作
        /// <summary>
        /// 更新消息相关文件
        /// </summary>
        private void UpdateMsgHtml()
        {
            // Clearing the draft first leaves IsCanSend false through the PreparedMessage setter.
            PreparedMessage = "";
            UpdataJsInfo();
        }

        /// <summary>
        /// 更新js内容
        /// </summary>
        private void UpdataJsInfo()
        {
            WriteMessageToJs();
            if (JsFileChangedEvent != null)
            {
                // Reshow carries the page path, while pm_MessageDeleted raises PartDelete with
                // message ids instead.
                JsFileChangedEvent(this, new JsFileChangedEventArgs(JsChangeFlag.Reshow,_htmlPath));
            }
        }

        /// <summary>
        /// 解析消息到Js文件
        /// </summary>
        private void WriteMessageToJs()
        {
            //临时存储
            string tempPath = Path.Combine(_messagePath, "temp.data");
            try
            {
                // Both files are recreated empty and stay readable by others while open. Any
                // exception is caught below and only printed, so a failure can leave the script
                // partly written.
                using (FileStream result = File.Open(_jsPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    using (FileStream temp = File.Open(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        // Only the open conversation's messages are written, in cache order, and
                        // its SmsCount is refreshed from them.
                        List<SMS> list = _smsList.Where(sms => sms.PhoneNumber == _curSelectedSmsItem.PhoneNumber).ToList();
                        _curSelectedSmsItem.SmsCount = list.Count;
                        string day = "";
                        string curday = "";
                        string group = "";
                        int groupcount = 0;
                        int childcount = 0;
                        string time = "";
                        string temptext = "";
                        string alltext = "";
                        string name = "";
                        string content = "";

                        foreach (SMS sms in list)
                        {
                            //构造时间，并写入Js
                            DateTime datetime = SmsHelper.ConvertTime(sms.Timestamp);
                            // Messages are split into day groups: a new group starts whenever this
                            // key differs from the previous message's key.
                            curday = string.Format("{0}{1}{2}", datetime.Year, datetime.Month, datetime.Day);
                            if (string.IsNullOrEmpty(day) || string.Compare(day, curday, true) != 0)
                            {
                                // Before a new group opens, the finished one is declared with its
                                // item count. Example: day A with 2 messages, then day B with 1,
                                // declares groups[0] with new Array(2) here and groups[1] with new
                                // Array(1) after the loop.
                                if (!string.IsNullOrEmpty(group))
                                {
                                    temptext = string.Format("groups[{0}] = " +
                                               "new SmsGroup({1},'{2}');" +
                                               "groups[{3}].data = new Array({4});",
                                                groupcount - 1, 1, group, groupcount - 1, childcount);
                                    alltext += temptext;
                                }
                                //设置分组数据
                                groupcount++;
                                childcount = 0;
                                day = curday;
                                group = datetime.ToString("yyyy-MM-dd ddd");
                            }
                            //写入子项
                            time = string.Format("{0:D2}:{1:D2}", datetime.Hour, datetime.Minute);
                            // Messages with status SMS_INIT get the fixed self label and others
                            // get the conversation's contact name. Both the name and the content
                            // go through SmsHelper.FormatMsg before being placed in single-quoted
                            // script strings.
                            name = sms.Status == SmsStatus.SMS_INIT ? "我" : _curSelectedSmsItem.Name;
                            name = SmsHelper.FormatMsg(name);
                            content = SmsHelper.FormatMsg(sms.Content);
                            temptext = string.Format("groups[{0}].data[{1}] = " +
                                            "new Sms({2},'{3}','{4}','{5}',{6},{7});",
                                                groupcount - 1, childcount,
                                                sms.MessageId, name, time, content, 0, (int)sms.Status);
                            // Item assignments are streamed to the temp file while the group
                            // declarations collect in alltext, so each group is declared before
                            // its items in the final file.
                            temp.Write(Encoding.UTF8.GetBytes(temptext), 0, Encoding.UTF8.GetByteCount(temptext));
                            //长度增加
                            childcount++;
                        }
                        // Declares the last open group.
                        temptext = string.Format("groups[{0}] = " +
                                              "new SmsGroup({1},'{2}');" +
                                              "groups[{3}].data = new Array({4});",
                                               groupcount - 1, 1, group, groupcount - 1, childcount);
                        alltext += temptext;

                      
                        // The header defines the SmsGroup and Sms constructors, sizes groups to
                        // groupcount and sets two fixed values. It is prepended so that it comes
                        // before every group declaration.
                        temptext = "function SmsGroup(_gid, _name) {this.gid = _gid;this.name = _name;this.data = null;};" +
                                   "function Sms(_id, _name, _time, _msg,_msgType,_iStatus) {this.id = _id;this.name = _name;this.msg = _msg;this.time = _time;this.selected = false;this.msgType=_msgType;this.iStatus=_iStatus;};" +
                                   string.Format("var groups = new Array({0});", groupcount) +
                                   string.Format("var version_major={0};", 2) +
                                   string.Format("var nLoadNumLimit={0};", 50);
                        alltext = alltext.Insert(0, temptext);
                        //添加文件头
                        result.WriteByte(0xef);
                        result.WriteByte(0xbb);
                        result.WriteByte(0xbf);
                        result.Write(Encoding.UTF8.GetBytes(alltext), 0, Encoding.UTF8.GetByteCount(alltext));
                        // The temp file is rewound and read fully into a buffer, looping because
                        // Read may return fewer bytes than asked. The buffer is then appended
                        // after the declarations.
                        result.Seek(0, SeekOrigin.End);
                        temp.Seek(0, SeekOrigin.Begin);
                        byte[] buffer = new byte[temp.Length];
                        int count = (int)temp.Length;
                        int offset = 0;
                        while (count > 0)
                        {
                            int readed = temp.Read(buffer, offset, count);
                            if (readed == 0)
                                break;
                            offset += readed;
                            count -= readed;
                        }
                        count = buffer.Length;
                        result.Write(buffer, 0, count);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// 释放资源接口
        /// </summary>
        public void ManualDispose()
        {
            // Calls Dispose(false), which unsubscribes just as a true call would because the
            // argument is not checked.
            this.Dispose(false);
        }
    }
}
