using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 应用升级服务给出的已安装应用的可用升级：1 int32 versionCode、2 fileUrl、
    /// 3 versionName、4 int32 fileSize（KB）、5 appWebid、6 package（所升级的已安装应用）。
    /// </summary>
    public sealed class AppReturn : GeneratedMessage<AppReturn, AppReturn.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.Int32(1), MessageField.String(2), MessageField.String(3), MessageField.Int32(4),
            MessageField.String(5), MessageField.String(6),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public bool HasVersionCode { get { return Has(0); } }

        public int VersionCode { get { return Get<int>(0); } }

        public bool HasFileUrl { get { return Has(1); } }

        public string FileUrl { get { return Get<string>(1); } }

        public bool HasVersionName { get { return Has(2); } }

        public string VersionName { get { return Get<string>(2); } }

        public bool HasFileSize { get { return Has(3); } }

        public int FileSize { get { return Get<int>(3); } }

        public bool HasAppWebid { get { return Has(4); } }

        public string AppWebid { get { return Get<string>(4); } }

        public string Package { get { return Get<string>(5); } }

        public sealed class Builder : GeneratedBuilder<AppReturn, Builder>
        {
        }
    }
}
