using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 厂商服务给出的推荐应用：1 packageName、2 showName、3 int32 versionCode、
    /// 4 int32 fileSize（KB）、5 fileUrl、6 iconUrl、7 int32 apkOrder、8 int32 installCount。
    /// </summary>
    public sealed class RecommendApp : GeneratedMessage<RecommendApp, RecommendApp.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.String(1), MessageField.String(2), MessageField.Int32(3), MessageField.Int32(4),
            MessageField.String(5), MessageField.String(6), MessageField.Int32(7), MessageField.Int32(8),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public bool HasPackageName { get { return Has(0); } }

        public string PackageName { get { return Get<string>(0); } }

        public bool HasShowName { get { return Has(1); } }

        public string ShowName { get { return Get<string>(1); } }

        public bool HasVersionCode { get { return Has(2); } }

        public int VersionCode { get { return Get<int>(2); } }

        public bool HasFileSize { get { return Has(3); } }

        public int FileSize { get { return Get<int>(3); } }

        public bool HasFileUrl { get { return Has(4); } }

        public string FileUrl { get { return Get<string>(4); } }

        public bool HasIconUrl { get { return Has(5); } }

        public string IconUrl { get { return Get<string>(5); } }

        public bool HasApkOrder { get { return Has(6); } }

        public int ApkOrder { get { return Get<int>(6); } }

        public bool HasInstallCount { get { return Has(7); } }

        public int InstallCount { get { return Get<int>(7); } }

        public sealed class Builder : GeneratedBuilder<RecommendApp, Builder>
        {
        }
    }
}
