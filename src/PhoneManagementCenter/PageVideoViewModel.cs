/*
 * Backs a page that lists the videos on a connected phone in two observable collections: the
 * phone's own videos and WeChat videos. The constructor subscribes to connection and phone-model
 * events, copies any phone videos already loaded, and queries WeChat videos on a background task.
 * Collection changes from that work go through the WPF dispatcher, and thumbnails are fetched on
 * thread-pool delegates. The current video type picks the collection that selection, delete and
 * export act on, through GetViewSource. SelectedItemCount and IsAllChecked are kept up to date as
 * items change, and CancelSubscribes detaches every handler the constructor attached.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Elvidor.PhoneManagementCenter.Internal;
using Elvidor.Phone;
using System.Windows.Interop;
using System.Text;
using System.IO;
using Elvidor.PhoneManagementCenter.Internel;
using Elvidor.Local.Internal;
using System.Diagnostics;
namespace Elvidor.PhoneManagementCenter
{
    class PageVideoViewModel : Business.ModelBase
    {
        /// <summary>
        /// Phone videos for the mobile tab. Its CollectionChanged handler refreshes IsNoPhoneVideo,
        /// VideoCount and MobileVideoTabTitle, which have no setters of their own.
        /// </summary>
        ObservableCollection<PhoneVedio> _VedioList;
        ObservableCollection<PhoneVedio> _wechatVedioList;
        /// <summary>
        /// Loading flags start true, so a tab shown before its data arrives reports Refreshing.
        /// Each flag is cleared when its load finishes and set again by CommandRefresh;
        /// SetCurVideoType copies the flag of the chosen tab into Refreshing.
        /// </summary>
        private bool _isMoblieVideoLoading = true;
        private bool _isWechatVideoLoading = true;
        private bool _isMeipaiVideoLoading = true;

        object _lockLoading = new object();

        public PageVideoViewModel()
        {
            // Set through the field rather than the property, so no change notification is raised
            // while the object is still being built.
            _importBtnIsEnabled = true;

            _VedioList = new ObservableCollection<PhoneVedio>();
            _wechatVedioList = new ObservableCollection<PhoneVedio>();
            // Handlers are attached before any item is added, so the tab titles and empty flags
            // follow the lists from the first add.
            _VedioList.CollectionChanged += _VedioList_CollectionChanged;
            _wechatVedioList.CollectionChanged += _weChatVedioList_CollectionChanged;


            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (connMgr != null)
            {
                connMgr.ConnectionEstablished += OnConnectionEstablished;
                connMgr.ConnectionLosed += OnConnectionLosed;
            }

            // A connection may already be open when the page is created, in which case
            // ConnectionEstablished has already fired and would never set Connected for this
            // instance.
            if (PhoneModuleInterface.GetOpenedConnection() != null)
            {
                Connected = true; 
            }


            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;

            if (phoneModel != null)
            {
                // Summary events replace a whole list, while the created and deleted events adjust
                // single items.
                phoneModel.VedioSummaryLoaded += OnVedioSummaryLoaded;
                phoneModel.VedioDeleted += OnVedioDeleted;
                phoneModel.VedioCreated += OnVedioCreated;
                phoneModel.PhoneFileDeleted += OnPhoneFileDeleted;
                phoneModel.WechatVedioSummaryLoaded += pm_WechatVedioSummaryLoaded;
            }

            //页面创建前已加载的视频
            LoadMobileVideos();
            // The WeChat query runs on a task so the connection call does not block the
            // constructor. LoadWechatVideo marshals its own collection changes to the dispatcher.
            System.Threading.Tasks.Task.Factory.StartNew(LoadWechatVideo);
        }

        /// <summary>
        /// 通过文件路径,加载视频缩略图\长度
        /// </summary>
        private void LoadWechatVedioThumbByFilePath(List<PhoneVedio> vedioList)
        {
            // Thumbnails are loaded one video at a time through the opened connection, and the
            // total elapsed time goes to statistics. With no open connection nothing is loaded or
            // reported. An exception is handed to DispatchedException.RethrowInGui and rethrown
            // here only when that returns false.
            try
            {
                IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn != null)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();

                    // The caller passes a snapshot of the collection, so the dispatcher can change
                    // the bound list while this loop runs.
                    foreach (PhoneVedio video in vedioList)
                    {
                        conn.MmLoadVedioThumbByFilePath(video);
                    }
                    sw.Stop();

                    Statis.ModuleInterface.Action(19010, 1, Convert.ToInt32(sw.ElapsedMilliseconds));
                }
            }
            catch (Exception ex)
            {
                if (!DispatchedException.RethrowInGui(ex))
                    throw;
            }
        }

        /// <summary>
        /// 通过文件路径,加载视频缩略图\长度
        /// </summary>
        private void LoadMeipaiVedioThumbByFilePath(List<PhoneVedio> vedioList)
        {
            // Same steps as the WeChat thumbnail loader, but the timing is reported under a
            // different statistics action.
            try
            {
                IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn != null)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();

                    foreach (PhoneVedio video in vedioList)
                    {
                        conn.MmLoadVedioThumbByFilePath(video);
                    }

                    sw.Stop();


                    Statis.ModuleInterface.Action(19011, 1, Convert.ToInt32(sw.ElapsedMilliseconds));
                }
            }
            catch (Exception ex)
            {
                if (!DispatchedException.RethrowInGui(ex))
                    throw;
            }
        }

        private void pm_WechatVedioSummaryLoaded(object sender, VedioListEventArgs e)
        {
            // Cleared before the null check, so a null event still ends the WeChat loading state.
            _isWechatVideoLoading = false;

            if (e != null)
            {
                // Invoke waits for the UI thread to rebuild the list, so the counts read after
                // this block already reflect the new contents.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _wechatVedioList.Clear();

                    foreach (PhoneVedio pic in e.Vedios)
                    {
                        _wechatVedioList.Add(pic);
                    }

                    Action<List<PhoneVedio>> delLoadThumb = LoadWechatVedioThumbByFilePath;
                    // The delegate runs the thumbnail loader on a thread-pool thread with a copy
                    // of the list, so the UI thread is not held while thumbnails load. EndInvoke
                    // in the callback completes the call and rethrows anything that escaped the
                    // loader.
                    delLoadThumb.BeginInvoke(_wechatVedioList.ToList(), ar =>
                    {
                        delLoadThumb.EndInvoke(ar);
                    }, null);

                    RaisePropertyChanged("WeiChatVedioList");
                });
            }

            _isWechatVideoLoading = false;
            // Refreshing is shared by all tabs, so it is changed only when the WeChat tab is the
            // one on screen.
            if (_curVideoType == VideoType.WechatVideo)
            {
                Refreshing = _isWechatVideoLoading; 
            }

            // The home page gets a combined total, for example 5 phone videos and 3 WeChat videos
            // give VideoCount 8 and WechatVideoCount 3.
            PageHomeViewModel.UniqueInstance.VideoCount = _VedioList.Count + _wechatVedioList.Count;
            PageHomeViewModel.UniqueInstance.WechatVideoCount = _wechatVedioList.Count;
        }

        /// <summary>
        /// 监听相册文件是否发生改变
        /// </summary>
        void _meipaiOriginalVedioList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("IsNoMeipaiOriginalVideo");
            RaisePropertyChanged("VideoCount");

        }

        /// <summary>
        /// The WeChat collection has no per-property setters for these derived values, so every
        /// add, remove or clear re-raises them here.
        /// </summary>
        void _weChatVedioList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("IsNoWechatVideo");
            RaisePropertyChanged("VideoCount");
            RaisePropertyChanged("WechatVideoTabTitle");
        }

        void _meipaiVedioList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("IsNoMeipaiVideo");
            RaisePropertyChanged("VideoCount");
            RaisePropertyChanged("MeiPaiVideoTabTitle");
        }

        /// <summary>
        /// Raised on every change to the phone list, including each single add during a bulk fill.
        /// </summary>
        void _VedioList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("IsNoPhoneVideo");
            RaisePropertyChanged("VideoCount");
            RaisePropertyChanged("MobileVideoTabTitle");
        }

        /// <summary>
        /// Copies phone videos only if the model reports them as already loaded. Otherwise the list
        /// stays empty and OnVedioSummaryLoaded fills it when the model finishes.
        /// </summary>
        private void LoadMobileVideos()
        {
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null && phoneModel.IsVedioInfoLoaded())
            {
                _isMoblieVideoLoading = false;
                if (_curVideoType == VideoType.MobileVideo)
                {
                    Refreshing = _isMoblieVideoLoading;
                }
                IList<PhoneVedio> list = phoneModel.TakeVedios();
                foreach (PhoneVedio picInfo in list)
                {
                    // Each item is marshalled to the dispatcher on its own, so the bound list
                    // grows one item per call.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _VedioList.Add(picInfo);
                    });
                }

                RaisePropertyChanged("VedioList");
            }
            // Runs whether or not videos were loaded, so the page always starts on the mobile tab.
            // If the data is not loaded yet, Refreshing is set from the still-true loading flag.
            SetCurVideoType(VideoType.MobileVideo);
        }

        private void LoadWechatVideo()
        {

            // The list is emptied even when no connection is open, so a stale WeChat list is not
            // shown.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _wechatVedioList.Clear();
            });

            bool result = false;

            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            if (conn == null)
            {
                // Returning here leaves _isWechatVideoLoading set, so the WeChat tab keeps showing
                // Refreshing until a WeChat summary event clears it.
                return;
            }

            List<PhoneVedio> wechatvedioList = new List<PhoneVedio>();
            // The connection fills wechatvedioList in place and returns whether the query
            // succeeded. Nothing is added when it fails.
            result = conn.ExtQueryWechatVedio(wechatvedioList);
            _isWechatVideoLoading = false;
            if (_curVideoType == VideoType.WechatVideo)
            {
                Refreshing = _isWechatVideoLoading;
            }
            if (result && wechatvedioList != null)
            {
                wechatvedioList.ForEach((item) =>
                {
                    // Null entries from the query are skipped, and each remaining item is added
                    // through a separate dispatcher call.
                    if (item != null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _wechatVedioList.Add(item);
                        });
                    }
                });
                RaisePropertyChanged("WeiChatVedioList");
            }
        }

        /// <summary>
        /// Raised by the CurVideoType setter after its property notification, and only when the
        /// value actually changes.
        /// </summary>
        public event System.Action CurVideoTypeChangedAction;

        #region Task
        /// <summary>
        /// A newly created video is marked checked and counted as selected before it is added. It
        /// always goes into the phone list, whichever tab is current.
        /// </summary>
        private void OnVedioCreated(object sender, VedioEventArgs e)
        {
            e.Vedio.IsChecked = true;
            SelectedItemCount += 1;

            ObservableCollection<PhoneVedio> temp = GetViewSource(VideoType.MobileVideo);
            if (temp == null)
            {
                return;
            }

            // BeginInvoke queues the add, so ControlSelectedAllState runs after the item is in the
            // list and compares the updated counts.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                temp.Add(e.Vedio);
                ControlSelectedAllState();
            }));
        }

        private void OnVedioDeleted(object sender, VedioEventArgs e)
        {
            // Only a checked video was counted, so the count drops only in that case. This keeps
            // SelectedItemCount equal to the number of checked items.
            if (e.Vedio.IsChecked)
            {
                SelectedItemCount -= 1;
            }

            ObservableCollection<PhoneVedio> temp = GetViewSource(_curVideoType);
            if (temp == null)
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Remove compares with Equals and does nothing if the video is not in the current
                // tab's list.
                temp.Remove(e.Vedio);
                ControlSelectedAllState();

            }));
        }


        private void OnVedioSummaryLoaded(object sender, VedioListEventArgs e)
        {
            // Cleared before the null check so that a null event still ends the loading state.
            _isMoblieVideoLoading = false;

            if (e != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _VedioList.Clear();
                    foreach (PhoneVedio pic in e.Vedios)
                    {
                        _VedioList.Add(pic);
                    }

                    // LoadVedioThumb takes its own copy of _VedioList and runs on a thread-pool
                    // thread. EndInvoke in the callback completes the call.
                    Action delLoadThumb = LoadVedioThumb;
                    delLoadThumb.BeginInvoke(ar => { delLoadThumb.EndInvoke(ar); }, null);

                    RaisePropertyChanged("VedioList");

                });
            }

            _isMoblieVideoLoading = false;
            // Refreshing is changed only when the mobile tab is on screen, so another tab's
            // loading indicator is left alone.
            if (_curVideoType == VideoType.MobileVideo)
            {
                Refreshing = _isMoblieVideoLoading;
            }
            
            // Same total as the WeChat handler, for example 5 phone and 3 WeChat videos give 8,
            // while PhoneVideoCount gets just the 5.
            PageHomeViewModel.UniqueInstance.VideoCount = _VedioList.Count + _wechatVedioList.Count;
            PageHomeViewModel.UniqueInstance.PhoneVideoCount = _VedioList.Count;
        }

        public void LoadVedioThumb()
        {
            try
            {
                IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn != null)
                {
                    // The copy keeps the loop stable while items are added or removed on the UI
                    // thread.
                    List<PhoneVedio> vedioList = new List<PhoneVedio>(this._VedioList);

                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    foreach (PhoneVedio video in vedioList)
                    {
                        // Phone videos use MmLoadVedioThumb, while the WeChat and Meipai loaders
                        // use the by-file-path variant.
                        conn.MmLoadVedioThumb(video);
                    }
                    sw.Stop();
                    Statis.ModuleInterface.Action(19009, 1, Convert.ToInt32(sw.ElapsedMilliseconds));
                }
            }
            catch (Exception ex)
            {
                if (!DispatchedException.RethrowInGui(ex))
                    throw;
            }
        }

        /// <summary>
        /// Matches the deleted file by FilePath against the current tab's list only; files not
        /// shown there are ignored.
        /// </summary>
        private void OnPhoneFileDeleted(Object sender, PhoneFileEventArgs e)
        {
            ObservableCollection<PhoneVedio> temp = GetViewSource(this._curVideoType);
            if (temp != null)
            {
                PhoneVedio file = temp.FirstOrDefault(f => f.FilePath == e.File.FilePath);
                if (file != null)
                {
                    // The matched instance goes through OnVedioDeleted, so the selection count and
                    // the removal share one path.
                    OnVedioDeleted(null, new VedioEventArgs(file, _curVideoType));
                }
            }
        }

        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            this.Connected = true;
        }

        /// <summary>
        /// Losing the connection resets selection, checked and busy state at once, while the lists
        /// are cleared later on the dispatcher.
        /// </summary>
        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            this.SelectedItemCount = 0;
            this.IsAllChecked = false;
            this.Connected = false;
            this.Refreshing = false;
            this.IsDeleting = false;

            // BeginInvoke queues the clear on the UI thread, so this handler does not wait on it.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { this._VedioList.Clear(); this._wechatVedioList.Clear(); }));
        }

        /// <summary>
        /// Detaches all subscriptions through Dispose and then suppresses finalization.
        /// </summary>
        public void ManualDispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            // The _disposed guard makes a second call return at once, so the unsubscribe runs only
            // once.
            if (_disposed)
            {
                return;
            }
            CancelSubscribes();
            _disposed = true;
        }

        /// <summary>
        /// Mirrors every subscription made in the constructor, taking the managers from
        /// PhoneModuleInterface again at call time.
        /// </summary>
        public override void CancelSubscribes()
        {
            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (connMgr != null)
            {
                connMgr.ConnectionEstablished -= OnConnectionEstablished;
                connMgr.ConnectionLosed -= OnConnectionLosed;
            }
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                phoneModel.VedioSummaryLoaded -= OnVedioSummaryLoaded;
                phoneModel.VedioDeleted -= OnVedioDeleted;
                phoneModel.VedioCreated -= OnVedioCreated;
                phoneModel.PhoneFileDeleted -= OnPhoneFileDeleted;
                phoneModel.WechatVedioSummaryLoaded -= pm_WechatVedioSummaryLoaded;
            }

            // The collection handlers are removed last, so the lists stop raising derived-property
            // notifications.
            _VedioList.CollectionChanged -= _VedioList_CollectionChanged;
            _wechatVedioList.CollectionChanged -= _weChatVedioList_CollectionChanged;
        }

        private bool _disposed;
        #endregion Task

        #region property

        /// <summary>
        /// The count is appended only when the list is not empty, for example 12 videos give the
        /// title plus "(12)" and none gives the bare title.
        /// </summary>
        public string MobileVideoTabTitle
        {
            get
            {
                string title = "所有视频";
                if (this._VedioList.Count == 0)
                    return title;

                return title + "(" + this._VedioList.Count + ")";
            }
        }

        /// <summary>
        /// Same rule as the mobile title, using the WeChat list count.
        /// </summary>
        public string WechatVideoTabTitle
        {
            get
            {
                string title = "微信视频";
                if (this._wechatVedioList.Count == 0)
                    return title;


                return title + "(" + this._wechatVedioList.Count + ")";
            }
        }

        private VideoType _curVideoType;
        /// <summary>
        /// The setter raises the notification and CurVideoTypeChangedAction only when the value
        /// changes.
        /// </summary>
        public VideoType CurVideoType
        {
            get { return this._curVideoType; }
            set
            {
                if (this._curVideoType != value)
                {
                    this._curVideoType = value;
                    base.RaisePropertyChanged("CurVideoType");
                    Action delCurVideoTypeChanged = this.CurVideoTypeChangedAction;
                    if (delCurVideoTypeChanged != null)
                        delCurVideoTypeChanged();
                }
            }
        }

        /// <summary>
        /// Switches tabs. Only the mobile tab enables the import button. Refreshing is taken from
        /// that tab's loading flag. MeipaiOriginalVideo leaves both unchanged, and WechatVideo and
        /// any unlisted value take the default branch.
        /// </summary>
        public void SetCurVideoType(VideoType vt)
        {
            CurVideoType = vt;
            switch (vt)
            {

                case VideoType.MobileVideo:
                    this.ImpotrBtnIsEnabled = true;
                    this.Refreshing = _isMoblieVideoLoading;
                    break;
                case VideoType.MeipaiVideo:
                    this.ImpotrBtnIsEnabled = false;
                    this.Refreshing = _isMeipaiVideoLoading;
                    break;
                case VideoType.MeipaiOriginalVideo:
                    break;
                case VideoType.WechatVideo:
                default:
                    this.ImpotrBtnIsEnabled = false;
                    this.Refreshing = _isWechatVideoLoading;
                    break;
            }

            // The selection count kept so far belongs to the previous tab, so it is recounted from
            // IsChecked on the new tab's list. For example, 3 checked of 10 WeChat videos gives 3.
            ObservableCollection<PhoneVedio> temp = GetViewSource(_curVideoType);
            if (temp != null)
            {
                this.SelectedItemCount = temp.ToList().FindAll(item => { if (item.IsChecked) return true; return false; }).Count;
            }
        }

        /// <summary>
        /// Maps a tab to its backing list. Both Meipai types return null, and every caller checks
        /// for null and then does nothing.
        /// </summary>
        ObservableCollection<PhoneVedio> GetViewSource(VideoType videoType)
        {
            ObservableCollection<PhoneVedio> temp = null;
            switch (videoType)
            {
                case VideoType.MobileVideo:
                    temp = this._VedioList;
                    break;
                case VideoType.MeipaiVideo:
                case VideoType.MeipaiOriginalVideo:
                    break;
                case VideoType.WechatVideo:
                default:
                    temp = this._wechatVedioList;
                    break;
            }

            return temp;
        }

        private bool _importBtnIsEnabled;
        /// <summary>
        /// Raises a notification only when the value changes.
        /// </summary>
        public bool ImpotrBtnIsEnabled
        {
            get { return this._importBtnIsEnabled; }
            set
            {
                if (this._importBtnIsEnabled != value)
                {
                    this._importBtnIsEnabled = value;
                    base.RaisePropertyChanged("ImpotrBtnIsEnabled");
                }
            }
        }

        private bool _meituRadioBtnIsEnabled;
        public bool MeituRadioBtnIsEnabled
        {
            get { return this._meituRadioBtnIsEnabled; }
            set
            {
                if (this._meituRadioBtnIsEnabled != value)
                {
                    this._meituRadioBtnIsEnabled = value;
                    base.RaisePropertyChanged("MeituRadioBtnIsEnabled");
                }
            }
        }

        private bool _wechatRadioBtnIsEnabled;
        public bool WechatRadioBtnIsEnabled
        {
            get { return this._wechatRadioBtnIsEnabled; }
            set
            {
                if (this._wechatRadioBtnIsEnabled != value)
                {
                    this._wechatRadioBtnIsEnabled = value;
                    base.RaisePropertyChanged("WechatRadioBtnIsEnabled");
                }
            }
        }

        /// <summary>
        /// Replacing the collection raises both the list and VideoCount notifications.
        /// </summary>
        public ObservableCollection<PhoneVedio> WeiChatVedioList
        {
            get { return this._wechatVedioList; }
            set
            {
                if (this._wechatVedioList != value)
                {
                    this._wechatVedioList = value;
                    base.RaisePropertyChanged("WeiChatVedioList");
                    base.RaisePropertyChanged("VideoCount");
                }
            }
        }


        /// <summary>
        /// Replacing the collection raises both the list and VideoCount notifications.
        /// </summary>
        public ObservableCollection<PhoneVedio> VedioList
        {
            get { return this._VedioList; }
            set
            {
                if (this._VedioList != value)
                {
                    this._VedioList = value;
                    base.RaisePropertyChanged("VedioList");
                    base.RaisePropertyChanged("VideoCount");

                }
            }
        }

        private bool _allchecked;
        /// <summary>
        /// A notification is raised on every set, even when the value is unchanged, so bound
        /// controls re-read the stored state.
        /// </summary>
        public bool IsAllChecked
        {
            get { return this._allchecked; }
            set
            {
                if (value != this._allchecked)
                {
                    this._allchecked = value;
                }
                base.RaisePropertyChanged("IsAllChecked");
            }
        }

        private int _itemCount;
        /// <summary>
        /// A running count kept up to date by the check, click, create, delete and tab-switch
        /// paths. It is not recounted from the list except in SetCurVideoType.
        /// </summary>
        public int SelectedItemCount
        {
            get { return this._itemCount; }
            set
            {
                if (value != this._itemCount)
                {
                    _itemCount = value;
                    base.RaisePropertyChanged("SelectedItemCount");
                }
            }
        }

        private bool _bConnected = false;
        public bool Connected
        {
            get { return this._bConnected; }
            set
            {
                if (_bConnected != value)
                {
                    _bConnected = value;
                    base.RaisePropertyChanged("Connected");
                }
            }
        }

        private bool _bRef = false;
        /// <summary>
        /// Shared by all tabs, and reflects only the tab passed to SetCurVideoType or the one
        /// checked in a load handler.
        /// </summary>
        public bool Refreshing
        {
            get { return this._bRef; }
            set
            {
                if (_bRef != value)
                {
                    _bRef = value;
                    base.RaisePropertyChanged("Refreshing");
                }
            }
        }

        private bool _bDeleting = false;
        /// <summary>
        /// Like IsAllChecked, a notification is raised on every set.
        /// </summary>
        public bool IsDeleting
        {
            get { return this._bDeleting; }
            set
            {
                if (_bDeleting != value)
                {
                    this._bDeleting = value;
                }
                base.RaisePropertyChanged("IsDeleting");
            }
        }

        private int _count = 0;
        /// <summary>
        /// Counts only the phone list; the cached _count is overwritten on each read.
        /// </summary>
        public int VideoCount
        {
            get
            {
                _count = _VedioList.Count;

                return _count;
            }

        }

        public bool IsNoPhoneVideo
        {
            get { return _VedioList.Count == 0; }
        }

        public bool IsNoWechatVideo
        {
            get { return _wechatVedioList.Count == 0; }
        }

        /// <summary>
        /// Always true, because no Meipai list is kept.
        /// </summary>
        public bool IsNoMeipaiVideo
        {
            get { return true; }
        }

        #endregion property

        #region Command

        /// <summary>
        /// Re-raises CurVideoType once the view has loaded, so bindings attached after construction
        /// pick up the current tab.
        /// </summary>
        public void PageLoaded()
        {
            base.RaisePropertyChanged("CurVideoType");
        }

        /// <summary>
        /// Sets every item in the current tab to the requested state. The count is then assigned
        /// directly rather than recounted, for example 7 items checked gives 7.
        /// </summary>
        public void CommandAllSelClk(bool bChecked)
        {
            ObservableCollection<PhoneVedio> temp = GetViewSource(_curVideoType);
            if (temp == null)
            {
                return;
            }

            foreach (PhoneVedio item in temp)
            {
                // Only items whose state differs are written, so items already in the requested
                // state raise no change.
                if (bChecked != item.IsChecked)
                {
                    item.IsChecked = bChecked;
                }
            }

            if (bChecked)
            {
                SelectedItemCount = temp.Count;
                IsAllChecked = true;
            }
            else
            {
                SelectedItemCount = 0;
                IsAllChecked = false;
            }
        }

        /// <summary>
        /// Expects the item's IsChecked to have been toggled already by its checkbox, and only
        /// adjusts the count by one.
        /// </summary>
        public void CommandCheckBoxClk(PhoneVedio vedioItem)
        {
            if (vedioItem.IsChecked)
            {
                SelectedItemCount += 1;
            }
            else
            {
                SelectedItemCount -= 1;
            }

            ObservableCollection<PhoneVedio> temp = GetViewSource(_curVideoType);
            if (temp == null)
            {
                return;
            }

            // For example, with 4 items and 3 checked, checking the fourth makes the count 4,
            // which equals the list size, so IsAllChecked turns true.
            if (temp.Count == this.SelectedItemCount)
            {
                IsAllChecked = true;
            }
            else
            {
                IsAllChecked = false;
            }
        }

        /// <summary>
        /// Marks every tab as loading and clears selection before asking the model to refresh. The
        /// summary-loaded handlers clear the flags when their events arrive.
        /// </summary>
        public void CommandRefresh()
        {
            Statis.ModuleInterface.Action(19002, 1, 0, "", _curVideoType.ToString());
            _isMoblieVideoLoading = true;
            _isWechatVideoLoading = true;
            _isMeipaiVideoLoading = true;
            SelectedItemCount = 0;
            Refreshing = true;
            IsAllChecked = false;
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                phoneModel.RefershVediosAsync();
            }
        }

        /// <summary>
        /// Collects the checked videos of the current tab and passes them to the model with the tab
        /// type. The list items are removed later through the VedioDeleted event, not here.
        /// </summary>
        public void CommandDeleteSelectVedio(string commandType)
        {
            List<PhoneVedio> temp = new List<PhoneVedio>();
            ObservableCollection<PhoneVedio> o = GetViewSource(_curVideoType);
            if (o == null)
            {
                return;
            }

            foreach (PhoneVedio psvm in o)
            {
                if (psvm.IsChecked)
                {
                    temp.Add(psvm);
                }
            }

            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                phoneModel.DeleteVedioAsync(temp, this._curVideoType);
                // Statistics are reported only when a model exists to take the delete, even if the
                // selection was empty.
                Statis.ModuleInterface.Action(19006, 1, 0, commandType, _curVideoType.ToString());
            }
        }

        public void CommandDeleteSingleSelectVedio(PhoneVedio vedioItem)
        {
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                phoneModel.DeleteVedioAsync(vedioItem, _curVideoType);
            }
        }

        /// <summary>
        /// Exports the checked videos of the current tab. It sums their sizes, asks for a target
        /// folder, checks free space on that drive, then runs the copy in a modal ExportFileDialog.
        /// </summary>
        public void CommandExportSelectVedio(string commandType)
        {
            List<PhoneVedio> temp = new List<PhoneVedio>();
            ObservableCollection<PhoneVedio> o = GetViewSource(_curVideoType);
            if (o == null)
            {
                return;
            }
            foreach (PhoneVedio psvm in o)
            {
                if (psvm.IsChecked)
                {
                    temp.Add(psvm);
                }
            }

            // Sizes are summed as long, so large selections add up without overflowing int.
            long contentSize = 0;
            foreach (PhoneVedio psvm in temp)
            {
                contentSize += psvm.FileSize;
            }

            WindowInteropHelper wih = new WindowInteropHelper(System.Windows.Application.Current.MainWindow);

            StringBuilder szBuf = new StringBuilder(256);
            // The folder is read back from the 256-character buffer only when the dialog returns
            // true.
            bool bRet = NativeMethods.WOOpenFolderDialog(szBuf, null, true, wih.Handle);
            if (bRet)
            {
                IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null)
                {
                    return;
                }
                bool bEnough = AccquireContentSize(contentSize, szBuf.ToString());
                if (bEnough == false)
                {
                    MessageBoxUI.Show("你所选择的磁盘空间不足，请清理后再操作。", "提示", MessageBoxButton.OK);
                    return;
                }
                // The mobile tab keeps the first statistics value, and WeChat and Meipai each get
                // their own.
                int reportValue = 19004;
                if (_curVideoType == VideoType.WechatVideo)
                {
                    reportValue = 19007;

                }
                else if (_curVideoType == VideoType.MeipaiVideo)
                {
                    reportValue = 19008;
                }

                Statis.ModuleInterface.Action(19006, 1, 0, commandType, _curVideoType.ToString());

                ExportFileDialog exportFileDlg = new ExportFileDialog(temp, szBuf.ToString(), reportValue) { Owner = System.Windows.Application.Current.MainWindow };
                exportFileDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Same flow as the multi-item export for a single video, without the statistics action
        /// reported before the dialog.
        /// </summary>
        public void CommandExportSingleSelectVedio(PhoneVedio vedioItem)
        {
            List<PhoneVedio> temp = new List<PhoneVedio>();
            temp.Add(vedioItem);
            long contentSize = vedioItem.FileSize;
            WindowInteropHelper wih = new WindowInteropHelper(System.Windows.Application.Current.MainWindow);

            StringBuilder szBuf = new StringBuilder(256);
            bool bRet = NativeMethods.WOOpenFolderDialog(szBuf, null, true, wih.Handle);
            if (bRet)
            {
                IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null)
                {
                    return;
                }
                bool bEnough = AccquireContentSize(contentSize, szBuf.ToString());
                if (bEnough == false)
                {
                    MessageBoxUI.Show("你所选择的磁盘空间不足，请清理后再操作。", "提示", MessageBoxButton.OK);
                    return;
                }
                int reportValue = 19004;
                if (_curVideoType == VideoType.WechatVideo)
                {
                    reportValue = 19007;

                }
                else if (_curVideoType == VideoType.MeipaiVideo)
                {
                    reportValue = 19008;
                }
                ExportFileDialog exportFileDlg = new ExportFileDialog(temp, szBuf.ToString(), reportValue) { Owner = System.Windows.Application.Current.MainWindow };
                exportFileDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Finds free space on the target drive and requires a 100 MiB margin beyond the content
        /// size.
        /// </summary>
        private bool AccquireContentSize(long remainingContentSize, string targetpath)
        {
            string path = targetpath;
            // Keeps the root up to and including the first backslash, for example "D:\Videos\Out"
            // becomes "D:\", matching the form of DriveInfo.Name.
            path = path.Substring(0, path.IndexOf("\\") + 1);
            System.IO.DriveInfo[] localDrives = System.IO.DriveInfo.GetDrives();
            long avilableSpace = 0;
            foreach (var d in localDrives)
            {
                if (d.IsReady == false)
                    continue;
                // Drive names are compared ignoring case, and drives that are not ready are
                // skipped. If nothing matches, the available space stays 0 and the check fails.
                if (string.Compare(d.Name, path, true) == 0)
                {
                    avilableSpace = d.AvailableFreeSpace;
                    break;
                }
            }

            // For example, 1,073,741,824 bytes free minus the 104,857,600-byte margin leaves
            // 968,884,224, so a 900,000,000-byte export passes.
            if ((avilableSpace - 100 * 1024 * 1024) > remainingContentSize)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Imports local video files into the Movies folder on the phone's SD card through a modal
        /// progress window.
        /// </summary>
        public void CommandImportLocalVedio()
        {
            var ofd = new Microsoft.Win32.OpenFileDialog()
            {
                Multiselect = true,
                Filter = "视频文件(*.mp4, *.3gp, *.m4v, *.wmv,*.asf,*.avi,*.rmvb,*.mkv)|*.mp4; *.3gp; *.m4v; *.wmv; *.asf; *.avi; *.rmvb; *.mkv",
                Title = "导入视频"
            };

            if (ofd.ShowDialog() == true)
            {
                List<BasePhoneFile> listFiles = new List<BasePhoneFile>();
                // Each selected path becomes a BasePhoneFile for the import view model.
                ofd.FileNames.ToList().ForEach(filePath =>
                {
                    listFiles.Add(new BasePhoneFile(filePath));
                });

                string targetPathName = "";

                IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                if (phoneModel != null && phoneModel.IsSdcardMounted)
                {
                    targetPathName = phoneModel.SdcardMountedPath;
                    // Builds the target folder whether or not the mount path ends with a slash,
                    // for example "/sdcard" and "/sdcard/" both become "/sdcard/Movies/".
                    if (!targetPathName.EndsWith("/"))
                    {
                        targetPathName += @"/Movies/";
                    }
                    else
                    {
                        targetPathName += @"Movies/";
                    }
                }
                else
                {
                    // Import needs a mounted SD card. Without a model or a mounted card the user
                    // is told and nothing is imported.
                    MessageBoxUI.Show("导入失败：未检测到SD卡！");
                    return;
                }

                var fileinportVm = new FileInportViewModel("导入视频", "正在导入视频...", listFiles, targetPathName, 19003);
                Internal.ProgressShowWindow dlg = new Internal.ProgressShowWindow(fileinportVm) { Owner = System.Windows.Application.Current.MainWindow };
                dlg.ShowDialog();
                // Reported after the progress window closes, since ShowDialog blocks until then.
                Statis.ModuleInterface.Action(19006, 1, 0, "TopImportBtn", _curVideoType.ToString());
            }
        }

        /// <summary>
        /// Unlike CommandCheckBoxClk, this toggles the item itself before adjusting the count by
        /// one.
        /// </summary>
        public void OnCommandVideoItemClick(PhoneVedio vedioItem)
        {

            if (vedioItem.IsChecked == true)
            {
                vedioItem.IsChecked = false;
                SelectedItemCount -= 1;
            }
            else
            {
                vedioItem.IsChecked = true;
                SelectedItemCount += 1;
            }

            ObservableCollection<PhoneVedio> temp = GetViewSource(_curVideoType);
            if (temp == null)
            {
                return;
            }

            // Compares the running count with the current tab's size to decide the select-all
            // state.
            if (temp.Count == this.SelectedItemCount)
            {
                IsAllChecked = true;
            }
            else
            {
                IsAllChecked = false;
            }
        }

        /// <summary>
        /// Only ever checks the given item, never unchecks it. The item is found by reference in
        /// the current tab's list, and anything not in that list is ignored.
        /// </summary>
        public void SelectCurrentItemRightBtnClk(PhoneVedio vedioItem)
        {
            ObservableCollection<PhoneVedio> temp = GetViewSource(_curVideoType);
            if (temp == null)
            {
                return;
            }

            foreach (PhoneVedio msgltvm in temp)
            {
                if (msgltvm != vedioItem)
                {
                    continue;
                }
                if (msgltvm.IsChecked == false)
                {
                    msgltvm.IsChecked = true;
                    SelectedItemCount += 1;
                    // Uses the same all-selected comparison as the click handlers, but only after
                    // a real change.
                    if (temp.Count == this.SelectedItemCount)
                    {
                        IsAllChecked = true;
                    }
                    else
                    {
                        IsAllChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the select-all state from the running count.
        /// </summary>
        public void ControlSelectedAllState()
        {
            ObservableCollection<PhoneVedio> temp = GetViewSource(_curVideoType);
            if (temp == null)
            {
                return;
            }

            // Requires a non-empty list, so an empty tab with a count of 0 is not shown as all
            // selected.
            if (this.SelectedItemCount == temp.Count && temp.Count != 0)
            {
                IsAllChecked = true;
            }
            else
            {
                IsAllChecked = false;
            }
        }

        #endregion Command
    }
}
