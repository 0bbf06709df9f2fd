namespace Elvidor.Local.Internal
{
    static class AppRecordHelper
    {
        public static AppRecord MakeFromLocal(AppPackage localItem)
        {
            AppRecord rv = new AppRecord();
            rv.PackageName = localItem.PackageName;
            rv.AppName = localItem.DisplayName;
            rv.VersionCode = localItem.VersionCode;
            rv.FileSize = localItem.FileSize;
            rv.LogoIcon = localItem.IconData;
            rv.FilePath = localItem.FilePath;
            rv.AppUrl = localItem.FileUrl;
            return rv;
        }
    }
}
