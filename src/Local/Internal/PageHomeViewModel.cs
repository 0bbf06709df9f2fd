using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Elvidor.Business;
using Elvidor.Phone;
using log4net;

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// 首页的数据模型（单例）：手机外壳图片和屏幕截图、图片和视频的数量、手机内存和存储空间的占用比例，
    /// 以及首页和手机管理页面的备份、还原按钮。
    /// 垃圾清理中正在运行的程序、大文件的垃圾量变化时重新查询内存和存储空间。
    /// </summary>
    public class PageHomeViewModel : ModelBase
    {
        private static readonly PageHomeViewModel _uniqueInstance = new PageHomeViewModel();

        private readonly ILog _logger = LogManager.GetLogger("PageHome");

        private int _memoryUsedPercent;
        private int _storageUsedPercent;
        private string _phoneModel;
        private int _photoCount;
        private int _videoCount;
        private int _wechatVideoCount;
        private int _phoneVideoCount;
        private bool _bUpdatableAppTabClicked;
        private bool _bOtaTabClicked;

        private PageHomeViewModel()
        {
            var manager = PhoneModuleInterface.ConnectionManager;
            if (manager != null)
            {
                manager.ConnectionEstablished += OnConnectionEstablished;
                manager.ConnectionLosed += OnConnectionLosed;
            }
            var phone = PhoneModuleInterface.PhoneModel;
            if (phone != null)
            {
                phone.ScreenDataLoaded += OnScreenDataLoaded;
                phone.PhotoSummaryLoaded += OnPhotoSummaryLoaded;
            }
        }

        public override void CancelSubscribes()
        {
            var manager = PhoneModuleInterface.ConnectionManager;
            if (manager != null)
            {
                manager.ConnectionEstablished -= OnConnectionEstablished;
                manager.ConnectionLosed -= OnConnectionLosed;
            }
            var phone = PhoneModuleInterface.PhoneModel;
            if (phone != null)
            {
                phone.ScreenDataLoaded -= OnScreenDataLoaded;
                phone.PhotoSummaryLoaded -= OnPhotoSummaryLoaded;
            }
        }

        // 手机连上后换成该机型的外壳图片，截取手机屏幕，查询内存和存储空间
        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            IPhoneConnection connection = device.CurrentConnection;
            _phoneModel = connection != null ? connection.Model : null;
            RaisePropertyChanged("PhoneBackground");
            RefreshScreenData();
            GetMemoryGarbage();
            GetStorageGarbage();
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            _phoneModel = null;
            PhotoCount = 0;
            RaisePropertyChanged("PhoneBackground");
            RaisePropertyChanged("ScreenData");
        }

        private void OnScreenDataLoaded(object sender, EventArgs e)
        {
            RaisePropertyChanged("ScreenData");
        }

        private void OnPhotoSummaryLoaded(object sender, PhotoListEventArgs e)
        {
            PhotoCount = e.Photos != null ? e.Photos.Count : 0;
        }

        public static PageHomeViewModel UniqueInstance
        {
            get { return _uniqueInstance; }
        }

        /// <summary>
        /// 手机内存已用百分比
        /// </summary>
        public int MemoryUsedPercent
        {
            get { return _memoryUsedPercent; }
            private set
            {
                if (_memoryUsedPercent != value)
                {
                    _memoryUsedPercent = value;
                    RaisePropertyChanged("MemoryUsedPercent");
                }
            }
        }

        /// <summary>
        /// 手机存储空间已用百分比
        /// </summary>
        public int StorageUsedPercent
        {
            get { return _storageUsedPercent; }
            private set
            {
                if (_storageUsedPercent != value)
                {
                    _storageUsedPercent = value;
                    RaisePropertyChanged("StorageUsedPercent");
                }
            }
        }

        /// <summary>
        /// 手机外壳图片及屏幕在其中的位置（按连接的手机型号，未连接时为默认外壳）
        /// </summary>
        public PhoneBackgroundRegisty PhoneBackground
        {
            get { return PhoneBackgroundConfig.Singleton.GetRegisty(_phoneModel); }
        }

        /// <summary>
        /// 当前的手机屏幕截图（PNG数据），界面的Image直接显示
        /// </summary>
        public byte[] ScreenData
        {
            get
            {
                var phone = PhoneModuleInterface.PhoneModel;
                return phone != null ? phone.GetCurScreenData() : null;
            }
        }

        /// <summary>
        /// 重新截取手机屏幕，截好后ScreenData变化
        /// </summary>
        public void RefreshScreenData()
        {
            var phone = PhoneModuleInterface.PhoneModel;
            if (phone != null && PhoneModuleInterface.GetOpenedConnection() != null)
            {
                phone.RefershScreenShotAsync();
            }
        }

        /// <summary>
        /// 把当前的屏幕截图保存为PNG文件
        /// </summary>
        public bool SaveCurScreenShot(string path)
        {
            byte[] data = ScreenData;
            if (data == null)
            {
                return false;
            }
            try
            {
                File.WriteAllBytes(path, data);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Save screen shot failed. path=" + path + " " + ex.Message);
                return false;
            }
        }

        public int PhotoCount
        {
            get { return _photoCount; }
            set
            {
                if (_photoCount != value)
                {
                    _photoCount = value;
                    RaisePropertyChanged("PhotoCount");
                }
            }
        }

        /// <summary>
        /// 视频总数（手机视频和微信视频），由视频管理页面设置
        /// </summary>
        public int VideoCount
        {
            get { return _videoCount; }
            set
            {
                if (_videoCount != value)
                {
                    _videoCount = value;
                    RaisePropertyChanged("VideoCount");
                }
            }
        }

        public int WechatVideoCount
        {
            get { return _wechatVideoCount; }
            set
            {
                if (_wechatVideoCount != value)
                {
                    _wechatVideoCount = value;
                    RaisePropertyChanged("WechatVideoCount");
                }
            }
        }

        public int PhoneVideoCount
        {
            get { return _phoneVideoCount; }
            set
            {
                if (_phoneVideoCount != value)
                {
                    _phoneVideoCount = value;
                    RaisePropertyChanged("PhoneVideoCount");
                }
            }
        }

        /// <summary>
        /// 用户已经打开过“可升级应用”页（首页不再提示）
        /// </summary>
        public bool BUpdatableAppTabClicked
        {
            get { return _bUpdatableAppTabClicked; }
            set
            {
                if (_bUpdatableAppTabClicked != value)
                {
                    _bUpdatableAppTabClicked = value;
                    RaisePropertyChanged("BUpdatableAppTabClicked");
                }
            }
        }

        /// <summary>
        /// 用户已经打开过“系统升级”页（首页不再提示）
        /// </summary>
        public bool BOtaTabClicked
        {
            get { return _bOtaTabClicked; }
            set
            {
                if (_bOtaTabClicked != value)
                {
                    _bOtaTabClicked = value;
                    RaisePropertyChanged("BOtaTabClicked");
                }
            }
        }

        /// <summary>
        /// 备份按钮：手机未连接时在按钮下提示，否则打开备份对话框
        /// </summary>
        public void OnBackUpClicked(Button button)
        {
            if (PhoneModuleInterface.GetOpenedConnection() == null)
            {
                CommonTipUI.ShowTip("请先连接手机", button);
                return;
            }
            BackupDialog dialog = new BackupDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        /// <summary>
        /// 还原按钮：手机未连接时在按钮下提示，否则打开还原对话框
        /// </summary>
        public void OnRestoreClicked(Button button)
        {
            if (PhoneModuleInterface.GetOpenedConnection() == null)
            {
                CommonTipUI.ShowTip("请先连接手机", button);
                return;
            }
            Backup.Internal.RestoreDialog dialog = new Backup.Internal.RestoreDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        /// <summary>
        /// 在后台向手机查询内存用量
        /// </summary>
        public void GetMemoryGarbage()
        {
            Task.Factory.StartNew(() =>
            {
                ulong capacity, available;
                var connection = PhoneModuleInterface.GetOpenedConnection();
                if (connection != null && connection.SysQueryAllMemory(out capacity, out available) && capacity > 0)
                {
                    MemoryUsedPercent = (int)((capacity - available) * 100 / capacity);
                }
            });
        }

        /// <summary>
        /// 在后台向手机查询存储空间用量
        /// </summary>
        public void GetStorageGarbage()
        {
            Task.Factory.StartNew(() =>
            {
                ulong capacity, available;
                var connection = PhoneModuleInterface.GetOpenedConnection();
                if (connection != null && connection.SysQueryAllStorage(out capacity, out available) && capacity > 0)
                {
                    StorageUsedPercent = (int)((capacity - available) * 100 / capacity);
                }
            });
        }
    }
}
