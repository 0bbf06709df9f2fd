using System.Threading.Tasks;
using Elvidor.Business;
using Elvidor.Phone;

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// 首页的数据模型（单例）：手机内存、存储空间的占用比例。
    /// 垃圾清理中正在运行的程序、大文件的垃圾量变化时重新查询。
    /// </summary>
    public class PageHomeViewModel : ModelBase
    {
        private static readonly PageHomeViewModel _uniqueInstance = new PageHomeViewModel();

        private int _memoryUsedPercent;
        private int _storageUsedPercent;

        private PageHomeViewModel()
        {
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

        private int _videoCount;
        private int _phoneVideoCount;
        private int _wechatVideoCount;
        private int _photoCount;

        /// <summary>
        /// 手机上的视频总数（手机视频和微信视频），由视频页面更新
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

        /// <summary>
        /// 手机上的照片数，由照片页面更新
        /// </summary>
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

        /// <summary>
        /// 首页(及系统升级页)的"备份"按钮：打开备份对话框
        /// </summary>
        public void OnBackUpClicked(System.Windows.FrameworkElement button)
        {
            new BackupDialog { Owner = System.Windows.Window.GetWindow(button) }.ShowDialog();
        }

        /// <summary>
        /// 首页的"恢复"按钮：打开还原对话框
        /// </summary>
        public void OnRestoreClicked(System.Windows.FrameworkElement button)
        {
            new Backup.Internal.RestoreDialog { Owner = System.Windows.Window.GetWindow(button) }.ShowDialog();
        }
    }
}
