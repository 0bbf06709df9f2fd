/*
 * Photo storage grouped by PhotoType: photos can be read, deleted and checked per type, found by
 * their path on the phone, and added in bulk. ClearPhotos empties every type at once.
 */
using System.Collections.Generic;
using Elvidor.Phone;

namespace Elvidor.PhotoManage
{
    public interface IPhoto
    {
        List<Photo> GetAllPhotoByType(PhotoType photoType);
        bool DeletePhotos(PhotoType photoType);
        bool AddPhotos(List<Photo> listNewPhotos);
        string GetPhotoDirectoryByType(PhotoType photoType);
        Photo GetPhotoInfoByPath(string pathInMobile);
        void ClearPhotos();
        bool IsExistsCheckedPhoto(PhotoType photoType);
        void SetAllChecked(PhotoType photoType, bool isChecked);
        List<Photo> GetCheckedPhotos(PhotoType photoType);
    }
}
