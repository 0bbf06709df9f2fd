using System.ComponentModel;

namespace Elvidor.Local
{
    public interface IAppPackage
    {
        string PackageName { get; }
        string DisplayName { get; }
        int VersionCode { get; }
        /// <summary>
        /// Declared as int, while IAppJob.FileSize is long, so copying a job size into it needs an
        /// explicit cast.
        /// </summary>
        int FileSize { get; }

        /// <summary>
        /// 本地文件完整路径, (!!注意!!初始时该值为空字符串，如果从csv文件中加载的记录，该值可能失效)
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// 文件从互联网上的下载地址（用于查询更新后的文件），如果应用不是从互联网上下载，该值为空字符串
        /// </summary>
        string FileUrl { get; }

        /// <summary>
        /// 文件的图标，该值可能为null,!!注意!! 该值现在是需要主动加载的。
        /// </summary>
        byte[] IconData { get; }

        /// <summary>
        /// 文件图标从web上的URL，如果该值大于0，则IconData应该为null
        /// </summary>
        string IconUrl { get; }

        /// <summary>
        /// 该文件是否就绪, 校验文件库中有无此文件
        /// </summary>
        bool IsFileReady { get; }
    }
}
