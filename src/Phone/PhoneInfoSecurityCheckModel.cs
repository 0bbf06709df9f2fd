using System;
using System.Diagnostics;
using System.IO;
using Elvidor.Business;
using Elvidor.Config;
using log4net;

namespace Elvidor.Phone
{
    /// <summary>
    /// 手机信息安全检查（备份状态）的数据模型，由PhoneModuleInterface创建和释放
    /// </summary>
    public class PhoneInfoSecurityCheckModel : ManagerModelBase
    {
        private readonly ILog _logger = LogManager.GetLogger("PhoneModule");

        /// <summary>
        /// 在资源管理器中打开备份文件所在的目录（与备份时的目录相同：存储路径的上级目录\LANBETEC\backup）
        /// </summary>
        public void OpenBackupFileDir()
        {
            try
            {
                string baseDirectory = "";
                UserProfile up = ConfigService.UserProfile;
                if (up != null && up.GetStoragePath().Contains("\\"))
                {
                    baseDirectory = up.GetStoragePath();
                    baseDirectory = baseDirectory.Substring(0, baseDirectory.LastIndexOf("\\"));
                }
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                }
                string backupDirectory = baseDirectory + "\\LANBETEC\\backup";
                if (!System.IO.Directory.Exists(backupDirectory))
                {
                    System.IO.Directory.CreateDirectory(backupDirectory);
                }
                Process.Start("explorer.exe", "\"" + backupDirectory + "\"");
            }
            catch (Exception ex)
            {
                _logger.Error("(OpenBackupFileDir) Open backup directory failed. " + ex.Message);
            }
        }
    }
}
