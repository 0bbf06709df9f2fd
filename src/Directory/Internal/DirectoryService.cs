using System;
using System.IO;
using System.Reflection;
using Elvidor.Config;
using log4net;

namespace Elvidor.Directory.Internal
{
    /// <summary>
    /// 安装目录(程序所在目录), 程序数据目录(%AppData%\LANBETEC\MisaVan),
    /// 管理目录(用户设置的存储目录, 其下 app、rom、temp 存放安装包、ROM 包和下载中的临时文件)
    /// </summary>
    class DirectoryService : IDirectoryService
    {
        private readonly ILog _logger = LogManager.GetLogger("DirectoryModule");

        private const string DefaultManagedRootName = "OPPO手机助手数据";

        private readonly string _exePath;
        private readonly string _installedPath;
        private readonly string _programAppDataPath;
        private readonly object _lock = new object();
        private string _managedRootPath;

        public DirectoryService()
        {
            _exePath = Assembly.GetExecutingAssembly().Location;
            _installedPath = Path.GetDirectoryName(_exePath);
            _programAppDataPath = EnsureDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LANBETEC", "MisaVan"));
        }

        public string GetInstalledPath()
        {
            return _installedPath;
        }

        public string GetProgramAppDataPath()
        {
            return _programAppDataPath;
        }

        public string GetManagedRootPath()
        {
            lock (_lock)
            {
                if (_managedRootPath == null)
                {
                    // 用户未设置存储目录时用"我的文档"下的默认目录, 并记入设置
                    UserProfile userProfile = ConfigService.UserProfile;
                    string path = userProfile.GetStoragePath();
                    if (string.IsNullOrEmpty(path))
                    {
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DefaultManagedRootName);
                        userProfile.SetStoragePath(path);
                    }
                    _managedRootPath = path;
                }
                return EnsureDirectory(_managedRootPath);
            }
        }

        public bool ChangeManagedRootPath(string newPath)
        {
            try
            {
                EnsureDirectory(newPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.Error("Change managed root path to " + newPath + " failed.", ex);
                return false;
            }

            lock (_lock)
            {
                _managedRootPath = newPath;
            }
            return true;
        }

        public string GetManagedApplicationPath()
        {
            return EnsureDirectory(Path.Combine(GetManagedRootPath(), "app"));
        }

        public string GetManagedRomPath()
        {
            return EnsureDirectory(Path.Combine(GetManagedRootPath(), "rom"));
        }

        public string GetManagedTempPath()
        {
            return EnsureDirectory(Path.Combine(GetManagedRootPath(), "temp"));
        }

        /// <summary>
        /// 我的电脑图标的默认值: 程序本身的图标
        /// </summary>
        public string GetDefaultMycomputerIcon()
        {
            return _exePath;
        }

        public string CopyApplicationFileToManagedDir(string source, string fileName)
        {
            return CopyToDirectory(source, GetManagedApplicationPath(), fileName, ".apk");
        }

        public string CopyRomFileToManagedDir(string source, string fileName)
        {
            return CopyToDirectory(source, GetManagedRomPath(), fileName, ".zip");
        }

        /// <summary>
        /// 在临时目录中新建一个唯一的临时文件
        /// </summary>
        public FileStream OpenTempInManagedDir(string fileName, out string filePath)
        {
            filePath = Path.Combine(GetManagedTempPath(),
                ToValidFileName(fileName) + "_" + Guid.NewGuid().ToString("N") + ".tmp");
            return new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite);
        }

        /// <summary>
        /// 复制到目录下, 文件名为 fileName(补上扩展名), 已有同名文件时覆盖; 返回目标路径
        /// </summary>
        private static string CopyToDirectory(string source, string directory, string fileName, string extension)
        {
            string name = ToValidFileName(fileName);
            if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                name += extension;
            }

            string destination = Path.Combine(directory, name);
            if (!string.Equals(Path.GetFullPath(source), destination, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, destination, true);
            }
            return destination;
        }

        private static string ToValidFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        private static string EnsureDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
    }
}
