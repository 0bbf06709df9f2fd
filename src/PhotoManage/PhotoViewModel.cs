/*
 * Keeps the photos of the connected phone in three categories (mobile, snapshot, other) as a
 * single shared view model, each category exposed as an observable list of row groups built from
 * one PhotoRepository. Events from the phone model add, remove or replace repository photos and
 * re-raise the count properties; the summary event rebuilds all three lists on the UI dispatcher.
 * Thumbnails are loaded lazily: ShowPhotoDetailDynamic picks a window of at most 12 groups around
 * the scroll position, drops thumbnails outside it and replaces a shared queue that an endless
 * background task (started in the constructor) drains over the open connection. Commands drive
 * import, export, delete, resync and a preview that steps through the flattened list of the
 * current category and downloads full images on demand. Three lock objects split the work:
 * _lockobj for repository changes and preview navigation, _lockObj for thumbnail release,
 * _queueObj for the queue.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using Elvidor.Helper;
using Elvidor.Phone;
using Elvidor.Business;
using Elvidor.PhoneManagementCenter.Internel;
using Elvidor.PhoneManagementCenter.Internal;
using Elvidor.PhotoManage.Internal;
using Elvidor.Local.Internal;
using Elvidor.Statis;
using System.Threading;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Elvidor.PhotoManage
{
    public class PhotoViewModel : ModelBase
    {
        private readonly ILog _logger;
  
        #region  字段
        /// <summary>
        /// Holds every photo; the counts, the group lists and the checked-state queries all read
        /// from it. Dispose disposes it and sets it to null.
        /// </summary>
        private PhotoRepository _photoRepository;
        private RelayCommand _mobileClickCommand;
        private RelayCommand _snapshotClickCommand;
        private RelayCommand _otherClickCommand;
        private RelayCommand _exportClickCommand;
        private RelayCommand _AddClickCommand;
        private RelayCommand _deleteClickCommand;
        private RelayCommand _prieviewBackCommand;
        private RelayCommand _prieviewForwardCommand;
        private RelayCommand _closePreviewCommand;
        private RelayCommand _refreshClickCommand;

        /// <summary>
        /// 照片分组集合
        /// </summary>
        private ObservableCollection<PhotoGroup> _mobilePhotos = new ObservableCollection<PhotoGroup>();
        /// <summary>
        /// The three lists are mostly replaced wholesale through their properties, so bindings
        /// follow the property notifications; Refresh and connection loss clear them in place
        /// instead.
        /// </summary>
        private ObservableCollection<PhotoGroup> _snapshotPhotos = new ObservableCollection<PhotoGroup>();
        private ObservableCollection<PhotoGroup> _otherPhotos = new ObservableCollection<PhotoGroup>();

        /// <summary>
        /// 当前照片类型
        /// </summary>
        private PhotoType _photoType;

        /// <summary>
        /// 是否预览
        /// </summary>
        private bool _isPreview = false;

        /// <summary>
        /// 是否删除可用
        /// </summary>
        private bool _isDeleteEnable;

        /// <summary>
        /// 预览图片路径
        /// </summary>
        private string _previewLocalImagePath = "";

        /// <summary>
        /// 预览一些参数
        /// </summary>
        private bool _isPreviewRightEnable = true;
        private bool _isPreviewLeftEnable = true;
        private bool _isLoadingPreviewPhoto = false;
        private bool _isAllChecked = false;
        private bool _isConnected;
        private bool _IsAllDetailLoaded = false;
        /// <summary>
        /// Photo currently shown in preview. The download handler compares against it to ignore
        /// late results, and back/forward find its index by reference.
        /// </summary>
        private Photo _currentPreviewPhoto;
        #endregion

        #region  属性

        /// <summary>
        /// 滚动条滚动条的值
        /// </summary>
        public Func<double> GetScrollValue;
        /// <summary>
        /// View-supplied callback run after a delete; when null it is skipped. GetScrollValue is
        /// read as a fraction of the group count by ShowPhotoDetailDynamic.
        /// </summary>
        public Action ResetScrollValue;

        /// <summary>
        /// 照片分组
        /// </summary>
        public ObservableCollection<PhotoGroup> MobilePhotos
        {
            get { return _mobilePhotos; }
            set
            {
                // No equality check, so every assignment raises the notification and rebinds the
                // view, even with the same content.
                _mobilePhotos = value;
                RaisePropertyChanged("MobilePhotos");
            }
        }
        public ObservableCollection<PhotoGroup> SnapshotPhotos
        {
            get { return _snapshotPhotos; }
            set
            {
                _snapshotPhotos = value;
                RaisePropertyChanged("SnapshotPhotos");
            }
        }
        public ObservableCollection<PhotoGroup> OtherPhotos
        {
            get { return _otherPhotos; }
            set
            {
                _otherPhotos = value;
                RaisePropertyChanged("OtherPhotos");
            }
        }
        public RelayCommand MobileClickCommand
        {
            get
            {
                if (_mobileClickCommand == null)
                {
                    // Built once on first read and then reused; the same lazy pattern is used by
                    // every command below.
                    _mobileClickCommand = new RelayCommand((param) =>
                        {
                            // Records code 16007, then switches the category; CheckStatus
                            // recomputes the delete, all-checked and group flags for the new
                            // category.
                            ModuleInterface.Action(16007, 1, 0, "", "");
                            PhotoType = PhotoType.MobilePhoto;
                            CheckStatus();
                        });
                }
                return _mobileClickCommand;
            }
        }
        public RelayCommand SnapshotClickCommand
        {
            get
            {
                if (_snapshotClickCommand == null)
                {
                    _snapshotClickCommand = new RelayCommand((param) =>
                        {
                            // Same as the mobile tab but with code 16008 and the snapshot
                            // category.
                            ModuleInterface.Action(16008, 1, 0, "", "");
                            PhotoType = PhotoType.SnapshotPhoto;
                            CheckStatus();
                        });
                }
                return _snapshotClickCommand;
            }
        }
        public RelayCommand OtherClickCommand
        {
            get
            {
                if (_otherClickCommand == null)
                {
                    _otherClickCommand = new RelayCommand((param) =>
                        {
                            // Same as the mobile tab but with code 16009 and the other category.
                            ModuleInterface.Action(16009, 1, 0, "", "");
                            PhotoType = PhotoType.OtherPhoto;
                            CheckStatus();
                        });
                }
                return _otherClickCommand;
            }
        }
        public RelayCommand ExportClickCommand
        {
            get
            {
                if (_exportClickCommand == null)
                {
                    _exportClickCommand = new RelayCommand((param) =>
                    {
                        // "TopExportBtn" is passed on as the label recorded with the action.
                        // CheckStatus runs after the modal export window has closed.
                        ExportPhotos("TopExportBtn");
                        CheckStatus();
                    });
                }
                return _exportClickCommand;
            }

        }
        public RelayCommand AddClickCommand
        {
            get
            {
                if (_AddClickCommand == null)
                {
                    _AddClickCommand = new RelayCommand((param) =>
                    {
                        // AddPhotos rebuilds the list and rechecks status itself, so nothing
                        // follows it here.
                        AddPhotos();
                    });
                }
                return _AddClickCommand;
            }
        }
        public RelayCommand DeleteClickCommand
        {
            get
            {
                if (_deleteClickCommand == null)
                {
                    _deleteClickCommand = new RelayCommand((param) =>
                    {
                        // DeletePhotos asks for confirmation and refreshes the UI itself.
                        DeletePhotos("TopDeleteBtn");
                    });
                }
                return _deleteClickCommand;
            }
        }
        public RelayCommand PrieviewBackCommand
        {
            get
            {
                if (_prieviewBackCommand == null)
                {
                    _prieviewBackCommand = new RelayCommand((param) =>
                        {
                            PreviewBack();
                        });
                }
                return _prieviewBackCommand;
            }
        }
        public RelayCommand PrieviewForwardCommand
        {
            get
            {
                if (_prieviewForwardCommand == null)
                {
                    _prieviewForwardCommand = new RelayCommand((param) =>
                        {
                            PreviewForward();
                        });
                }
                return _prieviewForwardCommand;
            }
        }
        public RelayCommand ClosePreviewCommand
        {
            get
            {
                if (_closePreviewCommand == null)
                {
                    _closePreviewCommand = new RelayCommand((param) =>
                        {
                            // Only hides the preview; _currentPreviewPhoto stays set and a pending
                            // download is not stopped.
                            IsPreview = false;
                        });
                }
                return _closePreviewCommand;
            }
        }
        public RelayCommand RefreshClickCommand
        {
            get
            {
                if (_refreshClickCommand == null)
                {
                    _refreshClickCommand = new RelayCommand((param) =>
                        {
                            ModuleInterface.Action(16002, 1, 0, "", "");
                            // Records code 16002, then clears everything and asks the phone to
                            // resync.
                            Refresh();
                        });
                }
                return _refreshClickCommand;
            }
        }
        public PhotoType PhotoType
        {
            get { return _photoType; }
            set
            {
                // Re-selecting the active tab does nothing. A real change rebuilds only the newly
                // selected category's groups through RefreshPhotoUI.
                if (_photoType != value)
                {
                    _photoType = value;
                    RaisePropertyChanged("PhotoType");
                    RefreshPhotoUI();
                }
            }
        }

        public bool IsPreview
        {
            get { return _isPreview; }
            set
            {
                // Raised on every set; ClosePreviewCommand, Refresh, connection loss and Preview
                // all write it.
                _isPreview = value;
                RaisePropertyChanged("IsPreview");
            }
        }
        public string PreviewLocalImagePath
        {
            get { return _previewLocalImagePath; }
            set
            {
                _previewLocalImagePath = value;
                RaisePropertyChanged("PreviewLocalImagePath");
            }
        }
        public bool IsPreviewRightEnable
        {
            get { return _isPreviewRightEnable; }
            set
            {
                _isPreviewRightEnable = value;
                RaisePropertyChanged("IsPreviewRightEnable");
            }
        }
        public bool IsPreviewLeftEnable
        {
            get { return _isPreviewLeftEnable; }
            set
            {
                _isPreviewLeftEnable = value;
                RaisePropertyChanged("IsPreviewLeftEnable");
            }
        }
        public bool IsDeleteEnable
        {
            get { return _isDeleteEnable; }
            set
            {
                _isDeleteEnable = value;
                RaisePropertyChanged("IsDeleteEnable");
            }
        }
        public bool IsLoadingPreviewPhoto
        {
            get { return _isLoadingPreviewPhoto; }
            set
            {
                _isLoadingPreviewPhoto = value;
                RaisePropertyChanged("IsLoadingPreviewPhoto");
            }
        }
        public bool IsAllChecked
        {
            get { return _isAllChecked; }
            set
            {
                _isAllChecked = value;
                RaisePropertyChanged("IsAllChecked");
            }
        }
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                _isConnected = value;
                RaisePropertyChanged("IsConnected");
            }
        }

        public bool IsAllDetailLoaded
        {
            get
            {
                return _IsAllDetailLoaded;
            }
            set
            {
                _IsAllDetailLoaded = value;
                RaisePropertyChanged("IsAllDetailLoaded");
            }
        }
        public int MobilePhotoCount
        {
            get
            {
                // Recomputed on each read by flattening the repository groups: for example, rows
                // of 4 and 3 photos give 7. ShowPhotoCount only raises the name, so bindings
                // re-read it.
                return _photoRepository.GetAllPhotoByType(PhotoType.MobilePhoto).SelectMany(p => p.PhotosPerRow).Count();
            }
        }
        public int SnapshotPhotoCount
        {
            get
            {
                return _photoRepository.GetAllPhotoByType(PhotoType.SnapshotPhoto).SelectMany(p => p.PhotosPerRow).Count();
            }
        }
        public int OtherPhotoCount
        {
            get
            {
                return _photoRepository.GetAllPhotoByType(PhotoType.OtherPhoto).SelectMany(p => p.PhotosPerRow).Count();
            }
        }
        /// <summary>
        /// True while a resync is in progress. Refresh and PageLoaded set it; the summary handler
        /// and connection loss clear it.
        /// </summary>
        private bool _blRefresh=false;
        public bool Refreshing
        {
            get { return _blRefresh; }
            set
            {
                // Raises the notification only on a real change.
                if (_blRefresh != value)
                {
                    _blRefresh = value;
                    RaisePropertyChanged("Refreshing");
                }
            }
        }
        #endregion


        /// <summary>
        /// Passed as a delegate to the import view model, so the import can poll how many
        /// PhotoCreated events have arrived since AddPhotos reset the counter.
        /// </summary>
        public int GetAddedPhotoNumber()
        {
            return this._addPhotoNumber;
        }

        #region //单实例模式
        /// <summary>
        /// Guards singleton creation only. _lockObj, a separate object, guards thumbnail release;
        /// note that _lockobj, further down, is another object again.
        /// </summary>
        private static object _lock = new object();
        private static readonly object _lockObj = new object();

        /// <summary>
        /// The first read constructs the instance. That subscribes to phone events and starts the
        /// thumbnail loader loop.
        /// </summary>
        public static PhotoViewModel UniqueInstance
        {
            get
            {
                return GetGarbageViewModel();
            }
        }

        private static PhotoViewModel _photoViewModel = null;

        /// <summary>
        /// Double-checked creation. The outer check skips the lock once the instance exists. The
        /// inner check stops two racing threads from each constructing one, which would subscribe
        /// the handlers and start the loader twice. Interlocked.Exchange publishes the finished
        /// reference.
        /// </summary>
        private static PhotoViewModel GetGarbageViewModel()
        {
            if (_photoViewModel != null)
            {
                return _photoViewModel;
            }
            lock (_lock)
            {
                if (_photoViewModel == null)
                {
                    PhotoViewModel uniqVM = new PhotoViewModel();
                    Interlocked.Exchange(ref _photoViewModel, uniqVM);
                }
                return _photoViewModel;
            }
        }
        #endregion


        #region //构造相关
        /// <summary>
        /// The order matters: the repository must exist before any handler can fire, and the loader
        /// loop starts before the phone events are hooked up. If photo info is already loaded, the
        /// three lists are filled here instead of waiting for a PhotoSummaryLoaded event.
        /// </summary>
        private PhotoViewModel()
        {
            _logger = log4net.LogManager.GetLogger("PhotoManage");
            _photoRepository = new PhotoRepository();

            //添加连接事改变件
            IConnectionManager connectionManger = PhoneModuleInterface.ConnectionManager;
            // Without a connection manager, no connection events are received and IsConnected
            // keeps its initial value.
            if (connectionManger != null)
            {
                connectionManger.ConnectionLosed += OnConnectionLosed;
                connectionManger.ConnectionEstablished += OnConnectionEstablished;
            }

            //检查是否连接
            this._isConnected = (null != PhoneModuleInterface.GetOpenedConnection());

            //加载详细信息
            LoadPhotosDetail();

            // When PhoneModel is null, no photo events are hooked up and the lists stay empty.
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                //添加通知事件
                phoneModel.PhotoSummaryLoaded += OnPhotoSummaryLoaded;
                phoneModel.PhotoCreated += OnPhotoCreated;
                phoneModel.PhotoDeleted += OnPhotoDeleted;
                phoneModel.PhotoDetailLoaded += OnPhotoDetailLoaded;
                phoneModel.AllPhotoDetailLoaded += OnAllPhotoDetailLoaded;
                phoneModel.PhoneFileDeleted += OnPhoneFileDeleted;
                
                //初始化照片数据
                if (phoneModel.IsPhotoInfoLoaded())
                {
                    // Clears any refresh indicator, because the data is already available.
                    Refreshing = false;
                    IList<Photo> photos = phoneModel.TakePhotos();
                    _photoRepository.SetPhotoList(photos);
                    MobilePhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType.MobilePhoto));
                    // Arguments in order: item height 156, item width 181, horizontal margin 7,
                    // vertical margin 7, group header height 27. The same values are used
                    // everywhere in this class.
                    SetItemStartPosition(156, 181, 7, 7, 27, MobilePhotos);

                    SnapshotPhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType.SnapshotPhoto));
                    SetItemStartPosition(156, 181, 7, 7, 27, SnapshotPhotos);

                    OtherPhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType.OtherPhoto));
                    SetItemStartPosition(156, 181, 7, 7, 27, OtherPhotos);

                    // Queues thumbnails only for the visible window of the current category, then
                    // re-raises the three count properties.
                    ShowPhotoDetailDynamic();
                    ShowPhotoCount();
                }
            }
        }
        #endregion

        #region 通知事件的处理
        private void OnPhotoDetailLoaded(object sender, PhotoEventArgs e)
        {
            //加载缩略图               
            _photoRepository.LoadThumbnailImageFromStream(e.Photo);
        }
        /// <summary>
        /// Refresh resets this to false before each resync.
        /// </summary>
        private void OnAllPhotoDetailLoaded(object sender, EventArgs e)
        {
            IsAllDetailLoaded = true;
        }
        /// <summary>
        /// Removal runs under _lockobj, the same lock PreviewBack and PreviewForward hold, so index
        /// lookups never see a half-finished removal.
        /// </summary>
        private void OnPhotoDeleted(object sender, PhotoEventArgs e)
        {
            try
            {
                Monitor.Enter(_lockobj);
                _photoRepository.RemovePhoto(e.Photo);
                ShowPhotoCount();
            }
            finally
            {
                Monitor.Exit(_lockobj);
            }
        }
        private void OnPhoneFileDeleted(object sender, PhoneFileEventArgs e)
        {
            try
            {
                Monitor.Enter(_lockobj);
                List<Photo> photos = _photoRepository.GetPhotoList();
                // Matches the deleted file by FilePath and takes the first match; if none matches,
                // nothing changes.
                Photo photo = photos.FirstOrDefault(f => f.FilePath == e.File.FilePath);
                if (photo != null)
                {
                   photo =  _photoRepository.RemovePhoto(photo);
                    ShowPhotoCount();
                }
            }
            finally
            {
                Monitor.Exit(_lockobj);
            }
        }
        private void OnPhotoCreated(object sender, PhotoEventArgs e)
        {
            try
            {
                Monitor.Enter(_lockobj);
                if (e.Photo != null)
                {
                    _photoRepository.AddPhoto(e.Photo);
                    ShowPhotoCount();
                }
              
                // Counted even when e.Photo is null, so the import progress sees every creation
                // event.
                _addPhotoNumber++;
            }
            finally
            {
                Monitor.Exit(_lockobj);
            }
        }
        /// <summary>
        /// Refreshing is cleared even when e is null. In that case the repository and the lists are
        /// left as they were.
        /// </summary>
        private void OnPhotoSummaryLoaded(object sender, PhotoListEventArgs e)
        {
            Refreshing = false;
            if (e != null)
            {
                //保存照片列表
                IList<Photo> photos = e.Photos;
                _photoRepository.SetPhotoList(photos);
                // Invoke is synchronous. The UI thread rebuilds, lays out and queues thumbnails
                // before this handler continues, so ShowPhotoCount afterwards reports the new
                // list.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MobilePhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType.MobilePhoto));
                    SetItemStartPosition(156, 181, 7, 7, 27, MobilePhotos);

                    SnapshotPhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType.SnapshotPhoto));
                    SetItemStartPosition(156, 181, 7, 7, 27, SnapshotPhotos);

                    OtherPhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType.OtherPhoto));
                    SetItemStartPosition(156, 181, 7, 7, 27, OtherPhotos);
                    ShowPhotoDetailDynamic();
                }));
                ShowPhotoCount();
            }
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// Resets in a fixed order: stop the window thread, empty the lists and the repository,
        /// zero the home page count, make sure the temp directory exists, hide the preview and
        /// disable delete. Only then does it ask the phone to resync.
        /// </summary>
        private void Refresh()
        {
            Refreshing = true;
            if (LoadPhotoThread != null && LoadPhotoThread.IsAlive)
            {
                // Stops a window thread that could otherwise refill the queue with photos from the
                // list being cleared.
                LoadPhotoThread.Abort();
            }
            MobilePhotos.Clear();
            SnapshotPhotos.Clear();
            OtherPhotos.Clear();
            _photoRepository.ClearPhotos();
            // The home page keeps its own photo count, so it is zeroed here as well.
            PageHomeViewModel.UniqueInstance.PhotoCount = 0;
            ShowPhotoCount();

            PhotoRepository.CreateTempPhotoDirectory();
            IsPreview = false;
            IsDeleteEnable = false;

            //开始照片同步
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                // Reset so the view can wait for a fresh AllPhotoDetailLoaded event.
                IsAllDetailLoaded = false;
                phoneModel.RefershPhotosAsync();
            }
        }

        /// <summary>
        /// Reset by AddPhotos, incremented by OnPhotoCreated, read by GetAddedPhotoNumber.
        /// </summary>
        private int _addPhotoNumber = 0;
        /// <summary>
        /// 上传图片
        /// </summary>
        private void AddPhotos()
        {
            //选择图片
            try
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "图片文件(*.bmp,*.gif,*.jpg,*.jpeg,*.png)|*.bmp;*.gif;*.jpg;*.jpeg;*.png";
                ofd.Multiselect = true;
                bool? showResult = ofd.ShowDialog();
                // ShowDialog returns null or false on cancel; only an explicit true continues.
                if (showResult == true)
                {
                    ModuleInterface.Action(16017, 1, 0, "TopImportBtn", "");
                    // Reset before the import starts, so the counter reflects only the files
                    // chosen in this dialog.
                    _addPhotoNumber = 0;
                    var title = "图片导入";
                    var description = "正在导入图片...";
                    GetDirectoryByFilePath(ofd.FileNames[0]);
                    // The destination depends on the active tab, so imported files land in that
                    // category's directory on the phone.
                    var destinationPath = this._photoRepository.GetPhotoDirectoryByType(this.PhotoType);
                    List<BasePhoneFile> listNewFiles = new List<BasePhoneFile>();
                    ofd.FileNames.ToList().ForEach(filePath =>
                        {
                            listNewFiles.Add(new BasePhoneFile(filePath));
                        });

                    // Each chosen file is wrapped as a BasePhoneFile. The import view model also
                    // receives code 16003 and GetAddedPhotoNumber for its progress.
                    var vieweModel = new FileInportViewModel(title, description, listNewFiles, destinationPath, 16003, null, null, true, null, GetAddedPhotoNumber);
                    var progWindow = new ProgressShowWindow(vieweModel);
                    progWindow.Owner = Application.Current.MainWindow;
                    var sw = new Stopwatch();
                    sw.Start();
                    // Modal: execution waits here until the import window closes. The list rebuild
                    // and status check below then see the imported photos.
                    progWindow.ShowDialog();                   
                    
                    Trace.WriteLine(sw.ElapsedMilliseconds);
                    sw.Stop();
                    RefreshPhotoUI();
                    CheckStatus();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("导入图片失败:" + ex.Message);
                MessageBoxUI.Show("正在同步数据，请稍候再试");
            }

        }
        /// <summary>
        /// 预览后退
        /// </summary>
        private void PreviewBack()
        {
            // Runs under _lockobj so the flattened list and the index agree. Example: with the
            // current photo at index 3, index 2 is shown. At index 0, or when the photo is not
            // found (-1), nothing moves.
            try
            {
                Monitor.Enter(_lockobj);
                List<Photo> photos = GetCurrentPhotos();
                int currentPhotoIndex = photos.FindIndex(pi => pi == _currentPreviewPhoto);
                if (currentPhotoIndex > 0)
                {
                    Photo beforePhoto = photos[currentPhotoIndex - 1];
                    Preview(beforePhoto);
                }
            }
            finally
            {
                Monitor.Exit(_lockobj);
            }
        }
        /// <summary>
        /// 预览前进
        /// </summary>
        private void PreviewForward()
        {
            try
            {
                Monitor.Enter(_lockobj);
                List<Photo> photos = GetCurrentPhotos();
                int currentPhotoIndex = photos.FindIndex(pi => pi == _currentPreviewPhoto);
                // Example: with 5 photos at index 4, 4 < 4 fails and the preview stays. If the
                // current photo is not found (-1) and the list is not empty, photos[0] is shown.
                if (currentPhotoIndex < photos.Count - 1)
                {
                    Photo afterPhoto = photos[currentPhotoIndex + 1];
                    Preview(afterPhoto);
                }
            }
            finally
            {
                Monitor.Exit(_lockobj);
            }
        }
        /// <summary>
        /// 照片文件下载完成事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void photo_PhotoFileDownloaded(object sender, EventArgs e)
        {
            // Unsubscribes first, so each subscription handles exactly one completion. Results for
            // a photo the user has already moved past are dropped.
            Photo p = (Photo)sender;
            p.PhotoFileDownloaded -= photo_PhotoFileDownloaded;
            if (p != _currentPreviewPhoto)
            {
                return;
            }
            if (p.IsFileDownloaded)
            {
                // On success the image path is shown and code 16016 is recorded with "OK". On
                // failure the path stays empty, because Preview cleared it.
                IsLoadingPreviewPhoto = false;
                PreviewLocalImagePath = p.PreviewPhotoPath;
                ModuleInterface.Action(16016, 1, 0, "OK");
            }
            else
            {
                IsLoadingPreviewPhoto = false;
                ModuleInterface.Action(16016, 1, 0, "FAILED");
            }
        }

        
        /// <summary>
        /// 连接断开
        /// </summary>
        /// <param name="device"></param>
        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            //修改当前对象状态
            this.IsConnected = false;
            // The flags change at once on the calling thread. The lists and the repository are
            // emptied later on the UI thread, because BeginInvoke does not wait.
            this.IsPreview = false;
            this.IsDeleteEnable = false;
            this.Refreshing = false;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.MobilePhotos.Clear();
                    this._snapshotPhotos.Clear();
                    this._otherPhotos.Clear();
                    _photoRepository.ClearPhotos();
                    PageHomeViewModel.UniqueInstance.PhotoCount = 0;
                    ShowPhotoCount();
                }));
        }
        /// <summary>
        /// 连接成功，修改连接状态为Connected
        /// </summary>
        /// <param name="device"></param>
        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            // Ensures the temp photo directory exists for the new connection; the photo list
            // itself is not reloaded here.
            this.IsConnected = true;
            PhotoRepository.CreateTempPhotoDirectory();
        }
        #endregion

        #region 检查删除相关
        /// <summary>
        /// 检查是否选中了照片，来判断是否可删除
        /// </summary>
        private void CheckDeleteEnable()
        {
            // Delete is enabled exactly when at least one photo of the current category is
            // checked.
            if (_photoRepository.IsExistsCheckedPhoto(this.PhotoType))
            {
                IsDeleteEnable = true;
            }
            else
            {
                IsDeleteEnable = false;
            }
        }
        /// <summary>
        /// 检查是否全选状态
        /// </summary>
        private void CheckAllCheckedStatus()
        {
            // An empty category yields false rather than a vacuous true. Otherwise the result is
            // true only when no photo is unchecked.
            List<Photo> lstPhotos = GetCurrentPhotoCollection().ToList().SelectMany(g => g.PhotosPerRow).ToList();
            if (lstPhotos != null && lstPhotos.Count > 0)
            {
                this.IsAllChecked = !(lstPhotos.ToList().Exists(p => !p.IsChecked));
            }
            else
            {
                this.IsAllChecked = false;
            }
        }
        /// <summary>
        /// 检查分组的选择状态
        /// </summary>
        private void CheckGroupCheckedStatus()
        {
            List<PhotoGroup> lstPhotoGroup = GetCurrentPhotoCollection().ToList();
            if (lstPhotoGroup != null && lstPhotoGroup.Count > 0)
            {
                foreach (PhotoGroup group in lstPhotoGroup)
                {
                    // A group counts as checked when every photo in its row is checked; a group
                    // with no photos comes out as checked.
                    group.IsChecked = !(group.PhotosPerRow.ToList().Exists(p => !p.IsChecked));
                }
            }
        }
        #endregion

        /// <summary>
        /// 预览
        /// </summary>
        /// <param name="p"></param>
        public void Preview(Photo p)
        {
            // The current photo is recorded before any download starts, so
            // photo_PhotoFileDownloaded can match it. The path is cleared so the previous image
            // does not stay visible while loading.
            _currentPreviewPhoto = p;
           IsLoadingPreviewPhoto = true;
            IsPreview = true;

            PreviewLocalImagePath = "";
            List<Photo> photos = GetCurrentPhotos();
            // Arrow flags come from the position in the flattened current list. Example: with 5
            // photos, index 0 disables left only. A single photo is both first and last, so both
            // arrows are disabled.
            bool isFrist = (photos.FindIndex(pi => pi == p) == 0) ? true : false;
            bool isLast = (photos.FindIndex(pi => pi == p) == photos.Count - 1) ? true : false;
            this.IsPreviewLeftEnable = !isFrist;
            this.IsPreviewRightEnable = !isLast;
            // An already downloaded file is shown at once. Otherwise the handler is attached
            // before the download starts, so a fast completion is not missed.
            if (p.IsFileDownloaded)
            {
                IsLoadingPreviewPhoto = false;
                PreviewLocalImagePath = p.PreviewPhotoPath;
            }
            else
            {
                p.PhotoFileDownloaded += new EventHandler(photo_PhotoFileDownloaded);
                p.StartDownloadPhotoFileAsync();
            }
        }
        /// <summary>
        /// 设置照片当前状态从是否选中
        /// </summary>
        /// <param name="isChecked">是否选中</param>
        public void SetAllChecked(bool isChecked)
        {
            // Affects only the current category and does not update the flags; CheckStatus does
            // that.
            _photoRepository.SetAllChecked(this.PhotoType, isChecked);
        }

        /// <summary>
        /// 各种事件后 检查状态值
        /// </summary>
        public void CheckStatus()
        {
            // Called after every tab switch, import, export and delete, so the three flags always
            // match the current category.
            CheckDeleteEnable();
            CheckAllCheckedStatus();
            CheckGroupCheckedStatus();
        }
        /// <summary>
        /// 导出文件
        /// </summary>
        public void ExportPhotos(string commandType)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            // Any result other than OK, such as closing the dialog, exports nothing.
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // The checked photos are captured once. The callback handed to the export window
                // unchecks exactly these photos and then recomputes the flags.
                List<Photo> listCheckedPhotos = _photoRepository.GetCheckedPhotos(this.PhotoType);
                Action autoUnCheckSelected = () =>
                {
                    listCheckedPhotos.ForEach(p => p.IsChecked = false);
                    CheckStatus();
                };
                ModuleInterface.Action(16017, 1, 0, commandType, "");
                ExportFileDialog window = new ExportFileDialog(listCheckedPhotos, dialog.SelectedPath, 16004, autoUnCheckSelected);
                window.Owner = Application.Current.MainWindow;
                window.ShowDialog();
            }
        }
        /// <summary>
        /// 删除照片
        /// </summary>
        public void DeletePhotos(string commandType)
        {
            // Nothing happens unless the user confirms. If PhoneModel is null after confirming,
            // nothing is deleted.
            if (MessageBoxResult.OK == MessageBoxUI.Show("是否删除选中的图片", "提示", MessageBoxButton.OKCancel))
            {
                List<Photo> listCheckedPhotos = _photoRepository.GetCheckedPhotos(this.PhotoType);
                string title = "文件删除";
                string description = "正在删除文件...";
                ModuleInterface.Action(16017, 1, 0, commandType, "");
                IPhoneModel model = PhoneModuleInterface.PhoneModel;
                if (model != null)
                {
                    // The window deletes the captured photos one by one through the phone model's
                    // DeleteSinglePhoneFile. The rebuild, scroll reset and status check run after
                    // it closes.
                    CommonFileDeleteViewModel viewModel = new CommonFileDeleteViewModel(title, description, listCheckedPhotos, model.DeleteSinglePhoneFile);
                    ProgressShowWindow window = new ProgressShowWindow(viewModel);
                    window.Owner = Application.Current.MainWindow;
                    window.ShowDialog();
                    RefreshPhotoUI();

                    //恢复滚动条位置
                    if (ResetScrollValue != null)
                    {
                        ResetScrollValue();
                    }
                    CheckStatus();
                }
            }
        }


        #region 公共方法
        /// <summary>
        /// Does nothing until photo info is loaded. Otherwise it rebuilds only the current
        /// category's list, then lays it out and queues its visible thumbnails. The default branch
        /// covers OtherPhoto and any other value.
        /// </summary>
        public void RefreshPhotoUI()
        {
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null && phoneModel.IsPhotoInfoLoaded())
            {
                switch (PhotoType)
                {
                    case PhotoType.MobilePhoto: MobilePhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType)); break;
                    case PhotoType.SnapshotPhoto: SnapshotPhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType)); break;
                    default: OtherPhotos = new ObservableCollection<PhotoGroup>(_photoRepository.GetAllPhotoByType(PhotoType)); break;
                }
                SetItemStartPosition(156, 181, 7, 7, 27, GetCurrentPhotoCollection());
                ShowPhotoDetailDynamic();
                Trace.WriteLine("RefreshPhotoUI");
            }
        }

        /// <summary>
        /// Returns the text before the last backslash: @"C:\a\b.jpg" gives @"C:\a". A name with no
        /// backslash makes Substring throw; in AddPhotos that lands in its catch block.
        /// </summary>
        private string GetDirectoryByFilePath(string fileName)
        {
            //获取文件路径
            int lastPos = fileName.LastIndexOf(@"\");
            string filePath = fileName.Substring(0, lastPos);
            return filePath;
        }
        /// <summary>
        /// 通知更改图片数量
        /// </summary>
        private void ShowPhotoCount()
        {
            // The counts are computed properties, so raising their names is enough for bindings to
            // re-read them from the repository.
            RaisePropertyChanged("MobilePhotoCount");
            RaisePropertyChanged("SnapshotPhotoCount");
            RaisePropertyChanged("OtherPhotoCount");
        }
        #endregion




        #region 页面相关
        /// <summary>
        /// 页面加载事件
        /// </summary>
        public void PageLoaded()
        {
            //判断页面状态
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            // While info is not loaded, the refreshing indicator is shown. RefreshPhotoUI then
            // returns without change, and the lists wait for the summary event.
            if (phoneModel != null && !phoneModel.IsPhotoInfoLoaded())
            {
                Refreshing = true;
            }
            RefreshPhotoUI();
        }
        /// <summary>
        /// 页面离开事件
        /// </summary>
        public void PageUnLoaded()
        {
            try
            {
                // _lockPageState stops two page unloads from running ReleaseSource at the same
                // time.
                Monitor.Enter(_lockPageState);
                ReleaseSource();
            }
            finally
            {
                Monitor.Exit(_lockPageState);
            }
        }
        #endregion

        #region 资源释放

        /// <summary>
        /// Removes exactly the handlers the constructor added, then disposes the repository and
        /// drops the reference.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            //连接事件的反注册
            IConnectionManager connectionManger = PhoneModuleInterface.ConnectionManager;
            if (connectionManger != null)
            {
                connectionManger.ConnectionLosed -= OnConnectionLosed;
                connectionManger.ConnectionEstablished -= OnConnectionEstablished;
            }

            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                phoneModel.PhotoSummaryLoaded -= OnPhotoSummaryLoaded;
                phoneModel.PhotoCreated -= OnPhotoCreated;
                phoneModel.PhotoDeleted -= OnPhotoDeleted;
                phoneModel.PhotoDetailLoaded -= OnPhotoDetailLoaded;
                phoneModel.AllPhotoDetailLoaded -= OnAllPhotoDetailLoaded;
                phoneModel.PhoneFileDeleted -= OnPhoneFileDeleted;               
            }

            if (this._photoRepository != null)
            {
                this._photoRepository.Dispose();
                this._photoRepository = null;
            }
        }
        private readonly object _lockPageState = new object();
        /// <summary>
        /// 释放资源
        /// </summary>
        private void ReleaseSource()
        {
            // Cancels the previous release pass and gives this pass a fresh token. Example: if the
            // page is left twice in quick succession, the first pass stops at its next photo and
            // the second clears all of them.
            cts.Cancel();
            cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    // _lockObj is also held by the window thread while it drops thumbnails, so the
                    // two clearing passes never interleave.
                    Monitor.Enter(_lockObj);
                    List<Photo> photos = _photoRepository.GetPhotoList();
                    foreach (var photo in photos)
                    {

                        if (token.IsCancellationRequested)
                        {
                            Trace.WriteLine("Canceled");
                            break;
                        }

                        photo.ThumbImage = null;
                    }
                }
                finally
                {
                    Monitor.Exit(_lockObj);
                }
            });
        }

        /// <summary>
        /// Replaced on every ReleaseSource call; only the newest token is left uncancelled.
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();

        #endregion

        #region 动态加载缩略图及详细信息
        /// <summary>
        /// Static lock for repository changes from phone events and for preview navigation; it is a
        /// different object from _lockObj.
        /// </summary>
        private static readonly object _lockobj = new object();
        public void SetItemStartPosition(int childSizeHeight, int childSizeWidth, int marginWidth, int marginHeight, int childSizeGroupHeight, ObservableCollection<PhotoGroup> photoCollection)
        {
            // Groups are stacked vertically. Each gap adds item height plus vertical margin, plus
            // the header height when the previous group's IsShow is true. Example with 156/7/27:
            // after a shown group 0, group 1 starts at y 190; after a hidden group 1, group 2
            // starts at 190 + 163 = 353.
            if (photoCollection != null && photoCollection.Count > 0)
            {
                int targetPos = 0;
                for (int i = 1; i < photoCollection.Count; i++)
                {
                    if (photoCollection[i - 1].IsShow)
                    {
                        //加上组的高度
                        targetPos += childSizeHeight + childSizeGroupHeight + marginHeight;
                    }
                    else
                    {
                        //不加组的高度
                        targetPos += childSizeHeight + marginHeight;
                    }
                    photoCollection[i].HeightPosition = targetPos;
                    photoCollection[i].StartPosition = new System.Drawing.Point(marginWidth, targetPos);

                    for (int j = 0; j < photoCollection[i].PhotosPerRow.Count; j++)
                    {
                        if (j == 0)
                        {
                            photoCollection[i].PhotosPerRow[j].StartPosition = photoCollection[i].StartPosition;
                        }
                        else
                        {
                            // Photos in a row step right by width plus margin from the group
                            // start: with x 7 and 181 + 7, they sit at x 7, 195, 383.
                            photoCollection[i].PhotosPerRow[j].StartPosition = new System.Drawing.Point(photoCollection[i].PhotosPerRow[j - 1].StartPosition.X + childSizeWidth + marginWidth, targetPos);
                        }
                    }
                }
                //给第一项进行赋值
                for (int j = 0; j < photoCollection[0].PhotosPerRow.Count; j++)
                {
                    if (j == 0)
                    {
                        photoCollection[0].PhotosPerRow[j].StartPosition = photoCollection[0].StartPosition;
                    }
                    else
                    {
                        // Group 0's own positions are not assigned here. Its first photo copies
                        // whatever StartPosition group 0 already has, and later photos use y =
                        // header height + vertical margin (34 with the values used here).
                        photoCollection[0].PhotosPerRow[j].StartPosition = new System.Drawing.Point(photoCollection[0].PhotosPerRow[j - 1].StartPosition.X + childSizeWidth + marginWidth, childSizeGroupHeight + marginHeight);
                    }
                }
            }
        }

        /// <summary>
        /// 获取当前的列表实体
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<PhotoGroup> GetCurrentPhotoCollection()
        {
            // SnapshotPhoto and any unlisted value map to the snapshot list.
            switch (PhotoType)
            {
                case PhotoType.MobilePhoto: return MobilePhotos;
                case PhotoType.OtherPhoto: return OtherPhotos;
                case PhotoType.SnapshotPhoto:
                default: return SnapshotPhotos;
            }
        }

        /// <summary>
        /// 获取当前类型的列表实体
        /// </summary>
        /// <returns></returns>
        public List<Photo> GetCurrentPhotos()
        {
            // Flattens group by group, in row order. This order decides which photo PreviewBack
            // and PreviewForward move to.
            switch (PhotoType)
            {
                case PhotoType.MobilePhoto: return MobilePhotos.ToList().SelectMany(g => g.PhotosPerRow).ToList();
                case PhotoType.OtherPhoto: return OtherPhotos.ToList().SelectMany(g => g.PhotosPerRow).ToList();
                case PhotoType.SnapshotPhoto:
                default: return SnapshotPhotos.ToList().SelectMany(g => g.PhotosPerRow).ToList();
            }
        }


        public void ShowPhotoDetailDynamic()
        {
            try
            {
                List<PhotoGroup> photoGroup = GetCurrentPhotoCollection().ToList();
                if (photoGroup.Count == 0)
                    return;

                double v = 0;
                if (GetScrollValue != null)
                {
                    v = GetScrollValue();
                }

                // The scroll fraction is mapped to a group index with Convert.ToInt32, which
                // rounds halves to even. Example: 50 groups at 0.5 gives index 25; the window
                // starts 4 groups earlier at 21 and covers 12 groups, 21 to 32. At 1.0 it starts
                // at 46 and covers 4 groups.
                int currentIndex = Convert.ToInt32(photoGroup.Count * v);
                int startIndex = (currentIndex - 4) > 0 ? (currentIndex - 4) : 0;
                int count = (photoGroup.Count - startIndex) > 12 ? 12 : photoGroup.Count - startIndex;
                count = count > 0 ? count : 0;
                var lpgShow = photoGroup.GetRange(startIndex, count);
                // Every group outside the window, matched by reference, loses its thumbnails.
                var lpgRealse = photoGroup.FindAll(p => !lpgShow.Exists(pi => pi == p));

                // Only the newest window's thread may release thumbnails and replace the queue.
                if (LoadPhotoThread != null && LoadPhotoThread.IsAlive)
                {
                    LoadPhotoThread.Abort();
                }

                LoadPhotoThread = new Thread(() =>
                    {
                        lock (_lockObj)
                        {
                            //循环释放不可见区域缩略图信息
                            lpgRealse.SelectMany(pg => pg.PhotosPerRow).ToList().ForEach((p) =>
                                {
                                    p.ThumbImage = null;
                                });
                        }

                        lock (_queueObj)
                        {
                            // The queue is replaced, not appended to, so photos still pending from
                            // an older window are dropped and the loader works only on the visible
                            // groups.
                            this._photosPriorityQueue = new Queue<Photo>(lpgShow.SelectMany(pg => pg.PhotosPerRow));
                        }
                    });
                this.LoadPhotoThread.Start();
            }
            catch (Exception ex)
            {
                // An exception that RecordException accepts is swallowed; any other is rethrown
                // with its stack kept.
                if (DispatchedException.RecordException(ex, "ShowPhotoDetailDynamic"))
                {

                }
                else
                {
                    throw;
                }
            }

        }

        /// <summary>
        /// The latest window thread; Refresh and ShowPhotoDetailDynamic abort it while it is still
        /// alive.
        /// </summary>
        private Thread LoadPhotoThread = null;

        private static readonly object _queueObj = new object();

        /// <summary>
        /// Replaced by the window thread and drained by the loader loop, both under _queueObj. It
        /// stays null until the first window is computed.
        /// </summary>
        Queue<Photo> _photosPriorityQueue;


        /// <summary>
        /// Runs for the object's lifetime and takes one photo at a time. The queue lock is released
        /// before the slow fetch, so a new window can replace the queue in the meantime. With an
        /// empty queue the loop sleeps 100 ms.
        /// </summary>
        private void LoadPhotosDetail()
        {            
          
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    Photo p = null;
                    try
                    {
                        Monitor.Enter(_queueObj);
                        if (_photosPriorityQueue != null && _photosPriorityQueue.Count() > 0)
                        {
                            p = _photosPriorityQueue.Dequeue();
                        }
                    }
                    finally
                    {
                        Monitor.Exit(_queueObj);
                    }

                    if (p !=null)
                    {
                        IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
                        // Without an open connection, a dequeued photo is dropped, not re-queued;
                        // it comes back only when a later window queues it.
                        if(connection !=null)
                        {
                            if (!p.IsThumbLoad)
                            {
                                // With no cached file, the thumbnail is fetched from the phone and
                                // generated only if the fetch succeeds. An existing cache file is
                                // turned into the thumbnail directly.
                                if (!File.Exists(p.ThumbCachePath))
                                {
                                    if (connection.MmLoadPhotoThumb(p))
                                    {
                                        p.GenerateThumbImage();
                                    }
                                }
                                else
                                {
                                    Thread.Sleep(10);
                                    p.GenerateThumbImage();
                                }
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
            });
        }


        #endregion
    }
}
