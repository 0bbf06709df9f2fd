using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using log4net;

namespace Elvidor.WinShell
{
    /// <summary>
    /// 桌面上指向本程序的快捷方式：换成带角标的图标，或还原为程序自身的图标
    /// </summary>
    public static class ShortcutUtil
    {
        private static ILog _logger = LogManager.GetLogger("WinShell");

        private const int SHCNE_UPDATEITEM = 0x00002000;
        private const uint SHCNF_PATHW = 0x0005;
        private const int MAX_PATH = 260;

        /// <summary>
        /// Creating this class yields the shell's link object; casting it to an interface queries
        /// the object for that interface.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }

        /// <summary>
        /// Methods must stay in this order: calls go through the COM vtable by position, so
        /// reordering or removing one calls the wrong method.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// 快捷方式图标换成 iconPath（带 count 个可升级应用的角标）
        /// </summary>
        public static void ChangeDesktopShortcut(string iconPath, int count)
        {
            // count only goes to the log; the badge must already be part of the image at iconPath.
            _logger.Debug("Change desktop shortcut icon, updatable count=" + count);
            SetShortcutIcon(iconPath);
        }

        /// <summary>
        /// 快捷方式还原为程序自身的图标
        /// </summary>
        public static void RestoreDesktopShortcut()
        {
            SetShortcutIcon(GetProgramPath());
        }

        private static string GetProgramPath()
        {
            return Path.Combine(Elvidor.Directory.ModuleInterface.DirectoryService.GetInstalledPath(), "MisaVan.exe");
        }

        /// <summary>
        /// Only shortcuts whose target equals the program path, compared case-insensitively after
        /// full-path normalization, are changed. A failure on one file is logged and the rest are
        /// still processed.
        /// </summary>
        private static void SetShortcutIcon(string iconPath)
        {
            string programPath = Path.GetFullPath(GetProgramPath());
            foreach (string lnkFile in EnumerateDesktopShortcuts())
            {
                try
                {
                    var link = (IShellLinkW)new ShellLink();
                    try
                    {
                        var file = (IPersistFile)link;
                        file.Load(lnkFile, 0);

                        var target = new StringBuilder(MAX_PATH);
                        // An empty target never matches and is skipped.
                        link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
                        if (target.Length == 0 || !string.Equals(Path.GetFullPath(target.ToString()), programPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var currentIcon = new StringBuilder(MAX_PATH);
                        int currentIndex;
                        link.GetIconLocation(currentIcon, currentIcon.Capacity, out currentIndex);
                        // Already pointing at iconPath with index 0: skip, so the file is not
                        // rewritten and no change notice is sent.
                        if (currentIndex == 0 && string.Equals(currentIcon.ToString(), iconPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        link.SetIconLocation(iconPath, 0);
                        file.Save(lnkFile, true);
                        // Tells the shell that this file changed so the desktop redraws its icon.
                        NativeMethods.SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, lnkFile, IntPtr.Zero);
                    }
                    finally
                    {
                        // Runs on continue as well, so every loaded link is released.
                        Marshal.ReleaseComObject(link);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("Update shortcut '" + lnkFile + "' failed. " + e.Message);
                }
            }
        }

        /// <summary>
        /// Both the user's and the common desktop, top level only; a folder that is missing or has
        /// no path is skipped.
        /// </summary>
        private static IEnumerable<string> EnumerateDesktopShortcuts()
        {
            var files = new List<string>();
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
            {
                string path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(path) && System.IO.Directory.Exists(path))
                {
                    files.AddRange(System.IO.Directory.GetFiles(path, "*.lnk"));
                }
            }
            return files;
        }
    }
}
