using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Elvidor.Backup;
using Elvidor.Business;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 手机数据模型：通过当前连接读写手机上的数据，缓存结果并以事件通知界面。
    /// 连接建立后自动加载全部数据；事件在后台线程上发出，界面自行切换到GUI线程。
    /// 加载失败时 *Loaded 事件的参数为 null。
    /// </summary>
    public class MobileModel : ManagerModelBase, IPhoneModel
    {
        /// <summary>
        /// 联系人详情加载进度回调，返回false时停止加载
        /// </summary>
        public delegate bool LoadContactListCallback(int loadedCount, bool connectionOpened);

        private readonly ILog _logger = LogManager.GetLogger("PhoneModule");

        private const int LS_None = 0;
        private const int LS_Requesting = 1;
        private const int LS_Loaded = 2;
        private const int LS_LoadFailed = 3;

        // 截屏时手机上的临时文件
        private const string ScreenShotFileOnMobile = "/data/local/tmp/misavan_screenshot.png";
        private const int ScreenThumbWidth = 180;

        // 与导入对话框的文件过滤一致
        private static readonly string[] PhotoExtensions = { ".bmp", ".gif", ".jpg", ".jpeg", ".png" };
        private static readonly string[] MusicExtensions = { ".mp3", ".wav", ".amr", ".awb", ".ogg", ".wma", ".aac", ".ape", ".flac", ".mac", ".midi" };
        private static readonly string[] VedioExtensions = { ".mp4", ".3gp", ".m4v", ".wmv", ".asf", ".avi", ".rmvb", ".mkv" };

        private readonly object _lock = new object();

        // 每次连接建立或断开加1，自动加载发现变化后停止
        private int _session;

        private int _lsStorage, _lsContact, _lsContactDetail, _lsSms, _lsApp, _lsCallRecord;
        private int _lsMusic, _lsVedio, _lsPhoto, _lsPhotoDetail, _lsScreen;
        private volatile bool _wechatVedioLoaded, _meipaiVedioLoaded;
        private volatile bool _cancelContactDetail, _cancelPhotoDetail;

        private StorageInfo _sdCard = new StorageInfo();
        private StorageInfo _memory = new StorageInfo();
        private StorageInfo _mergedStorage = new StorageInfo();
        private List<Contact> _contacts = new List<Contact>();
        private List<ContactGroup> _contactGroups = new List<ContactGroup>();
        private List<SMS> _messages = new List<SMS>();
        private List<InstalledApplication> _apps = new List<InstalledApplication>();
        private List<CallRecord> _callRecords = new List<CallRecord>();
        private List<PhoneMusic> _musics = new List<PhoneMusic>();
        private List<PhoneVedio> _vedios = new List<PhoneVedio>();
        private List<PhoneVedio> _wechatVedios = new List<PhoneVedio>();
        private List<PhoneVedio> _meipaiVedios = new List<PhoneVedio>();
        private List<Photo> _photos = new List<Photo>();
        private volatile byte[] _screenData;
        private volatile byte[] _screenThumbData;
        private readonly InstalledAppsDetailLoader _appsDetailLoader = new InstalledAppsDetailLoader();
        private readonly AppUpdateModel _appUpdateModel = new AppUpdateModel();

        public MobileModel()
        {
            _appUpdateModel.UpdateSummaryLoaded += this.OnUpdatableApplicationsLoaded;
        }

        #region 连接

        public override void SetupEventHandler()
        {
            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            connMgr.ConnectionEstablished += this.OnConnectionEstablished;
            connMgr.ConnectionLosed += this.OnConnectionLosed;
        }

        protected override void UnsetupEventHandler()
        {
            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionEstablished -= this.OnConnectionEstablished;
                connMgr.ConnectionLosed -= this.OnConnectionLosed;
            }
        }

        protected override void FinalizeRelease()
        {
            Reset();
        }

        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            int session = Interlocked.Increment(ref _session);
            Action[] steps =
            {
                () => { if (BeginRequest(ref _lsStorage)) LoadStorageInfo(); },
                () => { if (BeginRequest(ref _lsApp)) LoadInstalledApps(); },
                () => { if (BeginRequest(ref _lsContact)) LoadContacts(); },
                () => { if (BeginRequest(ref _lsSms)) LoadMessages(); },
                () => { if (BeginRequest(ref _lsCallRecord)) LoadCallRecords(); },
                () => { if (BeginRequest(ref _lsPhoto)) LoadPhotos(); },
                () => { if (BeginRequest(ref _lsMusic)) LoadMusics(); },
                () => { if (BeginRequest(ref _lsVedio)) LoadVedios(); },
                LoadContactDetail,
                LoadPhotoDetail,
            };

            RunAsync(() =>
            {
                foreach (Action step in steps)
                {
                    if (session != _session)
                    {
                        return;
                    }
                    Run(step);
                }
            });
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            Interlocked.Increment(ref _session);
            Reset();
        }

        private void Reset()
        {
            _cancelContactDetail = true;
            _cancelPhotoDetail = true;

            lock (_lock)
            {
                _sdCard = new StorageInfo();
                _memory = new StorageInfo();
                _mergedStorage = new StorageInfo();
                _contacts = new List<Contact>();
                _contactGroups = new List<ContactGroup>();
                _messages = new List<SMS>();
                _apps = new List<InstalledApplication>();
                _callRecords = new List<CallRecord>();
                _musics = new List<PhoneMusic>();
                _vedios = new List<PhoneVedio>();
                _wechatVedios = new List<PhoneVedio>();
                _meipaiVedios = new List<PhoneVedio>();
                _photos = new List<Photo>();
            }
            _screenData = null;
            _screenThumbData = null;

            _lsStorage = _lsContact = _lsContactDetail = _lsSms = _lsApp = _lsCallRecord = LS_None;
            _lsMusic = _lsVedio = _lsPhoto = _lsPhotoDetail = _lsScreen = LS_None;
            _wechatVedioLoaded = _meipaiVedioLoaded = false;
        }

        #endregion

        #region 存储空间

        public bool IsSdcardMounted { get { return _sdCard.Mounted; } }
        public string SdcardMountedPath { get { return _sdCard.MountedPath; } }
        public ulong SdcardCapacity { get { return _sdCard.Capacity; } }
        public ulong SdcardAvailable { get { return _sdCard.Available; } }
        public ulong MemoryCapacity { get { return _memory.Capacity; } }
        public ulong MemoryAvailable { get { return _memory.Available; } }
        public ulong MergedStorageCapacity { get { return _mergedStorage.Capacity; } }
        public ulong MergedStorageAvailable { get { return _mergedStorage.Available; } }

        public bool IsStorageInfoRequesting() { return _lsStorage == LS_Requesting; }
        public bool IsStorageInfoLoaded() { return _lsStorage == LS_Loaded; }
        public bool IsStorageInfoLoadFailed() { return _lsStorage == LS_LoadFailed; }

        public void TakeStorageInfo(out StorageInfo sdCard, out StorageInfo memory, out StorageInfo mergedStorage)
        {
            lock (_lock)
            {
                sdCard = _sdCard;
                memory = _memory;
                mergedStorage = _mergedStorage;
            }
        }

        public void RefershStorageInfoAsync()
        {
            if (BeginRequest(ref _lsStorage))
            {
                RunAsync(LoadStorageInfo);
            }
        }

        public event EventHandler StorageSummaryRequesting;
        public event EventHandler<ThreeStorageEventArgs> StorageSummaryLoaded;

        private void LoadStorageInfo()
        {
            Raise(StorageSummaryRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            StorageInfo sdCard = new StorageInfo();
            StorageInfo memory = new StorageInfo();
            StorageInfo merged = new StorageInfo();
            ulong capacity = 0, available = 0;
            bool ok = null != conn
                && conn.SysQuerySdcardStorageInfo(sdCard)
                && conn.SysQueryMemoryStorageInfo(memory)
                && conn.SysQueryAllStorage(out capacity, out available);
            if (ok)
            {
                merged.Mounted = true;
                merged.Capacity = capacity;
                merged.Available = available;
                lock (_lock)
                {
                    _sdCard = sdCard;
                    _memory = memory;
                    _mergedStorage = merged;
                }
            }

            _lsStorage = ok ? LS_Loaded : LS_LoadFailed;
            Raise(StorageSummaryLoaded, ok ? new ThreeStorageEventArgs(sdCard, memory, merged) : null);
        }

        #endregion

        #region 联系人

        public bool IsContactInfoRequesting() { return _lsContact == LS_Requesting; }
        public bool IsContactInfoLoaded() { return _lsContact == LS_Loaded; }
        public bool IsContactInfoLoadFailed() { return _lsContact == LS_LoadFailed; }
        public bool IsAllContactDetailInfoLoaded() { return _lsContactDetail == LS_Loaded; }
        public IList<Contact> TakeContacts() { return Take(_lsContact, _contacts); }
        public IList<ContactGroup> TakeContactGroups() { return Take(_lsContact, _contactGroups); }

        public void RefershContactAsync()
        {
            if (BeginRequest(ref _lsContact))
            {
                RunAsync(() =>
                {
                    Run(LoadContacts);
                    Run(LoadContactDetail);
                });
            }
        }

        public void LoadContactDetailAsync()
        {
            RunAsync(LoadContactDetail);
        }

        public void CancelContactDetailLoading()
        {
            _cancelContactDetail = true;
        }

        public void ContactCreateAsync(List<Contact> tempList)
        {
            RunAsync(() =>
            {
                IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
                if (null == conn)
                {
                    return;
                }

                // 创建成功的联系人由手机回填RecordId
                conn.PimCreateMultiContact(tempList);
                List<Contact> created = tempList.FindAll(c => c.RecordId != 0);
                lock (_lock)
                {
                    _contacts.AddRange(created);
                }
                Raise(ContactCreated, new ContactListEventArgs(created, null));
            });
        }

        public void ContactUpdateAsync(List<Contact> tempList)
        {
            RunAsync(() =>
            {
                IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
                bool ok = null != conn && conn.PimUpdateContact(tempList) == tempList.Count;
                Raise(ContactUpdate, ok ? new ContactListEventArgs(tempList, null) : null);
            });
        }

        /// <summary>
        /// 联系人已由调用者在手机上删除，这里同步缓存并通知界面
        /// </summary>
        public void ContactDelect(List<Contact> tempList)
        {
            lock (_lock)
            {
                _contacts.RemoveAll(c => tempList.Exists(d => d.RecordId == c.RecordId));
            }
            Raise(ContactDeleted, new ContactListEventArgs(new List<Contact>(tempList), null));
        }

        public event Action<int> ContactDetailInfoLoading;
        public event EventHandler ContactSummaryRequesting;
        public event EventHandler<ContactListEventArgs> ContactSummaryLoaded;
        public event EventHandler<ContactListEventArgs> ContactDetailLoaded;
        public event EventHandler<ContactListEventArgs> ContactDeleted;
        public event EventHandler<ContactListEventArgs> ContactCreated;
        public event EventHandler<ContactListEventArgs> ContactUpdate;

        private void LoadContacts()
        {
            Raise(ContactSummaryRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<ContactGroup> groups = new List<ContactGroup>();
            List<Contact> contacts = new List<Contact>();
            bool ok = null != conn && conn.PimLoadContactGroupList(groups) && conn.PimLoadContactList(contacts);
            if (ok)
            {
                lock (_lock)
                {
                    _contactGroups = groups;
                    _contacts = contacts;
                }
                // 新的联系人对象还没有详情
                Interlocked.CompareExchange(ref _lsContactDetail, LS_None, LS_Loaded);
            }

            _lsContact = ok ? LS_Loaded : LS_LoadFailed;
            Raise(ContactSummaryLoaded, ok ? new ContactListEventArgs(new List<Contact>(contacts), new List<ContactGroup>(groups)) : null);
        }

        /// <summary>
        /// 把联系人详情读入已缓存的联系人对象
        /// </summary>
        private void LoadContactDetail()
        {
            if (_lsContact != LS_Loaded || !BeginRequest(ref _lsContactDetail))
            {
                return;
            }

            _cancelContactDetail = false;
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<Contact> contacts;
            List<ContactGroup> groups;
            lock (_lock)
            {
                contacts = new List<Contact>(_contacts);
                groups = new List<ContactGroup>(_contactGroups);
            }

            bool aborted = false;
            bool ok = null != conn && conn.PimLoadContactDetailList(contacts, (loadedCount, connectionOpened) =>
            {
                if (_cancelContactDetail || !connectionOpened || conn != PhoneModuleInterface.GetOpenedConnection())
                {
                    aborted = true;
                    return false;
                }

                Action<int> handler = ContactDetailInfoLoading;
                if (null != handler)
                {
                    handler(loadedCount);
                }
                return true;
            });

            if (aborted)
            {
                _lsContactDetail = LS_None;
                return;
            }

            _lsContactDetail = ok ? LS_Loaded : LS_LoadFailed;
            Raise(ContactDetailLoaded, ok ? new ContactListEventArgs(contacts, groups) : null);
        }

        #endregion

        #region 短信

        public bool IsSmsInfoRequesting() { return _lsSms == LS_Requesting; }
        public bool IsSmsInfoLoaded() { return _lsSms == LS_Loaded; }
        public bool IsSmsInfoLoadFailed() { return _lsSms == LS_LoadFailed; }
        public IList<SMS> TakeShortMessages() { return Take(_lsSms, _messages); }

        public void RefershMessagesAsync()
        {
            if (BeginRequest(ref _lsSms))
            {
                RunAsync(LoadMessages);
            }
        }

        /// <summary>
        /// 短信已由调用者在手机上删除，这里同步缓存并通知界面
        /// </summary>
        public void SmsDelete(List<SMS> tempList)
        {
            lock (_lock)
            {
                _messages.RemoveAll(s => tempList.Exists(d => d.MessageId == s.MessageId));
            }
            Raise(MessageDeleted, new MessageListEventArgs(tempList));
        }

        public void SmsSendAsync(SMS sms, byte simType)
        {
            RunAsync(() =>
            {
                IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
                SMS sent = null == conn ? null : conn.PimSendSMS(sms, simType);
                if (null != sent)
                {
                    lock (_lock)
                    {
                        _messages.Add(sent);
                    }
                }
                Raise(MessageSended, new MessageEventArgs(sent));
            });
        }

        public event EventHandler MessageSummaryRequesting;
        public event EventHandler<MessageListEventArgs> MessageSummaryLoaded;
        public event EventHandler<MessageListEventArgs> MessageDeleted;
        public event EventHandler<MessageEventArgs> MessageSended;

        private void LoadMessages()
        {
            Raise(MessageSummaryRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<SMS> messages = new List<SMS>();
            bool ok = null != conn && conn.PimLoadSMSList(messages);
            if (ok)
            {
                lock (_lock)
                {
                    _messages = messages;
                }
            }

            _lsSms = ok ? LS_Loaded : LS_LoadFailed;
            Raise(MessageSummaryLoaded, ok ? new MessageListEventArgs(new List<SMS>(messages)) : null);
        }

        #endregion

        #region 应用

        public bool IsApplicationInfoRequesting() { return _lsApp == LS_Requesting; }
        public bool IsApplicationInfoLoaded() { return _lsApp == LS_Loaded; }
        public bool IsApplicationInfoLoadFailed() { return _lsApp == LS_LoadFailed; }
        public IList<InstalledApplication> TakeInstalledApplications() { return Take(_lsApp, _apps); }
        public IList<InstalledApplication> TakeInstalledUserApplications() { return Take(_lsApp, _apps, app => !app.IsBuildIn); }
        public IList<InstalledApplication> TakeInstalledSystemApplications() { return Take(_lsApp, _apps, app => app.IsBuildIn); }

        /// <summary>
        /// 带有新版本信息的用户应用
        /// </summary>
        public IList<InstalledApplication> TakeInstalledUpdatableApplications()
        {
            return Take(_lsApp, _apps, app => !app.IsBuildIn && app.HasVaildUpdateVersion);
        }

        public void RefershInstalledAppsAsync()
        {
            if (BeginRequest(ref _lsApp))
            {
                RunAsync(LoadInstalledApps);
            }
        }

        public event EventHandler AppSummaryRequesting;
        public event EventHandler<AppListEventArgs> AppSummaryLoaded;
        public event EventHandler UpdateSummaryLoaded;

        private void LoadInstalledApps()
        {
            Raise(AppSummaryRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<InstalledApplication> apps = new List<InstalledApplication>();
            bool ok = null != conn && conn.PmQueryInstalledPackages(apps);
            if (ok)
            {
                lock (_lock)
                {
                    _apps = apps;
                }
            }

            if (ok)
            {
                // 图标等详情逐个从本地库或手机读取
                _appsDetailLoader.SetWorkItems(apps);
                _appsDetailLoader.StartAsync();
            }

            _lsApp = ok ? LS_Loaded : LS_LoadFailed;
            Raise(AppSummaryLoaded, ok ? new AppListEventArgs(new List<InstalledApplication>(apps),
                apps.FindAll(app => !app.IsBuildIn), apps.FindAll(app => app.IsBuildIn)) : null);
            if (ok)
            {
                // 向web服务查询可升级的新版本，应答到达后发出UpdateSummaryLoaded
                _appUpdateModel.RefershUpdatableApplicationsAsync(apps);
            }
        }

        private void OnUpdatableApplicationsLoaded(object sender, EventArgs e)
        {
            IList<ws.AppReturn> updatables = _appUpdateModel.TakeUpdatableApplications();
            if (null != updatables)
            {
                List<InstalledApplication> apps;
                lock (_lock)
                {
                    apps = _apps;
                }
                foreach (ws.AppReturn info in updatables)
                {
                    InstalledApplication app = apps.Find(a => a.PackageName == info.Package);
                    if (null != app)
                    {
                        app.SetUpdateInfo(info);
                    }
                }
            }
            Raise(UpdateSummaryLoaded);
        }

        #endregion

        #region 通话记录

        public bool IsCallRecordInfoRequesting() { return _lsCallRecord == LS_Requesting; }
        public bool IsCallRecordInfoLoaded() { return _lsCallRecord == LS_Loaded; }
        public bool IsCallRecordInfoLoadFailed() { return _lsCallRecord == LS_LoadFailed; }
        public IList<CallRecord> TakeCallRecords() { return Take(_lsCallRecord, _callRecords); }

        public event EventHandler CallRecordSummaryRequesting;
        public event EventHandler<CallRecordListEventArgs> CallRecordSummaryLoaded;

        private void LoadCallRecords()
        {
            Raise(CallRecordSummaryRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<CallRecord> records = new List<CallRecord>();
            bool ok = null != conn && conn.PimLoadCallRecordList(records);
            if (ok)
            {
                lock (_lock)
                {
                    _callRecords = records;
                }
            }

            _lsCallRecord = ok ? LS_Loaded : LS_LoadFailed;
            Raise(CallRecordSummaryLoaded, ok ? new CallRecordListEventArgs(new List<CallRecord>(records)) : null);
        }

        #endregion

        #region 音乐

        public bool IsMusicInfoRequesting() { return _lsMusic == LS_Requesting; }
        public bool IsMusicInfoLoaded() { return _lsMusic == LS_Loaded; }
        public bool IsMusicInfoLoadFailed() { return _lsMusic == LS_LoadFailed; }
        public IList<PhoneMusic> TakeMusics() { return Take(_lsMusic, _musics); }

        public void RefershMusicsAsync()
        {
            if (BeginRequest(ref _lsMusic))
            {
                RunAsync(LoadMusics);
            }
        }

        public void DeleteMusicAsync(PhoneMusic music)
        {
            DeleteMusicAsync(new List<PhoneMusic> { music });
        }

        public void DeleteMusicAsync(IList<PhoneMusic> musics)
        {
            RunAsync(() =>
            {
                foreach (PhoneMusic music in musics)
                {
                    DeleteMusic(music);
                }
            });
        }

        public void ImportMusicAsync(string pathOnMobile)
        {
            ImportMusicAsync(new List<string> { pathOnMobile });
        }

        public void ImportMusicAsync(IList<string> pathes)
        {
            RunAsync(() =>
            {
                foreach (string path in pathes)
                {
                    AddMusic(path, false);
                }
            });
        }

        public void UpdateMusicAsync(IList<string> pathes)
        {
            RunAsync(() =>
            {
                foreach (string path in pathes)
                {
                    AddMusic(path, true);
                }
            });
        }

        public event EventHandler MusicSummaryRequesting;
        public event EventHandler<MusicListEventArgs> MusicSummaryLoaded;
        public event EventHandler<MusicEventArgs> MusicDeleted;
        public event EventHandler<MusicEventArgs> MusicCreated;

        private void LoadMusics()
        {
            Raise(MusicSummaryRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<PhoneMusic> musics = new List<PhoneMusic>();
            bool ok = null != conn && conn.MmQueryMusic(musics);
            if (ok)
            {
                lock (_lock)
                {
                    _musics = musics;
                }
            }

            _lsMusic = ok ? LS_Loaded : LS_LoadFailed;
            Raise(MusicSummaryLoaded, ok ? new MusicListEventArgs(new List<PhoneMusic>(musics)) : null);
        }

        private bool DeleteMusic(PhoneMusic music)
        {
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            string errorMessage = null;
            if (null == conn || !conn.MmDeleteMusic(music, out errorMessage))
            {
                _logger.Warn("Delete music failed. " + music.FilePath + " " + errorMessage);
                return false;
            }

            lock (_lock)
            {
                _musics.Remove(music);
            }
            Raise(MusicDeleted, new MusicEventArgs(music));
            return true;
        }

        /// <summary>
        /// 让手机把文件登记到媒体库（update为true时刷新已有记录），同路径的旧记录被替换
        /// </summary>
        private void AddMusic(string path, bool update)
        {
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            PhoneMusic music = null;
            if (null == conn || !(update ? conn.MmUpdateMusic(path, out music) : conn.MmImportMusic(path, out music)))
            {
                _logger.Warn("Import music failed. " + path);
                return;
            }

            PhoneMusic replaced = ReplaceInCache(_musics, music);
            if (null != replaced)
            {
                Raise(MusicDeleted, new MusicEventArgs(replaced));
            }
            Raise(MusicCreated, new MusicEventArgs(music));
        }

        #endregion

        #region 视频

        public bool IsWechatVedioInfoLoaded() { return _wechatVedioLoaded; }
        public bool IsMeipaiVedioInfoLoaded() { return _meipaiVedioLoaded; }
        public bool IsVedioInfoRequesting() { return _lsVedio == LS_Requesting; }
        public bool IsVedioInfoLoaded() { return _lsVedio == LS_Loaded; }
        public bool IsVedioInfoLoadFailed() { return _lsVedio == LS_LoadFailed; }
        public IList<PhoneVedio> TakeVedios() { return Take(_lsVedio, _vedios); }

        public void RefershVediosAsync()
        {
            if (BeginRequest(ref _lsVedio))
            {
                RunAsync(LoadVedios);
            }
        }

        public void DeleteVedioAsync(PhoneVedio music, VideoType videoType)
        {
            DeleteVedioAsync(new List<PhoneVedio> { music }, videoType);
        }

        public void DeleteVedioAsync(IList<PhoneVedio> musics, VideoType videoType)
        {
            RunAsync(() =>
            {
                foreach (PhoneVedio vedio in musics)
                {
                    DeleteVedio(vedio, videoType);
                }
            });
        }

        public void ImportVedioAsync(string pathOnMobile)
        {
            ImportVedioAsync(new List<string> { pathOnMobile });
        }

        public void ImportVedioAsync(IList<string> pathes)
        {
            RunAsync(() =>
            {
                foreach (string path in pathes)
                {
                    AddVedio(path, false);
                }
            });
        }

        public void UpdateVedioAsync(IList<string> pathes)
        {
            RunAsync(() =>
            {
                foreach (string path in pathes)
                {
                    AddVedio(path, true);
                }
            });
        }

        public event EventHandler<VedioListEventArgs> WechatVedioSummaryLoaded;
        public event EventHandler<VedioListEventArgs> MeipaiVedioSummaryLoaded;
        public event EventHandler VedioSummaryRequesting;
        public event EventHandler<VedioListEventArgs> VedioSummaryLoaded;
        public event EventHandler<VedioEventArgs> VedioDeleted;
        public event EventHandler<VedioEventArgs> VedioCreated;

        private void LoadVedios()
        {
            Raise(VedioSummaryRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<PhoneVedio> vedios = new List<PhoneVedio>();
            bool ok = null != conn && conn.MmQueryVedio(vedios);
            if (ok)
            {
                lock (_lock)
                {
                    _vedios = vedios;
                }
            }
            _lsVedio = ok ? LS_Loaded : LS_LoadFailed;
            Raise(VedioSummaryLoaded, ok ? new VedioListEventArgs(new List<PhoneVedio>(vedios)) : null);

            List<PhoneVedio> wechatVedios = new List<PhoneVedio>();
            ok = null != conn && conn.ExtQueryWechatVedio(wechatVedios);
            if (ok)
            {
                lock (_lock)
                {
                    _wechatVedios = wechatVedios;
                }
            }
            _wechatVedioLoaded = ok;
            Raise(WechatVedioSummaryLoaded, ok ? new VedioListEventArgs(new List<PhoneVedio>(wechatVedios)) : null);

            List<PhoneVedio> meipaiVedios = new List<PhoneVedio>();
            ok = null != conn && conn.ExtQueryMeipaiVedio(meipaiVedios);
            if (ok)
            {
                lock (_lock)
                {
                    _meipaiVedios = meipaiVedios;
                }
            }
            _meipaiVedioLoaded = ok;
            Raise(MeipaiVedioSummaryLoaded, ok ? new VedioListEventArgs(new List<PhoneVedio>(meipaiVedios)) : null);
        }

        /// <summary>
        /// 手机视频从媒体库删除；微信、美拍视频是应用目录下的文件，直接删除文件
        /// </summary>
        private bool DeleteVedio(PhoneVedio vedio, VideoType videoType)
        {
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            string errorMessage = null;
            bool ok = null != conn && (videoType == VideoType.MobileVideo
                ? conn.MmDeleteVedio(vedio, out errorMessage)
                : conn.FsRmFile(vedio.FilePath, out errorMessage));
            if (!ok)
            {
                _logger.Warn("Delete vedio failed. " + vedio.FilePath + " " + errorMessage);
                return false;
            }

            lock (_lock)
            {
                _vedios.Remove(vedio);
                _wechatVedios.Remove(vedio);
                _meipaiVedios.Remove(vedio);
            }
            Raise(VedioDeleted, new VedioEventArgs(vedio, videoType));
            return true;
        }

        private void AddVedio(string path, bool update)
        {
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            PhoneVedio vedio = null;
            if (null == conn || !(update ? conn.MmUpdateVedio(path, out vedio) : conn.MmImportVedio(path, out vedio)))
            {
                _logger.Warn("Import vedio failed. " + path);
                return;
            }

            PhoneVedio replaced = ReplaceInCache(_vedios, vedio);
            if (null != replaced)
            {
                Raise(VedioDeleted, new VedioEventArgs(replaced, VideoType.MobileVideo));
            }
            Raise(VedioCreated, new VedioEventArgs(vedio, VideoType.MobileVideo));
        }

        #endregion

        #region 照片

        public bool IsPhotoInfoRequesting() { return _lsPhoto == LS_Requesting; }
        public bool IsPhotoInfoLoaded() { return _lsPhoto == LS_Loaded; }
        public bool IsPhotoInfoLoadFailed() { return _lsPhoto == LS_LoadFailed; }
        public IList<Photo> TakePhotos() { return Take(_lsPhoto, _photos); }

        public void RefershPhotosAsync()
        {
            if (BeginRequest(ref _lsPhoto))
            {
                RunAsync(() =>
                {
                    Run(LoadPhotos);
                    Run(LoadPhotoDetail);
                });
            }
        }

        public void LoadPhotoDetailAsync()
        {
            RunAsync(LoadPhotoDetail);
        }

        public void CancelPhotoDetailLoading()
        {
            _cancelPhotoDetail = true;
        }

        /// <summary>
        /// 删除手机上的一个文件：照片、音乐、视频从媒体库删除，其他文件直接删除
        /// </summary>
        public bool DeleteSinglePhoneFile(BasePhoneFile PhoneFile)
        {
            Photo photo = PhoneFile as Photo;
            if (null != photo)
            {
                return DeletePhoto(photo);
            }
            PhoneMusic music = PhoneFile as PhoneMusic;
            if (null != music)
            {
                return DeleteMusic(music);
            }
            PhoneVedio vedio = PhoneFile as PhoneVedio;
            if (null != vedio)
            {
                return DeleteVedio(vedio, VideoType.MobileVideo);
            }

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            string errorMessage = null;
            if (null == conn || !conn.FsRmFile(PhoneFile.FilePath, out errorMessage))
            {
                _logger.Warn("Delete file failed. " + PhoneFile.FilePath + " " + errorMessage);
                return false;
            }

            string path = PhoneFile.FilePath;
            lock (_lock)
            {
                _photos.RemoveAll(f => f.FilePath == path);
                _musics.RemoveAll(f => f.FilePath == path);
                _vedios.RemoveAll(f => f.FilePath == path);
                _wechatVedios.RemoveAll(f => f.FilePath == path);
                _meipaiVedios.RemoveAll(f => f.FilePath == path);
            }
            Raise(PhoneFileDeleted, new PhoneFileEventArgs(PhoneFile));
            return true;
        }

        public void ImportPhotoAsync(string pathOnMobile)
        {
            ImportPhotoAsync(new List<string> { pathOnMobile });
        }

        public void ImportPhotoAsync(IList<string> pathes)
        {
            RunAsync(() =>
            {
                foreach (string path in pathes)
                {
                    AddPhoto(path, false);
                }
            });
        }

        public void UpdatePhotoAsync(IList<string> pathes)
        {
            RunAsync(() =>
            {
                foreach (string path in pathes)
                {
                    AddPhoto(path, true);
                }
            });
        }

        public event EventHandler PhotoSummaryRequesting;
        public event EventHandler<PhotoListEventArgs> PhotoSummaryLoaded;
        public event EventHandler<PhotoEventArgs> PhotoDeleted;
        public event EventHandler<PhotoEventArgs> PhotoCreated;
        public event EventHandler<PhotoEventArgs> PhotoDetailLoaded;
        public event EventHandler AllPhotoDetailLoaded;
        public event EventHandler<PhoneFileEventArgs> PhoneFileDeleted;

        private void LoadPhotos()
        {
            Raise(PhotoSummaryRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<Photo> photos = new List<Photo>();
            bool ok = null != conn && conn.MmLoadPhotoList(photos);
            if (ok)
            {
                lock (_lock)
                {
                    _photos = photos;
                }
                // 新的照片对象还没有缩略图
                Interlocked.CompareExchange(ref _lsPhotoDetail, LS_None, LS_Loaded);
            }

            _lsPhoto = ok ? LS_Loaded : LS_LoadFailed;
            Raise(PhotoSummaryLoaded, ok ? new PhotoListEventArgs(new List<Photo>(photos)) : null);
        }

        /// <summary>
        /// 逐个加载照片缩略图
        /// </summary>
        private void LoadPhotoDetail()
        {
            if (_lsPhoto != LS_Loaded || !BeginRequest(ref _lsPhotoDetail))
            {
                return;
            }

            _cancelPhotoDetail = false;
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            List<Photo> photos;
            lock (_lock)
            {
                photos = new List<Photo>(_photos);
            }

            foreach (Photo photo in photos)
            {
                if (_cancelPhotoDetail || null == conn)
                {
                    _lsPhotoDetail = LS_None;
                    return;
                }
                if (null == photo.ThumbData && conn.MmLoadPhotoThumb(photo))
                {
                    Raise(PhotoDetailLoaded, new PhotoEventArgs(photo));
                }
            }

            _lsPhotoDetail = LS_Loaded;
            Raise(AllPhotoDetailLoaded);
        }

        private bool DeletePhoto(Photo photo)
        {
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            string errorMessage = null;
            if (null == conn || !conn.MmDeletePhoto(photo, out errorMessage))
            {
                _logger.Warn("Delete photo failed. " + photo.FullPath + " " + errorMessage);
                return false;
            }

            lock (_lock)
            {
                _photos.Remove(photo);
            }
            Raise(PhotoDeleted, new PhotoEventArgs(photo));
            return true;
        }

        /// <summary>
        /// 每个文件都发出一次PhotoCreated（失败时照片为null），导入界面据此统计完成数
        /// </summary>
        private void AddPhoto(string path, bool update)
        {
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            Photo photo = null;
            if (null == conn || !(update ? conn.MmUpdatePhoto(path, out photo) : conn.MmImportPhoto(path, out photo)))
            {
                _logger.Warn("Import photo failed. " + path);
                Raise(PhotoCreated, new PhotoEventArgs(null));
                return;
            }

            Photo replaced = ReplaceInCache(_photos, photo);
            if (null != replaced)
            {
                Raise(PhotoDeleted, new PhotoEventArgs(replaced));
            }
            Raise(PhotoCreated, new PhotoEventArgs(photo));
        }

        #endregion

        #region 截屏

        public byte[] GetCurScreenData() { return _screenData; }
        public byte[] GetCurScreenThumbData() { return _screenThumbData; }

        public void RefershScreenShotAsync()
        {
            if (BeginRequest(ref _lsScreen))
            {
                RunAsync(LoadScreenShot);
            }
        }

        public event EventHandler ScreenDataRequesting;
        public event EventHandler ScreenDataLoaded;

        /// <summary>
        /// 手机截屏到临时文件，再取回本机
        /// </summary>
        private void LoadScreenShot()
        {
            Raise(ScreenDataRequesting);

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            string localFile = Path.Combine(Elvidor.Directory.ModuleInterface.DirectoryService.GetManagedTempPath(), "screenshot.png");
            string errorMessage = null;
            bool ok = null != conn
                && conn.SysMakeScreenShot(ScreenShotFileOnMobile)
                && conn.FsPullFile(localFile, ScreenShotFileOnMobile, null, out errorMessage);
            if (ok)
            {
                try
                {
                    byte[] data = File.ReadAllBytes(localFile);
                    _screenData = data;
                    _screenThumbData = BuildThumbnail(data);
                }
                catch (Exception ex)
                {
                    _logger.Warn("Screen shot failed. " + ex.Message);
                    ok = false;
                }
                conn.FsRmFile(ScreenShotFileOnMobile, out errorMessage);
            }
            else
            {
                _logger.Warn("Screen shot failed. " + errorMessage);
            }

            _lsScreen = ok ? LS_Loaded : LS_LoadFailed;
            Raise(ScreenDataLoaded);
        }

        private static byte[] BuildThumbnail(byte[] data)
        {
            using (MemoryStream input = new MemoryStream(data))
            using (Image image = Image.FromStream(input))
            using (Image thumb = image.GetThumbnailImage(ScreenThumbWidth, image.Height * ScreenThumbWidth / image.Width, null, IntPtr.Zero))
            using (MemoryStream output = new MemoryStream())
            {
                thumb.Save(output, ImageFormat.Png);
                return output.ToArray();
            }
        }

        #endregion

        /// <summary>
        /// 导入到手机存储的文件按类型登记到媒体库，覆盖的文件刷新原记录
        /// </summary>
        public void ImportFileToDatabase(List<BasePhoneFile> listNewFiles)
        {
            foreach (BasePhoneFile file in listNewFiles)
            {
                bool update = file.OperateStatus == OperateStatus.SuccessfulAndCover;
                switch (GetMediaType(file))
                {
                    case FileType.Photo:
                        AddPhoto(file.FilePath, update);
                        break;
                    case FileType.Music:
                        AddMusic(file.FilePath, update);
                        break;
                    case FileType.Video:
                        AddVedio(file.FilePath, update);
                        break;
                }
            }
        }

        private static FileType GetMediaType(BasePhoneFile file)
        {
            if (file.Filetype != FileType.Other)
            {
                return file.Filetype;
            }

            string path = file.FilePath ?? string.Empty;
            int dot = path.LastIndexOf('.');
            string extension = dot < 0 ? string.Empty : path.Substring(dot).ToLowerInvariant();
            if (Array.IndexOf(PhotoExtensions, extension) >= 0)
            {
                return FileType.Photo;
            }
            if (Array.IndexOf(MusicExtensions, extension) >= 0)
            {
                return FileType.Music;
            }
            if (Array.IndexOf(VedioExtensions, extension) >= 0)
            {
                return FileType.Video;
            }
            return FileType.Other;
        }

        private T ReplaceInCache<T>(List<T> cache, T file) where T : BasePhoneFile
        {
            lock (_lock)
            {
                T replaced = cache.Find(f => f.FilePath == file.FilePath);
                if (null != replaced)
                {
                    cache.Remove(replaced);
                }
                cache.Add(file);
                return replaced;
            }
        }

        private IList<T> Take<T>(int state, List<T> cache, Predicate<T> match = null)
        {
            lock (_lock)
            {
                if (state != LS_Loaded)
                {
                    return null;
                }
                return null == match ? new List<T>(cache) : cache.FindAll(match);
            }
        }

        /// <summary>
        /// 置为请求中；已经在请求中时返回false
        /// </summary>
        private static bool BeginRequest(ref int state)
        {
            return Interlocked.Exchange(ref state, LS_Requesting) != LS_Requesting;
        }

        private static void RunAsync(Action action)
        {
            Task.Factory.StartNew(() => Run(action));
        }

        /// <summary>
        /// 后台工作（以及其中发出的事件）的异常交给界面线程，不影响后续工作
        /// </summary>
        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (!DispatchedException.RethrowInGui(ex))
                {
                    throw;
                }
            }
        }

        private void Raise(EventHandler handler)
        {
            if (null != handler)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (null != handler)
            {
                handler(this, e);
            }
        }
    }
}
