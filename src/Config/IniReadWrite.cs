/*
 * Base for the profile classes, giving them static helpers that read and write one INI key through
 * NativeMethods. It also holds a table of default values, which a read writes back when a listed
 * key comes back empty.
 */
using System.Collections.Generic;
using System.Text;

namespace Elvidor.Config
{
    class IniReadWrite
    {
        /// <summary>
        /// Defaults are matched by key name alone, whatever the section or file. Keys not listed
        /// here have no default and read back as an empty string.
        /// </summary>
        private static Dictionary<string, string> dicIni = new Dictionary<string, string>()
        {
            {"close_action", "1"},                      // 1 直接退出 0 最小化托盘
            {"close_prompt", "1"},                      // 1 直接退出 0 提示
            {"device_prompt", "1"},                     // 检查到新设备是否提示
            {"auto_download", "0"},                     // 是否自动下载
            {"run_with_os_start", "0"},                      // 是否开机启动	0:默认不开机启动
            {"online_packet_download_prompt", "1"},     // 联网安装包下载提示
            {"DataPacketTip", "1"},                     // 大包提示
            {"driver_install_prompt", "1"},             // 检查到新驱动是否提示
            {"need_update_count", "0"},                 // 是否升级下载数
            {"popup_flag", "0"},                        // 没有弹窗 1,2
            {"interrelate_apk", "1"},                   // 关联Apk文件 1
            {"popupFrequency","1"},                     //0，从不弹出；1，每天弹出；2，每周弹出频道
            {"popupNecessaryCondition", "8"},           //联网的前提下，每天最多能显示不同资源的提示几次
            {"popupSdSpare", "200"},                    //手机SD卡存储空间剩余量的临界值	单位MB
            {"popupMemorySpare", "100"}                 //手机系统剩余内存的临界值	单位MB

        };


        #region INIT
        /* INI文件操作支持 */

        protected static void IniWriteValue(string Section, string Key, string Value, string filepath)
        {
            NativeMethods.WritePrivateProfileString(Section, Key, Value, filepath);
        }

        protected static string IniReadValue(string Section, string Key, string filepath)
        {
            System.Text.StringBuilder sbIniValue = new System.Text.StringBuilder(255);
            int result = NativeMethods.GetPrivateProfileString(Section, Key, "", sbIniValue, 255, filepath);
            // A result of zero characters covers both an absent key and a key with an empty value.
            // For a listed key, the default is written into that section and returned: a missing
            // close_action becomes "1" in the file, and the caller gets "1".
            if (result == 0)
            {
                if (dicIni.ContainsKey(Key))
                {
                    string defaultValue =  dicIni[Key];
                    IniWriteValue(Section, Key, defaultValue, filepath);
                    return defaultValue;
                }
            }
            return sbIniValue.ToString();
        }
        #endregion
    }
}
