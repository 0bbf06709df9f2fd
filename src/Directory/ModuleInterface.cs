namespace Elvidor.Directory
{
    /// <summary>
    /// 目录模块: 安装目录、程序数据目录和下载文件管理目录
    /// </summary>
    static class ModuleInterface
    {
        private static IDirectoryService s_directoryService;

        /// <summary>
        /// 最先初始化的模块, 其他模块(日志、配置、数据库)都要用到它
        /// </summary>
        public static void Initialize()
        {
            if (s_directoryService == null)
            {
                s_directoryService = new Internal.DirectoryService();
            }
        }

        public static IDirectoryService DirectoryService
        {
            get { return s_directoryService; }
        }
    }
}
