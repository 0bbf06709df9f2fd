using System;
using System.Security.AccessControl;
using System.ServiceProcess;
using log4net;
using Microsoft.Win32;

namespace Elvidor.Util
{
    /// <summary>
    /// 系统版本、注册表、系统服务等通用操作
    /// </summary>
    public static class CommonUtil
    {
        private static ILog _logger = LogManager.GetLogger("CommonUtil");

        private const string MyComputerIconKey = @"Software\Classes\CLSID\{20D04FE0-3AEA-1069-A2D8-08002B30309D}\DefaultIcon";
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        /// <summary>
        /// 操作系统位数："64" 或 "32"
        /// </summary>
        public static string Distinguish64or32System()
        {
            return Environment.Is64BitOperatingSystem ? "64" : "32";
        }

        public static bool IsWin7System()
        {
            Version version = Environment.OSVersion.Version;
            return version.Major == 6 && version.Minor == 1;
        }

        /// <summary>
        /// Windows 7 及以上
        /// </summary>
        public static bool IsUpAndWin7System()
        {
            return Environment.OSVersion.Version >= new Version(6, 1);
        }

        /// <summary>
        /// Windows Update 服务（wuauserv）是否在运行
        /// </summary>
        public static bool IsWindwowsUpdateSatrted()
        {
            try
            {
                using (var service = new ServiceController("wuauserv"))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Query service wuauserv failed. " + e.Message);
                return false;
            }
        }

        public static RegistryKey RegOpenLocalMachine()
        {
            return OpenBaseKey(RegistryHive.LocalMachine);
        }

        public static RegistryKey RegOpenCurrentUser()
        {
            return OpenBaseKey(RegistryHive.CurrentUser);
        }

        /// <summary>
        /// 以可写方式打开子项；失败返回 null
        /// </summary>
        public static RegistryKey RegOpenSubKey(RegistryKey root, string path)
        {
            RegistryKey registryKey = null;
            try
            {
                registryKey = root.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            }
            catch (Exception e)
            {
                _logger.Error("RegOpenSubKey at " + root.Name + " exception " + e.Message + ". path=" + path);
                return null;
            }
            if (registryKey == null)
            {
                _logger.Error("RegOpenSubKey at " + root.Name + " null return. path=" + path);
            }
            return registryKey;
        }

        public static void RegSetValue(RegistryKey registryKey, string name, string value)
        {
            try
            {
                registryKey.SetValue(name, value);
            }
            catch (Exception e)
            {
                _logger.Error("RegSetValue '" + name + "' at " + registryKey.Name + " failed. " + e.Message);
            }
        }

        public static bool TestHasSubRegKey(RegistryKey parent, string keyName)
        {
            string[] subKeyNames;
            try
            {
                subKeyNames = parent.GetSubKeyNames();
            }
            catch (Exception e)
            {
                _logger.Error("GetSubKeyNames of '" + parent.Name + "' failed. " + e.Message);
                return false;
            }
            return Array.IndexOf(subKeyNames, keyName) >= 0;
        }

        /// <summary>
        /// 更换当前用户“我的电脑”的图标（iconPath 可带 ",序号"），并通知资源管理器刷新
        /// </summary>
        public static void UpdateMyComputerIcon(string iconPath)
        {
            if (string.IsNullOrEmpty(iconPath))
            {
                return;
            }
            try
            {
                // 资源管理器读 64 位视图
                using (RegistryKey root = RegOpenCurrentUser())
                using (RegistryKey key = root.CreateSubKey(MyComputerIconKey))
                {
                    key.SetValue(null, iconPath, iconPath.Contains("%") ? RegistryValueKind.ExpandString : RegistryValueKind.String);
                }
                NativeMethods.SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null, IntPtr.Zero);
            }
            catch (Exception e)
            {
                _logger.Error("UpdateMyComputerIcon '" + iconPath + "' failed. " + e.Message);
            }
        }

        private static RegistryKey OpenBaseKey(RegistryHive hive)
        {
            RegistryKey registryKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            if (registryKey == null)
            {
                registryKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
            }
            if (registryKey == null)
            {
                throw new ZjbFatalException("Open registry key " + hive + " failed.", null);
            }
            return registryKey;
        }
    }
}
