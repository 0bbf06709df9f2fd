/*
 * Holds one photo listed from a phone, with its path, size, date, type and thumbnail, and loads
 * preview and thumbnail images through local temporary folders. Initialize splits FullPath into
 * Directory and FileName and picks the PhotoType from the path. GenerateThumbImage writes
 * ThumbData to a cache file or reloads that file. It decodes the image on the WPF application
 * dispatcher and sets ThumbImage, which updates IsThumbLoad. StartDownloadPhotoFileAsync pulls the
 * full file over an opened phone connection on a background task and raises PhotoFileDownloaded
 * when it ends.
 */
using System;
using System.Linq;
using Elvidor.PhotoManage.Internal;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows;
using log4net;
using System.Threading.Tasks;
using System.Drawing;


namespace Elvidor.Phone
{
    public class Photo : BasePhoneFile
    {
        /// <summary>
        /// Raised right away when the preview file already exists, and after every download
        /// attempt, including failed ones; IsFileDownloaded tells success from failure.
        /// </summary>
        public event EventHandler PhotoFileDownloaded;

        /// <summary>
        /// 记录当前的图片在界面上的起始位置的信息
        /// </summary>
        public System.Drawing.Point StartPosition
        {
            get { return _startPosition; }
            set { _startPosition = value; }
        }

        private System.Drawing.Point _startPosition = new System.Drawing.Point(0, 0);
        private readonly ILog _logger;
        public bool IsFileDownloaded
        {
            get { return _fileDownloaded; }
        }

        /// <summary>
        /// 缩略图是否已经加载
        /// </summary>
        public bool IsThumbLoad
        {
            get; set;
        }

        public Photo()
        {
            _logger = LogManager.GetLogger("PhotoManage");
        }
        /// <summary>
        /// 图片id
        /// </summary>
        public long RecordId { get; set; }

        /// <summary>
        /// 图片路径
        /// </summary>
        public string FullPath { get; set; }
        
        /// <summary> 
        /// 图片宽
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 图片高
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 格式（0：bmp, 1:jpg）
        /// </summary>
        public byte Format { get; set; }

        /// <summary>
        /// 缩略图
        /// </summary>
        public string ThumbnailFile { get; set; }

        /// <summary>
        /// 图片小图片内容
        /// </summary>
        public byte[] ThumbData { get; set; }

        /// <summary>
        /// 图片生成日期
        /// </summary>
        public DateTime GenerateDate { get; set; }

        /// <summary>
        /// 图片生成年月(本地格式)
        /// </summary>
        public string GenerateDateLocal
        {
            // Month is not padded here, so month 3 shows as 3, while ImageDateTime shows it as 03.
            get { return GenerateDate.Year + "年" + GenerateDate.Month + "月"; }
        }

        /// <summary>
        /// 图片生成年月
        /// </summary>
        public string ImageDateTime
        {
            get { return string.Format("{0:yyyy-MM}", GenerateDate); }
        }

        /// <summary>
        /// 图片目录
        /// </summary>
        public string Directory { get; set; }

        /// <summary>
        /// 图片类型
        /// </summary>
        public PhotoType PhotoType { get; set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        private object _thumbImage;  // BitmapImage；类型写作 object，没有 WPF 时（MobileModel 的照片列表）也能加载这个类
        public BitmapImage ThumbImage
        {
            get
            {
                // With no thumbnail set, the getter returns the shared default photo instead of
                // null; IsThumbLoad is what reports whether a real thumbnail exists.
                if (_thumbImage == null)
                    return ResourceConsts.DefaultPhoto;
                else return (BitmapImage)_thumbImage;
            }
            set 
            {
                _thumbImage = value;
                // Assigning null clears IsThumbLoad, so the next GenerateThumbImage call builds
                // the thumbnail again.
                if (value != null)
                    IsThumbLoad = true;
                else IsThumbLoad = false;
                RaisePropertyChanged("ThumbImage");
            }
        }

        #region 大图预览相关

        private bool _fileDownloaded;

        private string _previewPhotoPath = string.Empty;
        public string PreviewPhotoPath
        {
            get
            {
                // Built once from the RecordId at first access, for example RecordId 42 gives
                // 42.png in the temporary preview folder; changing RecordId later does not change
                // this path.
                if (string.IsNullOrEmpty(_previewPhotoPath))
                    _previewPhotoPath = Path.Combine(PhotoRepository.TempPreivePhotosFolderPath,
                        RecordId.ToString() + ".png");

                return _previewPhotoPath;
            }
        }

        /// <summary>
        /// Does nothing if the file is already marked downloaded, and reuses an existing preview
        /// file without any transfer.
        /// </summary>
        public void StartDownloadPhotoFileAsync()
        {
            if (IsFileDownloaded)
                return;

            if (File.Exists(PreviewPhotoPath))
            {
                _fileDownloaded = true;
                if (PhotoFileDownloaded != null)
                    PhotoFileDownloaded(this, EventArgs.Empty);
            }
            else
                Task.Factory.StartNew<bool>(() =>
                    {
                        // A missing connection manager or no opened connection returns false,
                        // which still reaches the continuation, so listeners hear of that failure
                        // too.
                        var conMgr = PhoneModuleInterface.ConnectionManager;
                        if (conMgr == null)
                            return false;

                        var con = PhoneModuleInterface.GetOpenedConnection();
                        if (con == null)
                            return false;

                        PhotoRepository.CreateTempPhotoDirectory();
                        string errorMessage = "";
                        if (!con.FsPullFile(PreviewPhotoPath, FullPath, null, out errorMessage))
                        {
                            return false;
                        }

                        return true;
                    }
                    ).ContinueWith(t =>
                        {
                            // Only a true result marks the photo downloaded; the event is raised
                            // either way.
                            if (t.Result)
                                _fileDownloaded = true;
                            if (PhotoFileDownloaded != null)
                                PhotoFileDownloaded(this, EventArgs.Empty);
                        }
                    );
        }

        #endregion

        #region 缩略图相关

        private string _thumbCachePath = string.Empty;
        public string ThumbCachePath
        {
            get
            {
                // Unlike PreviewPhotoPath, this is rebuilt on every get from the current RecordId,
                // joined with a backslash, so RecordId 42 gives a path ending in 42.png.
                _thumbCachePath = Path.Combine(new string[]{PhotoRepository.TempThumpPhotosFolderPath +
                    "\\" + RecordId.ToString() + ".png" });

                return _thumbCachePath;
            }
        }

        /// <summary>
        /// A non-empty FileName means an earlier call succeeded, so it returns true at once.
        /// FilePath is copied before any check, so a false result can still leave FilePath,
        /// Directory and PhotoType set.
        /// </summary>
        public bool Initialize()
        {
            if (!string.IsNullOrEmpty(this.FileName))
                return true;

            //初始化文件路径
            this.FilePath = this.FullPath;

            //初始化文件名,并从中获取文件的类型信息
            //智能手机端同时支持 '\' 和 '/' 两种路径分隔符
            int iLastBackslash = this.FullPath.LastIndexOf("\\");
            // The last backslash wins; the last slash is used only when there is no backslash, and
            // a path with neither returns false.
            if(iLastBackslash == -1)
                iLastBackslash = this.FullPath.LastIndexOf("/");

            if (iLastBackslash < 0 || iLastBackslash >= this.FullPath.Length)
            {
                return false;
            }
            this.Directory = this.FullPath.Substring(0, iLastBackslash);


            // Only forward-slash segments are matched, so a path written only with backslashes
            // becomes OtherPhoto.
            if (this.FullPath.Contains("/Pictures/Screenshots/"))
            {
                this.PhotoType = PhotoType.SnapshotPhoto;
            }
            else if (this.FullPath.Contains("/DCIM/Camera/"))
            {
                this.PhotoType = PhotoType.MobilePhoto;
            }
            else
            {
                this.PhotoType = PhotoType.OtherPhoto;
            }

            // For "/sdcard/DCIM/Camera/IMG_1.jpg" the separator is at 19, so 29 - 19 - 1 = 9
            // characters give "IMG_1.jpg"; a path ending in a separator leaves 0 and fails.
            int iFileNameChars = this.FullPath.Length - iLastBackslash - 1;
            if (iFileNameChars > 0)
            {
                this.FileName = this.FullPath.Substring(iLastBackslash + 1, iFileNameChars);
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true at once when a thumbnail is already set. Without a cache file it needs
        /// ThumbData, writes it to the cache and decodes it from memory; with a cache file it
        /// decodes that file. Decoding runs through Application.Current.Dispatcher.Invoke so the
        /// BitmapImage is created on the UI thread. A decode failure returns false with ThumbImage
        /// unchanged.
        /// </summary>
        public bool GenerateThumbImage()
        {
            if (IsThumbLoad)
                return true;

            //检查是否有缓存的文件,优先从缓存文件加载图片
            if (!File.Exists(ThumbCachePath))
            {
                //没有缓存文件,检查是否存在图片内容
                if (this.ThumbData == null || this.ThumbData.Length == 0)
                    return false;

                //创建临时文件
                try
                {
                    // A failed cache write is only logged, and the thumbnail is still decoded from
                    // ThumbData in memory.
                    var fs = new FileStream(ThumbCachePath, FileMode.Create, FileAccess.Write);
                    fs.Write(this.ThumbData, 0, this.ThumbData.Length);
                    fs.Flush(); fs.Close();
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("Save photo object thumb cache file failed. Exception Message={0}",
                        ex.Message);
                }

                BitmapImage thumb = (BitmapImage)Application.Current.Dispatcher.Invoke(new Func<byte[], BitmapImage>((imageBuffer) =>
                {
                    try
                    {
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = new MemoryStream(imageBuffer);
                        bitmapImage.EndInit();

                        return bitmapImage;
                    }
                    catch
                    {
                        return null;
                    }
                    }), this.ThumbData);

                if (thumb == null)
                    return false;

                this.ThumbImage = thumb;
                return true;
            }

            BitmapImage img = (BitmapImage)Application.Current.Dispatcher.Invoke(new Func<string, BitmapImage>((imagePath) =>
            {
                try
                {

                    using (FileStream fileStream = new FileStream(imagePath,
                                                    FileMode.Open, FileAccess.Read))
                    {
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the bitmap stays usable
                        // after the using block closes the file.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = fileStream;
                        bitmapImage.EndInit();

                        return bitmapImage;
                    }
                }
                catch
                {
                    return null;
                }
            }), ThumbCachePath);

            if (img == null)
                return false;

            this.ThumbImage = img;
            return true;
        }

        #endregion
    }
}
