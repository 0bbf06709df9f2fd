/*
 * Holds one row of recommended-app data as it moves between the recommend_packages table and local
 * or remote items.
 */
namespace Elvidor.Local.Internal
{
    class RecommendAppDbRecord
    {
        /// <summary>
        /// A value of -1 marks a numeric field as unset: RecommendDbAccess.UpdateOne skips
        /// VersionCode and FileSize at or below zero and DisplayOrder below zero. InstallCount
        /// starts at 100000, which UpdateOne treats as set and writes.
        /// </summary>
        public RecommendAppDbRecord()
        {
            this.PackageName = null;
            this.DisplayName = null;
            this.VersionCode = -1;
            this.FileSize = -1;
            this.AppUrl = null;
            this.IconData = null;
            this.IconUrl = null;
            this.DisplayOrder = -1;
            this.InstallCount = 100000;
        }

        public string PackageName
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public int VersionCode
        {
            get;
            set;
        }

        public int FileSize
        {
            get;
            set;
        }

        public string AppUrl
        {
            get;
            set;
        }

        public string IconUrl
        {
            get;
            set;
        }

        public byte[] IconData
        {
            get;
            set;
        }

        public int DisplayOrder
        {
            get;
            set;
        }

        public int InstallCount
        {
            get;
            set;
        }
    }
}
