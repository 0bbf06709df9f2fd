/*
 * Keeps the in-memory list of phone photos and serves it filtered by type, sorted by record id
 * with the highest first, and split into display rows of up to four. Callers replace the whole
 * list with SetPhotoList or adjust it with AddPhoto and RemovePhoto, which lock on a static object
 * shared by all instances. ClearPhotos disposes each photo before removing it. Constructing a
 * repository also prepares temporary thumbnail and preview folders for each device, whose paths
 * live in static fields.
 */
namespace Elvidor.PhotoManage.Internal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using log4net;
    using Elvidor.Phone;
    using static Elvidor.Directory.ModuleInterface;

    public class PhotoRepository
    {
        /// <summary>
        /// _lockobj guards changes to the list, and _lockPath serializes folder creation. Both are
        /// static, so every repository instance shares them.
        /// </summary>
        private static readonly object _lockobj = new object();
        private static readonly object _lockPath = new object();

        /// <summary>
        /// Assigned by CreateTempPhotoDirectory and empty until it has run.
        /// </summary>
        static public string TempThumpPhotosFolderPath = string.Empty;
        static public string TempPreivePhotosFolderPath = string.Empty;

        private readonly List<Photo> _List_AllPhotos;

        private readonly ILog _logger;

        public PhotoRepository()
        {
            this._logger = LogManager.GetLogger("PhotoManage");
            this._List_AllPhotos = new List<Photo>();

            CreateTempPhotoDirectory();
        }

        public void Dispose()
        {
            this.ClearPhotos();
        }

        /// <summary>
        /// 添加所有照片数据
        /// </summary>
        /// <param name="photos"></param>
        public void SetPhotoList(IList<Photo> photos)
        {
            // Old photos are disposed and removed before the new ones are added, so the call
            // replaces the list rather than appending to it. Only the elements of the passed list
            // are kept, not the list itself.
            this.ClearPhotos();

            lock (_lockobj)
            {
                this._List_AllPhotos.AddRange(photos);
            }
        }

        /// <summary>
        /// 添加一张照片数据
        /// </summary>
        /// <param name="photo"></param>
        public Photo AddPhoto(Photo photo)
        {
            lock (_lockobj)
            {
                this._List_AllPhotos.Add(photo);
            }

            return photo;
        }

        /// <summary>
        /// 移除一张照片
        /// </summary>
        /// <param name="photo"></param>
        public Photo RemovePhoto(Photo photo)
        {
            lock (_lockobj)
            {
                // List.Remove matches by Equals. Removing a photo that is not in the list does
                // nothing, and the photo is returned either way.
                this._List_AllPhotos.Remove(photo);
            }
            return photo;
        }

        /// <summary>
        /// 延迟加载缩略图
        /// </summary>
        /// <param name="photo"></param>
        /// <returns></returns>
        public Photo LoadThumbnailImageFromStream(Photo photo)
        {
            // Thumbnail generation is left to the photo itself, and the same instance is returned.
            photo.GenerateThumbImage();

            return photo;
        }

        public List<Photo> GetPhotoList()
        {
            // Returns the live list, not a copy, so callers see later additions and removals.
            return this._List_AllPhotos;
        }

        private List<Photo> getAllMobilePhotos()
        {
            // Sorting by RecordId descending sets the order that GetAllPhotoByType keeps. GroupBy
            // preserves source order, so groups and the photos within them also run from the
            // highest id down.
            return this._List_AllPhotos.FindAll(p => p.PhotoType == PhotoType.MobilePhoto)
                                            .OrderByDescending(p => p.RecordId)
                                            .ToList();
        }

        private List<Photo> getAllSnapshotPhotos()
        {
            return this._List_AllPhotos.FindAll(p => p.PhotoType == PhotoType.SnapshotPhoto)
                                            .OrderByDescending(p => p.RecordId)
                                            .ToList();
        }

        private List<Photo> getAllOtherPhotos()
        {
            return this._List_AllPhotos.FindAll(p => p.PhotoType == PhotoType.OtherPhoto)
                                            .OrderByDescending(p => p.RecordId)
                                            .ToList();
        }

        /// <summary>
        /// Recomputes both paths from the managed root on each call, so the device subfolder is
        /// appended once and not again on repeated calls.
        /// </summary>
        public static void CreateTempPhotoDirectory()
        {
            string defaultMangedDir = DirectoryService.GetManagedRootPath();
            TempThumpPhotosFolderPath = Path.Combine(defaultMangedDir, "TempThumpPhotos");
            TempPreivePhotosFolderPath = Path.Combine(defaultMangedDir, "TempPreivePhotos");

            lock (_lockPath)
            {
                // Any exception is caught and discarded, and the static paths keep whatever values
                // they had reached when it was thrown.
                try
                {
                    if (!Directory.Exists(TempThumpPhotosFolderPath))
                    {
                        Directory.CreateDirectory(TempThumpPhotosFolderPath);
                    }

                    if (!Directory.Exists(TempPreivePhotosFolderPath))
                    {
                        Directory.CreateDirectory(TempPreivePhotosFolderPath);
                    }

                    // With an open connection, each folder gets a subfolder named by the device
                    // IMEI, which keeps cached files of different phones apart. Without a
                    // connection, the shared folders are used.
                    var iConn = PhoneModuleInterface.GetOpenedConnection();
                    if (iConn != null)
                    {
                        TempThumpPhotosFolderPath = Path.Combine(TempThumpPhotosFolderPath, iConn.IMEI);
                        if (!Directory.Exists(TempThumpPhotosFolderPath))
                        {
                            Directory.CreateDirectory(TempThumpPhotosFolderPath);
                        }
                        TempPreivePhotosFolderPath = Path.Combine(TempPreivePhotosFolderPath, iConn.IMEI);
                        if (!Directory.Exists(TempPreivePhotosFolderPath))
                        {
                            Directory.CreateDirectory(TempPreivePhotosFolderPath);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 清空缓存的照片文件
        /// </summary>
        private void CleanCacheFiles(string strPath)
        {
            // Deletes the folder recursively with all its contents. A missing folder is skipped,
            // and a failure is logged rather than thrown.
            try
            {
                if (Directory.Exists(strPath))
                {
                    DirectoryInfo directory = new DirectoryInfo(strPath);
                    directory.Delete(true);
                }
            }
            catch (Exception ex)
            {
                this._logger.Error("(Photo)CleanCacheFiles failed. " + ex.Message);
            }
        }

        /// <summary>
        /// 按类型获取所有照片
        /// </summary>
        /// <param name="photoType"></param>
        /// <returns>按日期（其他照片按目录）分组，每行最多4张</returns>
        public List<PhotoGroup> GetAllPhotoByType(PhotoType photoType)
        {
            List<Photo> allPhotos = null;
            // Any type other than mobile or snapshot falls through to the other-photos list.
            switch (photoType)
            {
                case PhotoType.MobilePhoto:
                    allPhotos = this.getAllMobilePhotos();
                    break;
                case PhotoType.SnapshotPhoto:
                    allPhotos = this.getAllSnapshotPhotos();
                    break;
                default:
                    allPhotos = this.getAllOtherPhotos();
                    break;
            }

            List<PhotoGroup> photoGroups = new List<PhotoGroup>();
            //按时间分组操作
            List<IGrouping<string, Photo>> photoGroupByTime = null;
            // Camera and screenshot photos are grouped by their local date text, and other photos
            // by their directory.
            if (photoType != PhotoType.OtherPhoto)
            {
                photoGroupByTime = allPhotos.GroupBy(p => p.GenerateDateLocal).ToList();
            }
            //按照存储路径进行分组操作
            else
            {
                photoGroupByTime = allPhotos.GroupBy(p => p.Directory).ToList();
            }

            PhotoGroup pGroup = null;
            foreach (var photoGroup in photoGroupByTime)
            {
                List<Photo> photoListInCurrentGroup = photoGroup.ToList();
                for (int i = 0; i < photoListInCurrentGroup.Count; i++)
                {
                    // Splits each group into rows of four. With 9 photos, i = 0, 4 and 8 start new
                    // rows holding 4, 4 and 1 photos, all keyed by the group key. Only the row
                    // started at i = 0 gets IsShow set.
                    if (i % 4 == 0)
                    {
                        pGroup = new PhotoGroup(photoGroup.Key);
                        photoGroups.Add(pGroup);
                        if (i == 0)
                        {
                            pGroup.IsShow = true;
                        }
                    }

                    if (pGroup != null)
                    {
                        pGroup.PhotosPerRow.Add(photoListInCurrentGroup[i]);
                    }
                }
            }

            return photoGroups;
        }

        /// <summary>
        /// 按照照片类型定义保存路径
        /// </summary>
        /// <param name="photoType"></param>
        /// <returns></returns>
        public string GetPhotoDirectoryByType(PhotoType photoType)
        {
            // Builds the phone folder for the type from the mounted storage path and makes sure it
            // ends with a slash, so /sdcard becomes /sdcard/DCIM/Camera/ for camera photos. With
            // no phone model, or an unlisted type, the result is empty.
            IPhoneModel iPhone = Elvidor.Phone.PhoneModuleInterface.PhoneModel;
            if (iPhone != null)
            {
                string cMountedPath = iPhone.SdcardMountedPath;
                if (!cMountedPath.EndsWith("/"))
                {
                    cMountedPath += '/';
                }
                switch (photoType)
                {
                    case PhotoType.MobilePhoto:
                        return cMountedPath + "DCIM/Camera/";
                    case PhotoType.OtherPhoto:
                        return cMountedPath + "LanbetecPhoto/";
                    case PhotoType.SnapshotPhoto:
                        return cMountedPath + "Pictures/Screenshots/";
                }
            }

            return string.Empty;
        }

        public Photo GetPhotoInfoByPath(string pathInMobile)
        {
            // Matches FullPath exactly and returns the first hit, or null when nothing matches.
            Photo singlePhoto = this._List_AllPhotos.FirstOrDefault(pi => pi.FullPath == pathInMobile);
            return singlePhoto;
        }

        /// <summary>
        /// 清空照片数据
        /// </summary>
        public void ClearPhotos()
        {
            lock (_lockobj)
            {
                // Each photo is disposed before the list is cleared, so photos removed this way
                // should not be used afterwards.
                this._List_AllPhotos.ForEach(p => p.Dispose());
                this._List_AllPhotos.Clear();
            }
        }

        /// <summary>
        /// 判断是否存在checked 的照片
        /// </summary>
        /// <param name="photoType"></param>
        /// <returns></returns>
        public bool IsExistsCheckedPhoto(PhotoType photoType)
        {
            if (this._List_AllPhotos == null || this._List_AllPhotos.Count == 0)
            {
                return false;
            }
            return this._List_AllPhotos.Exists(p => (p.IsChecked) && (p.PhotoType == photoType));
        }

        /// <summary>
        /// 设置指定类型的照片是否选中
        /// </summary>
        /// <param name="photoType"></param>
        public void SetAllChecked(PhotoType photoType, bool isChecked)
        {
            // FindAll builds a new list that holds the same Photo objects, so setting IsChecked
            // changes the photos kept in the repository.
            this._List_AllPhotos.FindAll(p => p.PhotoType == photoType)
                                .ForEach(pi => pi.IsChecked = isChecked);
        }

        /// <summary>
        /// 获取选中的照片
        /// </summary>
        /// <param name="photoType"></param>
        /// <returns></returns>
        public List<Photo> GetCheckedPhotos(PhotoType photoType)
        {
            // Returns a new list of the checked photos of that type, which is empty when none are
            // checked.
            return this._List_AllPhotos.FindAll(p => p.PhotoType == photoType && p.IsChecked);
        }
    }
}
