using System.Collections.Generic;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 选择要备份的照片目录（PhotoFileSelDialog）的ViewModel
    /// </summary>
    internal class PhotoCategoryViewModel
    {
        private readonly IList<PhotoCategory> _categories;

        public PhotoCategoryViewModel(BackupPhoto backupPhoto)
        {
            _categories = backupPhoto.TakeDirectory();
        }

        public IList<PhotoCategory> Categories
        {
            get { return _categories; }
        }

        /// <summary>
        /// 全选或全不选；BackupPhoto随目录的Selected变化重新计算要备份的照片
        /// </summary>
        public void CommandSelectAll(bool selected)
        {
            foreach (var category in _categories)
            {
                category.Selected = selected;
            }
        }
    }
}
