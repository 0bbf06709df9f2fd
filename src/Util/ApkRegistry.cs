using System;
using Microsoft.Win32;

namespace Elvidor.Util
{
    /// <summary>
    /// 当前用户的 .apk 文件关联（双击 apk 由 ApkUtil 交给本程序安装）
    /// </summary>
    public static class ApkRegistry
    {
        private const string ClassesKey = @"Software\Classes";
        private const string ApkExtension = ".apk";
        private const string ApkProgId = "MisaVan.apk";
        private const string OpenCommandKey = @"shell\open\command";
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        /// <summary>
        /// .apk 是否已关联到本程序
        /// </summary>
        public static bool IsApkFileTypeInstalled()
        {
            using (RegistryKey root = CommonUtil.RegOpenCurrentUser())
            using (RegistryKey extension = root.OpenSubKey(ClassesKey + "\\" + ApkExtension))
            {
                if (extension == null || !string.Equals(extension.GetValue(null) as string, ApkProgId, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            using (RegistryKey root = CommonUtil.RegOpenCurrentUser())
            using (RegistryKey command = root.OpenSubKey(ClassesKey + "\\" + ApkProgId + "\\" + OpenCommandKey))
            {
                return command != null && !string.IsNullOrEmpty(command.GetValue(null) as string);
            }
        }

        /// <summary>
        /// 关联 .apk：图标 iconFile，打开命令 openCmd "%1"
        /// </summary>
        public static bool InstallApkFileType(string iconFile, string openCmd)
        {
            using (RegistryKey root = CommonUtil.RegOpenCurrentUser())
            using (RegistryKey classes = root.CreateSubKey(ClassesKey))
            {
                using (RegistryKey progId = classes.CreateSubKey(ApkProgId))
                {
                    progId.SetValue(null, "Android 应用程序包");
                    using (RegistryKey icon = progId.CreateSubKey("DefaultIcon"))
                    {
                        icon.SetValue(null, "\"" + iconFile + "\"");
                    }
                    using (RegistryKey command = progId.CreateSubKey(OpenCommandKey))
                    {
                        command.SetValue(null, "\"" + openCmd + "\" \"%1\"");
                    }
                }
                using (RegistryKey extension = classes.CreateSubKey(ApkExtension))
                {
                    extension.SetValue(null, ApkProgId);
                }
            }
            NativeMethods.SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null, IntPtr.Zero);
            return IsApkFileTypeInstalled();
        }

        /// <summary>
        /// 取消本程序对 .apk 的关联
        /// </summary>
        public static bool UninstallApkFileType()
        {
            using (RegistryKey root = CommonUtil.RegOpenCurrentUser())
            using (RegistryKey classes = root.CreateSubKey(ClassesKey))
            {
                using (RegistryKey extension = classes.OpenSubKey(ApkExtension, true))
                {
                    if (extension != null && string.Equals(extension.GetValue(null) as string, ApkProgId, StringComparison.OrdinalIgnoreCase))
                    {
                        extension.DeleteValue("", false);
                    }
                }
                classes.DeleteSubKeyTree(ApkProgId, false);
            }
            NativeMethods.SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null, IntPtr.Zero);
            return !IsApkFileTypeInstalled();
        }
    }
}
