namespace Elvidor.Local.Internal
{
    /// <summary>
    /// app_packages表的一条记录：本地缓存的应用包
    /// </summary>
    public class AppRecord
    {
        public string PackageName { get; set; }

        public string AppName { get; set; }

        public int VersionCode { get; set; }

        /// <summary>
        /// 文件大小（字节）
        /// </summary>
        public int FileSize { get; set; }

        public byte[] LogoIcon { get; set; }

        public string FilePath { get; set; }

        public string AppUrl { get; set; }
    }
}
