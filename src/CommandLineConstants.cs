namespace Elvidor
{
    /// <summary>
    /// Main由Common模块下的类设置属性;
    /// 它的参数有(“主界面”, “主界面”, 字段A, 参数) 字段A可选 参数可选，它的调用通过 主界面 下的属性;
    /// 使用时参照 KeyLogin 的 KeyMainOpenSource
    /// </summary>
    internal class CommandLineConstants
    {
        /// <summary>
        /// With CommandLine, "-open_source=desktop_icon" yields the key "open_source" with one of
        /// the values below. Keys match case-sensitively.
        /// </summary>
        public static readonly string KeyMainOpenSource = "open_source";
        public static readonly string KeyMainOpenSource_DesktopIcon = "desktop_icon";
        public static readonly string KeyMainOpenSource_StartMenuIcon = "start_menu_icon";
        public static readonly string KeyMainOpenSource_QuickLaunch = "quick_launch";
        public static readonly string KeyMainOpenSource_PopupWnd = "popup_window";
        public static readonly string KeyMainOpenSource_WithOSStart = "with_os_start";
        public static readonly string KeyMainOpenSource_StartAfterSetup = "setup";
        public static readonly string KeyMainOpenSource_SilentStartAfterSetup = "silent_setup";
        public static readonly string KeyMainOpenSource_StartMycomputerIcon = "mycomputer_icon";
        public static readonly string KeyMainOpenSource_StartFromApkUtil = "apkutil";
        public static readonly string KeyMainOpenSource_StartFromUsbPlugin = "popup_usb_plugin";
        public static readonly string KeyMainOpenSource_StartFromNDayNoScan = "popup_nday_noscan";
        public static readonly string KeyMainOpenSource_NewPopupWnd = "new_popup_window";

         /// <summary>
         /// A bare "-screen_splash" yields an empty value, which equals neither "yes" nor "no".
         /// </summary>
         public static readonly string KeyMainOpenScreensplash = "screen_splash";
         public static readonly string KeyMainOpenScreensplash_Yes = "yes";
         public static readonly string KeyMainOpenScreensplash_No = "no";
        
    }
}
