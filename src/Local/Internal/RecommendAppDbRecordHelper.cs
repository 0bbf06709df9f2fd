/*
 * Builds RecommendAppDbRecord objects from a local item or a remote item, so both sources feed the
 * same database access code.
 */
using System.Drawing.Imaging;

namespace Elvidor.Local.Internal
{
    static class RecommendAppDbRecordHelper
    {
        /// <summary>
        /// Copies all nine fields one for one, with no checks.
        /// </summary>
        public static RecommendAppDbRecord MakeFromLocal(RecommendPackage localItem)
        {
            RecommendAppDbRecord rv = new RecommendAppDbRecord();
            rv.PackageName = localItem.PackageName;
            rv.DisplayName = localItem.DisplayName;
            rv.VersionCode = localItem.VersionCode;
            rv.FileSize = localItem.FileSize;
            rv.AppUrl = localItem.AppUrl;
            rv.IconUrl = localItem.IconUrl;
            rv.IconData = localItem.IconData;
            rv.DisplayOrder = localItem.DisplayOrder;
            rv.InstallCount = localItem.InstallCount;
            return rv;
        }

        /// <summary>
        /// Each field is copied only when the remote item's matching Has flag is set; the others
        /// keep their constructor defaults, such as -1 or null. IconData is never set here, so it
        /// stays null, and UpdateOne will then leave logo_icon alone.
        /// </summary>
        public static RecommendAppDbRecord MakeFromRemote(ws.RecommendApp remoteItem)
        {
            RecommendAppDbRecord rv = new RecommendAppDbRecord();
            if (remoteItem.HasPackageName)
            {
                rv.PackageName = remoteItem.PackageName;
            }
            if (remoteItem.HasShowName)
            {
                rv.DisplayName = remoteItem.ShowName;
            }
            if (remoteItem.HasVersionCode)
            {
                rv.VersionCode = remoteItem.VersionCode;
            }
            if (remoteItem.HasFileSize)
            {
                // The remote size is multiplied by 1024, so 150 becomes 153600. FileSize is what
                // InsertOne and UpdateOne write to the size_in_byte column.
                rv.FileSize = remoteItem.FileSize * 1024;
            }
            if (remoteItem.HasFileUrl)
            {
                rv.AppUrl = remoteItem.FileUrl;
            }
            if (remoteItem.HasIconUrl)
            {
                rv.IconUrl = remoteItem.IconUrl;
            }
            if (remoteItem.HasApkOrder)
            {
                rv.DisplayOrder = remoteItem.ApkOrder;
            }
            if (remoteItem.HasInstallCount)
            {
                rv.InstallCount = remoteItem.InstallCount;
            }
            return rv;
        }
    }
}
