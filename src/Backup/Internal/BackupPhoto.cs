/*
 * Collects the phone's photo list, groups it by parent folder and copies the selected photos to
 * the PC. Loading, through the constructor or OnPhotoSummaryLoaded, fills _photoList and builds
 * one PhotoCategory per folder name with a running size. It then sorts the categories and starts
 * with every photo selected. Each category's PropertyChanged is wired to EnsureSelection, so
 * ticking folders on or off rebuilds _selectedFileList and EntitiesCount. ExecuteBackup pulls each
 * selected file over the open connection into Photo\<folder> under the target directory and
 * renames a file when its name clashes. A missing connection or unmounted SD card leaves the item
 * in a failed state.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using Elvidor.Phone;
using System.ComponentModel;
using Elvidor.Helper;

namespace Elvidor.Backup.Internal
{
    using Directory = System.IO.Directory;
    /// <summary>
    /// 备份照片
    /// </summary>
    class BackupPhoto : BackupModuleItem
    {
        /// <summary>
        /// Every photo reported by the phone, regardless of selection.
        /// </summary>
        private List<Photo> _photoList;
        /// <summary>
        /// One entry per parent folder name; photos are matched to these by that name alone.
        /// </summary>
        private List<PhotoCategory> _categoryList;
        /// <summary>
        /// Photos whose category is selected; this is what ExecuteBackup copies and what
        /// EntitiesCount counts.
        /// </summary>
        private List<Photo> _selectedFileList;
        private Boolean _disposed = false;


        public override BitmapImage ItemTypeImage
        {
            get { return null; }
        }

        public BackupPhoto()
            : base("图片")
        {
            _photoList = new List<Photo>();
            _selectedFileList = new List<Photo>();
            _categoryList = new List<PhotoCategory>();
            var connection = PhoneModuleInterface.GetOpenedConnection();
            // Without an open connection the constructor returns before subscribing, so later
            // photo loads never update this item.
            if (connection == null)
            {
                ErrorMessage = "USB连接中断";
                CurrentState = BackupItemState.BIS_LoadFailed;
                return;
            }

            IPhoneModel model = PhoneModuleInterface.PhoneModel;

            model.PhotoSummaryRequesting += OnPhotoSummaryRequesting;
            model.PhotoSummaryLoaded += OnPhotoSummaryLoaded;

            // The SD card check applies only once storage info is known; if it is not yet loaded,
            // the code goes on to the photo state.
            if (model.IsStorageInfoLoaded())
            {
                if (!model.IsSdcardMounted)
                {
                    ErrorMessage = "此模式下不能备份照片，请改为MTP或串口/手机助手模式";
                    CurrentState = BackupItemState.BIS_LoadFailed;
                    return;
                }
            }

            if (model.IsPhotoInfoRequesting())
            {
                CurrentState = BackupItemState.BIS_LoadingFromMobile;
            }
            else if (model.IsPhotoInfoLoadFailed())
            {
                ErrorMessage = "图片读取失败";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
            else if (model.IsPhotoInfoLoaded())
            {
                //将数据传递到备份界面
                IList<Photo> photos = model.TakePhotos();
                if (photos != null)
                {
                    _photoList.AddRange(photos);
                }

                // Grouping does a linear search over _categoryList for each photo, so n photos
                // across k folders take about n times k name comparisons. All photos whose path
                // has fewer than two folder levels land in one category with an empty name.
                foreach (var photo in _photoList)
                {
                    _selectedFileList.Add(photo);
                    PhotoCategory photoCategory = null;
                    String categoryName = LinuxPathGetDirectoryName(photo.FullPath);
                    foreach (var category in _categoryList)
                    {
                        if (category.Name == categoryName)
                        {
                            photoCategory = category;
                            break;
                        }
                    }
                    if (photoCategory != null)
                    {
                        // For an existing folder, the category's count and size total grow by this
                        // photo.
                        photoCategory.IncrementCount((Int32)(photo.FileSize));
                    }
                    else
                    {
                        PhotoCategory newCategory = new PhotoCategory(categoryName, (Int32)(photo.FileSize));
                        // New categories are hooked up so that a change to their Selected flag
                        // rebuilds the selection.
                        newCategory.PropertyChanged += new PropertyChangedEventHandler(OnCategory_PropertyChanged);
                        _categoryList.Add(newCategory);
                    }
                }
                //对照片进行排序
                SortPhotosPathInSize();

                EntitiesCount = _selectedFileList.Count;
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
                }
            }
            else
            {
                // Nothing requested, failed or loaded yet: the item waits for the model to start
                // loading.
                CurrentState = BackupItemState.BIS_WaitLoadFromMobile;
            }
        }

        void OnPhotoSummaryLoaded(object sender, PhotoListEventArgs e)
        {
            // The sender is cast to IPhoneModel, so this handler expects to be raised by the phone
            // model itself.
            IPhoneModel model = (IPhoneModel)sender;
            if (model.IsStorageInfoLoaded())
            {
                if (!model.IsSdcardMounted)
                {
                    ErrorMessage = "此模式下不能备份照片，请改为MTP或串口/手机助手模式";
                    CurrentState = BackupItemState.BIS_LoadFailed;
                    return;
                }
            }

            if (e != null)
            {
                IList<Photo> photos = e.Photos;
                // All three lists are cleared first, so a reload rebuilds the folders as well as
                // the photos.
                _photoList.Clear();
                _selectedFileList.Clear();
                _categoryList.Clear();
                _photoList.AddRange(photos);
                foreach (var photo in _photoList)
                {
                    _selectedFileList.Add(photo);
                    PhotoCategory photoCategory = null;
                    String categoryName = LinuxPathGetDirectoryName(photo.FullPath);
                    foreach (var category in _categoryList)
                    {
                        if (category.Name == categoryName)
                        {
                            photoCategory = category;
                            break;
                        }
                    }
                    if (photoCategory != null)
                    {
                        photoCategory.IncrementCount((Int32)(photo.FileSize));
                    }
                    else
                    {
                        PhotoCategory newCategory = new PhotoCategory(categoryName, (Int32)(photo.FileSize));
                        newCategory.PropertyChanged += new PropertyChangedEventHandler(OnCategory_PropertyChanged);
                        _categoryList.Add(newCategory);
                    }
                }
                //对照片进行排序
                SortPhotosPathInSize();

                EntitiesCount = _selectedFileList.Count;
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
                }
            }
            else
            {
                ErrorMessage = "图片读取失败";
                CurrentState = BackupItemState.BIS_LoadFailed;
            }
        }

        void OnPhotoSummaryRequesting(object sender, EventArgs e)
        {
            CurrentState = BackupItemState.BIS_LoadingFromMobile;
        }

        protected override void Dispose(Boolean disposing)
        {
            if (_disposed)
            {
                return;
            }
            CancelSubscribes();
            // Categories are disposed only when disposing is true; on both paths the model and
            // category handlers are removed first.
            if (disposing)
            {
                foreach (var category in _categoryList)
                {
                    category.Dispose();
                }
                _categoryList.Clear();
            }
            _disposed = true;
        }

        public override void CancelSubscribes()
        {
            foreach (var category in _categoryList)
            {
                // Removing with a freshly built delegate works because delegates with the same
                // target and method compare equal.
                category.PropertyChanged -= new PropertyChangedEventHandler(OnCategory_PropertyChanged);
            }
            {
                var model = PhoneModuleInterface.PhoneModel;
                if (null != model)
                {
                    model.PhotoSummaryRequesting -= OnPhotoSummaryRequesting;
                    model.PhotoSummaryLoaded -= OnPhotoSummaryLoaded;
                }
            }
        }

        public override Int32 ModuleId
        {
            get
            {
                return 9;
            }
        }

        public override void UpdateSelectable()
        {
            if (_selectedFileList.Count > 0)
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

        /// <summary>
        /// Orders only the folder list, using a Reverser set to the TotalSize property and the DESC
        /// direction; the photo lists keep their order.
        /// </summary>
        public void SortPhotosPathInSize()
        {
            Reverser<PhotoCategory> reverser = new Reverser<PhotoCategory>(typeof(PhotoCategory),
                "TotalSize", ReverserInfo.Direction.DESC);
            _categoryList.Sort(reverser);
        }

        public override Boolean ExecuteLoader()
        {
            //设备里没有的数据不需要执行还原操作
            return false;
        }

        private void OnCategory_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // Only a change to Selected triggers a rebuild; other category property changes are
            // ignored.
            if (e.PropertyName == "Selected")
            {
                EnsureSelection();
            }
        }

        public override Boolean ExecuteBackup(String directory)
        {
            CurrentState = BackupItemState.BIS_DoingBackup;
            IPhoneModel phone = PhoneModuleInterface.PhoneModel;

            // Each early exit sets BackupFailed and a message before returning false, so the UI
            // can show why nothing was copied.
            if (phone == null)
            {
                ErrorMessage = "USB连接中断";
                CurrentState = BackupItemState.BIS_BackupFailed;
                return false;
            }
            if (phone.IsSdcardMounted == false)
            {
                ErrorMessage = "请不要使用存储模式连接到电脑";
                CurrentState = BackupItemState.BIS_BackupFailed;
                return false;
            }

            IPhoneConnection connection;
            IConnectionManager manage;
            // The connection and manager are fetched again for every photo, so a lost connection
            // stops the loop at the next file.
            foreach (Photo photo in _selectedFileList)
            {
                connection = PhoneModuleInterface.GetOpenedConnection();
                if (null == connection)
                {
                    ErrorMessage = "USB连接中断";
                    CurrentState = BackupItemState.BIS_BackupFailed;
                    return false;
                }
                manage = PhoneModuleInterface.ConnectionManager;
                if (null == manage)
                {
                    ErrorMessage = "USB连接中断";
                    CurrentState = BackupItemState.BIS_BackupFailed;
                    return false;
                }

                String pDirectory = null;
                String pFileName = null;

                //从路径里拆出前后两部分
                Int32 lastDash = photo.FullPath.LastIndexOf('/');
                // Splits the device path on its last two slashes, e.g. /sdcard/DCIM/a.jpg gives
                // pFileName a.jpg and pDirectory DCIM; FullPath needs at least one '/'.
                String temp = photo.FullPath.Substring(0, lastDash);
                pFileName = PathHelper.RemoveInvaliFileNameChars(photo.FullPath.Substring(lastDash + 1));
                lastDash = temp.LastIndexOf('/');
                pDirectory = PathHelper.RemoveInvaliFileNameChars(temp.Substring(lastDash + 1));


                // The Photo folder and the per-folder subfolder are created only if missing, and
                // are checked again for each photo.
                String photoDir = directory + "\\Photo";
                if (!Directory.Exists(photoDir))
                {
                    Directory.CreateDirectory(photoDir);
                }

                String subDir = photoDir + "\\" + pDirectory;
                if (!Directory.Exists(subDir))
                {
                    Directory.CreateDirectory(subDir);
                }

                //文件名，如果有相同的文件名，则添加一个计数器，避免备份覆盖
                String fileName = subDir + "\\" + pFileName;
                Int32 copyCount = 1;
                // Existing files are never overwritten: a.jpg becomes a(1).jpg, then a(2).jpg, and
                // so on until a free name is found.
                while (File.Exists(fileName))
                {
                    String suffix = "(" + copyCount.ToString() + ")";
                    fileName = subDir + "\\" + Path.GetFileNameWithoutExtension(PathHelper.RemoveInvalidPathChars(pFileName)) + suffix + Path.GetExtension(PathHelper.RemoveInvalidPathChars(pFileName));
                    copyCount++;
                }

                String errinfo = "";
                // Only successful pulls advance ProceedCount; a failed pull is skipped and counted
                // as missing at the end.
                if (connection.FsPullFile(fileName, photo.FullPath, null,out errinfo))
                {
                    ProceedCount++;
                }
                // Cancelling returns true at once, leaves the state at DoingBackup and keeps the
                // files already pulled.
                if (IsCancelSetted == true)
                {
                    return true;
                }
            }

            // For example, 10 selected and 8 pulled gives a message for 2 failed items and a false
            // result; the state is BackupComplete either way.
            if (ProceedCount != EntitiesCount)
            {
                ErrorMessage = String.Format("备份完成，{0}项备份失败", (EntitiesCount - ProceedCount));
            }
            else
            {
                ErrorMessage = null;
            }
            CurrentState = BackupItemState.BIS_BackupComplete;
            return (ProceedCount == EntitiesCount);
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see later sorting and reloads and can
        /// change it.
        /// </summary>
        public IList<PhotoCategory> TakeDirectory()
        {
            return _categoryList;
        }

        public void EnsureSelection()
        {
            // Rebuilds the selection from scratch: a photo is kept only if a category with its
            // folder name exists and is selected.
            _selectedFileList.Clear();
            foreach (Elvidor.Phone.Photo photo in _photoList)
            {
                String categoryName = LinuxPathGetDirectoryName(photo.FullPath);
                PhotoCategory photoCategory = null;
                foreach (var category in _categoryList)
                {
                    if (category.Name == categoryName)
                    {
                        photoCategory = category;
                        break;
                    }
                }
                if (photoCategory != null && photoCategory.Selected == true)
                {
                    _selectedFileList.Add(photo);
                }
            }
            EntitiesCount = _selectedFileList.Count;
            // ProceedCount restarts at 0 because the set of photos to back up has changed.
            ProceedCount = 0;
        }

        private String LinuxPathGetFileName(String path)
        {
            // Returns the text after the last '/', or an empty string when that slash is at index
            // 0, is last or is missing.
            Int32 positionFirst = path.LastIndexOf('/');
            Int32 lastPos = path.Length;
            if ((positionFirst > 0) && (positionFirst < (lastPos - 1)))
            {
                return path.Substring(positionFirst + 1, (lastPos - positionFirst - 1));
            }

            return "";
        }

        private String LinuxPathGetDirectoryName(String path)
        {
            // Returns the name between the last two slashes, so /sdcard/DCIM/a.jpg gives DCIM.
            // /DCIM/a.jpg gives an empty string because the earlier slash is at index 0 and the
            // check requires it above 0. A trailing or missing slash also gives an empty string.
            Int32 positionFirst = path.LastIndexOf('/');
            Int32 lastPos = path.Length;
            if ((positionFirst > 0) && (positionFirst < (lastPos - 1)))
            {
                Int32 positionPrev = path.LastIndexOf('/', (positionFirst - 1));
                if ((positionPrev > 0) && (positionPrev < positionFirst))
                {
                    return path.Substring(positionPrev + 1, (positionFirst - positionPrev - 1));
                }
            }

            return "";
        }
    }
}
