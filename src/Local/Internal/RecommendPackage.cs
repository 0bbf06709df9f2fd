namespace Elvidor.Local.Internal
{
    /// <summary>
    /// 推荐应用（recommend_packages表中的一条记录）在内存中的模型
    /// </summary>
    class RecommendPackage : IRecommendPackage
    {
        public string PackageName { get; private set; }

        public string DisplayName { get; private set; }

        public int VersionCode { get; private set; }

        public int FileSize { get; private set; }

        public string AppUrl { get; private set; }

        public byte[] IconData { get; private set; }

        public string IconUrl { get; private set; }

        public int DisplayOrder { get; private set; }

        public int InstallCount { get; private set; }

        public RecommendPackage(RecommendAppDbRecord record)
        {
            PackageName = record.PackageName;
            SetData(record);
        }

        public void SetData(RecommendAppDbRecord record)
        {
            DisplayName = record.DisplayName;
            VersionCode = record.VersionCode;
            FileSize = record.FileSize;
            AppUrl = record.AppUrl;
            IconData = record.IconData;
            IconUrl = record.IconUrl;
            DisplayOrder = record.DisplayOrder;
            InstallCount = record.InstallCount;
        }
    }
}
