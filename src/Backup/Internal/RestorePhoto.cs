/*
 * Restores image files from the Photo subfolder of a backup onto the phone's SD card.
 * ExecuteLoader collects every .jpg, .jpeg and .png file under that folder. ExecuteRestore then
 * handles the files one at a time: it obtains a unique destination name from the phone, pushes the
 * file there and registers it in the phone's media library. A failed name lookup or push stops the
 * whole item, while a failed registration only leaves that file out of ProceedCount.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Elvidor;
using Elvidor.Phone;
using Elvidor.Statis;

namespace Elvidor.Backup.Internal
{
    class RestorePhoto : RestoreModuleItem
    {
        /// <summary>
        /// Files found on disk by the last load; ExecuteRestore works from this list without
        /// rescanning.
        /// </summary>
        List<FileInfo> _photoFileList;
        bool _disposed;

        public override BitmapImage ItemTypeImage
        {
            get
            {
                return null;
            }
        }

        public RestorePhoto()
            : base("图片")
        {
            _photoFileList = new List<FileInfo>();
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            this.CancelSubscribes();

            _disposed = true;
        }

        public override void CancelSubscribes()
        {
        }

        /// <summary>
        /// Three separate AllDirectories searches gather the extensions, so files are grouped by
        /// extension rather than by folder. Any exception, including a missing Photo directory,
        /// empties the list, so a partly readable tree yields no photos at all.
        /// </summary>
        private void DoSearchRecure(DirectoryInfo dir)
        {
            try
            {
                FileInfo[] photoFiles = dir.GetFiles("*.jpg", SearchOption.AllDirectories);

                foreach (FileInfo file in photoFiles)
                {
                    _photoFileList.Add(file);
                }

                photoFiles = dir.GetFiles("*.jpeg", SearchOption.AllDirectories);

                foreach (FileInfo file in photoFiles)
                {
                    _photoFileList.Add(file);
                }

                photoFiles = dir.GetFiles("*.png", SearchOption.AllDirectories);
                foreach (FileInfo file in photoFiles)
                {
                    _photoFileList.Add(file);
                }
            }
            catch
            {
                _photoFileList.Clear();
                return;
            }
        }

        /// <summary>
        /// 从备份文件中加载数据
        /// </summary>
        public override bool ExecuteLoader(string directory)
        {
            _photoFileList.Clear();

            if (this.IsCancelSetted)
            {
                return true;
            }

            this.CurrentState = RestoreItemState.RIS_LoadingFromDisk;

            // Looks only in the Photo subfolder. When it is absent, the search fails and
            // EntitiesCount is 0, leaving the item unselectable while the load still returns true.
            DirectoryInfo dir = new DirectoryInfo(directory + "\\Photo");
            DoSearchRecure(dir);

            // 统计一下
            this.EntitiesCount = _photoFileList.Count;
            this.ProceedCount = 0;
            this.Selectable = (this.EntitiesCount > 0);

            this.CurrentState = RestoreItemState.RIS_LoadSucceed;
            if (this.Selectable)
            {
                this.Selected = true;
            }

            return true;
        }

        /// <summary>
        /// 开始还原数据
        /// </summary>
        public override bool ExecuteRestore()
        {
            // The model and SD card state are read once before the loop and are not rechecked per
            // file.
            IPhoneModel model = PhoneModuleInterface.PhoneModel;
            if (model == null)
            {
                this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                return false;
            }
            bool isSdCardMounted = model.IsSdcardMounted;
            String sdCardMountedPath = model.SdcardMountedPath;

            // 0. 如果没有插SD卡，返回失败
            if (isSdCardMounted == false)
            {
                this.CurrentState = RestoreItemState.RIS_RestoreFailedNeedSdCard;
                return false;
            }

            this.CurrentState = RestoreItemState.RIS_DoingRestore;
            String restoreDir = sdCardMountedPath + "/ZJBPhotosRestore";

            IConnectionManager cm;
            IPhoneConnection conn;
            String destPath;
            String uniquePath;
            String errorMsg;
            Photo photo;
            foreach( FileInfo file in _photoFileList)
            {
                // 2. 生成SD卡中的唯一名称
                cm = PhoneModuleInterface.ConnectionManager;
                conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null || cm == null)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                // Keeps only the file's immediate parent folder name under the restore folder on
                // the card. For example, Photo\Trip\Camera\a.jpg is sent to Camera/a.jpg beneath
                // that folder.
                destPath = restoreDir + "/" + file.Directory.Name + "/" + file.Name;
                uniquePath = null;
                // The phone supplies uniquePath, which is then used for both the push and the
                // media entry. Failing to obtain it fails the item.
                if (conn.FsGenerateUniqueFileName(destPath, out uniquePath) == false)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                // A cancel seen here or after the push returns before registration, so a file just
                // pushed is neither added to the media library nor counted.
                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }

                // 3. 传送图片文件
                cm = PhoneModuleInterface.ConnectionManager;
                conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null || cm == null)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                errorMsg = "";
                // A failed push ends the restore with RIS_RestoreFailed; files handled earlier
                // keep their count.
                if (conn.FsPushFile(file.FullName, uniquePath, null, out errorMsg) == false)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                if (this.IsCancelSetted)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreComplete;
                    return true;
                }

                // 4. 添加到手机的媒体库中
                cm = PhoneModuleInterface.ConnectionManager;
                conn = PhoneModuleInterface.GetOpenedConnection();
                if (conn == null || cm == null)
                {
                    this.CurrentState = RestoreItemState.RIS_RestoreFailed;
                    return false;
                }

                photo = new Photo();
                photo.FullPath = uniquePath;
                // Only successful media-library additions count, so a file that was pushed but not
                // registered is reported as failed in the final message. For example, 10 photos
                // with one rejected give ProceedCount 9 and a false return.
                if (conn.MmAddPhotoOnMobile(photo))
                {
                    this.ProceedCount += 1;
                }
            }

            if (this.ProceedCount != this.EntitiesCount)
            {
                this.ErrorMessage = string.Format("还原完成，{0}项还原失败", this.EntitiesCount - this.ProceedCount);
            }
            else
            {
                this.ErrorMessage = null;
            }

            this.CurrentState = RestoreItemState.RIS_RestoreComplete;
            return this.ProceedCount == this.EntitiesCount;
        }
    }
}
