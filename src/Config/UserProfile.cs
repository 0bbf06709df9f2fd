/*
 * Keeps per-user settings for the desktop application. Most of them are key/value pairs in the
 * "settings" section of a userprofile.ini file under the app-data folder. The garbage-scan and
 * popup thresholds live in a separate recentscan.ini under the installed path. Two settings go
 * outside INI files: start-with-Windows uses the machine-wide Run registry key, and the .apk file
 * association goes through ApkRegistry. The constructor must run once, before any accessor: it
 * fixes the INI path, copies an older profile out of the install folder when needed, and repairs
 * the .apk association. Each getter reads the file again on every call and falls back to a default
 * on missing or unparsable text. Timestamps are written with seconds but read back as the date
 * only.
 */
using System;
using System.Text;
using Microsoft.Win32;
using Elvidor.Util;
using System.IO;
using System.Windows.Media.Animation;
using Elvidor.GarbageClean.Internal;
using static Elvidor.Directory.ModuleInterface;
namespace Elvidor.Config
{
    /// <summary>
    /// Only the static IniReadValue and IniWriteValue helpers of the base class are used here;
    /// every call passes the target file path explicitly.
    /// </summary>
    internal class UserProfile : IniReadWrite
    {
        /// <summary>
        /// Both folders must already exist, and only one instance may be created.
        /// ConfigService.UserProfile is asserted to still be null, so this runs before that shared
        /// reference is assigned.
        /// </summary>
        public UserProfile(string installedPath, string appdataPath)
        {
            // Debug-only single-instance guard; it does not stop a second construction in a
            // release build.
            AppDiag.DebugAssert(ConfigService.UserProfile == null);
            AppDiag.DebugAssert(installedPath != null);
            AppDiag.DebugAssert(appdataPath != null);
            AppDiag.DebugAssert(System.IO.Directory.Exists(appdataPath));
            AppDiag.DebugAssert(System.IO.Directory.Exists(installedPath));
            _installPath = installedPath;
            _appDataPath = appdataPath;
            // All accessors that pass _iniFile_v2 read and write this app-data file, never the
            // copy in the install folder.
            _iniFile_v2 = Path.Combine(appdataPath, "userprofile.ini");
            // Migration happens only when the app-data profile is absent, so an existing app-data
            // file is never overwritten by the older install-folder file.
            if (!File.Exists(_iniFile_v2))
            {
                string oldIni = Path.Combine(installedPath, "userprofile.ini");
               
                if (File.Exists(oldIni))
                {
                    // File.Copy without overwrite is enough here, because the target was just
                    // checked to be missing.
                    File.Copy(oldIni, _iniFile_v2);
                }
            }
            //如果是静默安装后启动。设置apk关联
            string openSrc = CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource);
            // The open-source option is compared case-insensitively against both the normal and
            // the silent post-setup values; either one forces the association on.
            if (string.Compare(openSrc, CommandLineConstants.KeyMainOpenSource_StartAfterSetup, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(openSrc, CommandLineConstants.KeyMainOpenSource_SilentStartAfterSetup, StringComparison.OrdinalIgnoreCase) == 0)
            {
                //如果在关联apk时中断了安装过程，会导致apk文件管理器关联属性不被写入，这样就
                //无法获知用户是否开启了关联apk的功能，故关联apk为“是”，后续操作见@GetIsInterrelateApk
                UserProfile current = ConfigService.UserProfile;
                // SetApkAssociate does nothing and returns true when the association already
                // exists, so a repeated post-setup launch is harmless.
                SetApkAssociate(true);
            }
            // Re-creates the system association when the profile says the user wanted it
            // (interrelate_apk is "1") but ApkRegistry reports it missing, for example after the
            // registry entries were removed outside the app.
            if (GetIsInterrelateApk() && (!GetApkAssociate()))
            {
                SetApkAssociate(true);
            }

        }

        public bool GetDirectlyClose()
        {
            string value = IniReadWrite.IniReadValue("settings", "close_action", _iniFile_v2);
            // Only the exact text "1" counts as enabled; "0", an empty entry or any other text
            // reads as false.
            return value == "1";
        }

        public void SetDirectlyClose(bool enable)
        {
            string value = enable ? "1" : "0";
            IniReadWrite.IniWriteValue("settings", "close_action", value, _iniFile_v2);
        }

        /// <summary>
        /// Same "1"/"0" flag convention as close_action, stored under close_prompt.
        /// </summary>
        public bool GetClosePrompt()
        {
            string value = IniReadWrite.IniReadValue("settings", "close_prompt", _iniFile_v2);
            return value == "1";
        }

        public void SetClosePrompt(bool enable)
        {
            string value = enable ? "1" : "0";
            IniReadWrite.IniWriteValue("settings", "close_prompt", value, _iniFile_v2);
        }

        /// <summary>
        /// Maps device_prompt text to the enum: "0" gives None, "2" gives StartProcess, "3" gives
        /// PromptAfter7Days, and "1" or any other text, including an empty entry, gives Prompt.
        /// </summary>
        public DevicePrompt GetDevicePrompt()
        {
            string value = IniReadWrite.IniReadValue("settings", "device_prompt", _iniFile_v2);
            if (value == "3")
            {
                return DevicePrompt.PromptAfter7Days;
            }
            else if (value == "2")
            {
                return DevicePrompt.StartProcess;
            }
            else if (value == "0")
            {
                return DevicePrompt.None;
            }
            return DevicePrompt.Prompt;
        }

        /// <summary>
        /// Writes the inverse of GetDevicePrompt's mapping, so a set followed by a get returns the
        /// same enum. Values outside the three checked cases are stored as "1" and read back as
        /// Prompt.
        /// </summary>
        public void SetDevicePrompt(DevicePrompt dp)
        {
            string value = "1";
            if (dp == DevicePrompt.None)
            {
                value = "0";
            }

            if (dp == DevicePrompt.StartProcess)
            {
                value = "2";
            }

            if (dp == DevicePrompt.PromptAfter7Days)
            {
                value = "3";
            }

            IniReadWrite.IniWriteValue("settings", "device_prompt", value, _iniFile_v2);
        }

        /// <summary>
        /// 最近一次提示距离7天后的提示的时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetRecentPromptAfter7DaysTime()
        {
            // Shares the device_prompt_time key with GetDevicePromptTimeConfig, and both parse it
            // the same way.
            DateTime recentTime;
            string value = IniReadWrite.IniReadValue("settings", "device_prompt_time", _iniFile_v2);
            // Values shorter than ten characters cannot hold a full yyyy-MM-dd date and give
            // DateTime.MinValue, which callers can treat as "never".
            if (value.Length >= 10)
            {
                try
                {
                    // Only the first ten characters are parsed, so a stored "yyyy-MM-dd HH:mm:ss"
                    // value comes back as midnight of that day and the time part is dropped.
                    recentTime = DateTime.Parse(value.Substring(0, 10));
                }
                catch (Exception e)
                {
                    recentTime = DateTime.MinValue;
                }
            }
            else
            {
                recentTime = DateTime.MinValue;
            }

            return recentTime;
        }

        /// <summary>
        /// 设置最近一次提示距离7天后的提示的时间
        /// </summary>
        /// <param name="dt"></param>
        public void SetRecentPromptAfter7DaysTime(DateTime dt)
        {
            // Written with seconds, but the matching getter keeps only the ten-character date
            // prefix.
            IniReadWrite.IniWriteValue("settings", "device_prompt_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), _iniFile_v2);
        }

        /// <summary>
        /// Returns the raw stored text with no existence or format check.
        /// </summary>
        public string GetStoragePath()
        {
            string dirname = IniReadWrite.IniReadValue("settings", "data_root_path", _iniFile_v2);
            return dirname;
        }

        public void SetStoragePath(string name)
        {
            IniReadWrite.IniWriteValue("settings", "data_root_path", name, _iniFile_v2);
        }

        /// <summary>
        /// Looks only in the machine-wide HKLM Run key; a per-user Run entry is not detected.
        /// </summary>
        public bool GetRunWithOS()
        {
            using (RegistryKey rkHKLM = CommonUtil.RegOpenLocalMachine())
            {
                // A null result here, meaning the key is missing or could not be opened, is
                // reported as not starting with Windows.
                RegistryKey rknRun = CommonUtil.RegOpenSubKey(rkHKLM,
                            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                if (rknRun == null)
                {
                    return false;
                }

                // Only the presence of the value name counts; the stored command line is not
                // compared with the current install path.
                string[] subkeys = rknRun.GetValueNames();
                foreach (string s in subkeys)
                {
                    if (s == "OPPO手机助手")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Enabling writes or overwrites the Run value; disabling removes it. The Run key must be
        /// opened writable for either branch to succeed.
        /// </summary>
        public void SetRunWithOS(bool enable)
        {
            using (RegistryKey rkHKLM = CommonUtil.RegOpenLocalMachine())
            {
                RegistryKey rknRun = CommonUtil.RegOpenSubKey(rkHKLM,
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                if (rknRun == null)
                {
                    return;
                }
                // Disposes the Run subkey handle once the value has been written or deleted.
                using (rknRun)
                {
                    if (enable)
                    {
                        string path = Path.Combine(_installPath, "MisaVan.exe");
                        // The executable path is quoted so an install folder with spaces stays one
                        // argument. The flags start the app without the splash screen and tag the
                        // launch as a start with the OS.
                        path = "\"" + path + "\" -screen_splash=no -open_source=with_os_start";
                        CommonUtil.RegSetValue(rknRun, "OPPO手机助手", path);
                    }
                    else
                    {
                        // The value name is searched before deleting because
                        // RegistryKey.DeleteValue(string) throws when the name does not exist.
                        string[] subkeys = rknRun.GetValueNames();
                        foreach (string s in subkeys)
                        {
                            if (s == "OPPO手机助手")
                            {
                                rknRun.DeleteValue("OPPO手机助手");
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stored names carry a "$$" marker followed by the ciphertext. Any entry without that
        /// marker, or one that fails to decrypt, returns an empty string.
        /// </summary>
        public string GetAutoLoginUserName()
        {
            string value = IniReadWrite.IniReadValue("settings", "login_username", _iniFile_v2);
            if (value != "" && value.StartsWith("$$"))
            {
                char[] pData = new char[256];
                // Removes the marker before the remaining text is handed to the native decrypt
                // call.
                value = value.Replace("$$", "");
                // The numeric argument must match the one SetAutoLoginUsername passes to
                // AlgStringEncrypt. pData receives the plaintext, and n is its character count.
                uint n = NativeMethods.AlgStringDecrypt(value, 5973, pData);
                // A zero count means failure, and counts of 256 or more do not fit the buffer;
                // both fall through to the empty result.
                if (n > 0 && n < 256)
                {
                    string name = new string(pData, 0, (int)n);
                    return name;
                }
            }

            return "";
        }

        /// <summary>
        /// A null, empty or unencryptable name clears login_username by writing an empty value.
        /// </summary>
        public void SetAutoLoginUsername(string userName)
        {
            if (userName != null && userName != "")
            {
                char[] pData = new char[256];
                // Encrypts into a fixed 256-character buffer; the returned count says how many
                // characters are valid.
                uint n = NativeMethods.AlgStringEncrypt(userName, 5973, pData);
                if (n > 0 && n < 256)
                {
                    // The "$$" prefix is what GetAutoLoginUserName checks for before decrypting.
                    StringBuilder enUserName = new StringBuilder("$$");
                    enUserName.Append(pData, 0, (int)n);
                    IniReadWrite.IniWriteValue("settings", "login_username", enUserName.ToString(), _iniFile_v2);
                    return;
                }
            }

            IniReadWrite.IniWriteValue("settings", "login_username", "", _iniFile_v2);
        }

        /// <summary>
        /// Same "$$" marker, key argument and 256-character buffer as the user name, applied to
        /// login_password.
        /// </summary>
        public string GetAutoLoginPassword()
        {
            string value = IniReadWrite.IniReadValue("settings", "login_password", _iniFile_v2);
            if (value != "" && value.StartsWith("$$"))
            {
                char[] pData = new char[256];
                value = value.Replace("$$", "");
                uint n = NativeMethods.AlgStringDecrypt(value, 5973, pData);
                if (n > 0 && n < 256)
                {
                    string name = new string(pData, 0, (int)n);
                    return name;
                }
            }

            return "";
        }

        /// <summary>
        /// A null or empty password, or a failed encryption, stores an empty value and so clears
        /// any saved password.
        /// </summary>
        public void SetAutoLoginPassword(string password)
        {
            if (password != null && password != "")
            {
                char[] pData = new char[256];
                uint n = NativeMethods.AlgStringEncrypt(password, 5973, pData);
                if (n > 0 && n < 256)
                {
                    StringBuilder enPwd = new StringBuilder("$$");
                    enPwd.Append(pData, 0, (int)n);
                    IniReadWrite.IniWriteValue("settings", "login_password", enPwd.ToString(), _iniFile_v2);
                    return;
                }
            }

            IniReadWrite.IniWriteValue("settings", "login_password", "", _iniFile_v2);
        }

        /// <summary>
        /// 最近一次读取本地文件系统特殊机型列表的时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetRecentSpecialDeviceQueryTime()
        {
            // Same ten-character date parse as the other time getters; a missing, short or
            // unparsable value gives DateTime.MinValue.
            DateTime recentTime;
            string value = IniReadWrite.IniReadValue("settings", "recent_query_special_device_time", _iniFile_v2);
            if (value.Length >= 10)
            {
                try
                {
                    recentTime = DateTime.Parse(value.Substring(0, 10));
                }
                catch (Exception e)
                {
                    recentTime = DateTime.MinValue;
                }
            }
            else
            {
                recentTime = DateTime.MinValue;
            }

            return recentTime;
        }

        /// <summary>
        /// 设置最近一次读取本地文件系统特殊机型列表的时间
        /// </summary>
        /// <param name="dt"></param>
        public void SetRecentSpecialDeviceQueryTime(DateTime dt)
        {
            IniReadWrite.IniWriteValue("settings", "recent_query_special_device_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), _iniFile_v2);
        }
        /// <summary>
        /// The driver install prompt flag follows the "1"/"0" convention; anything but "1" reads as
        /// false.
        /// </summary>
        public bool GetDriverPrompt()
        {
            string value = IniReadWrite.IniReadValue("settings", "driver_install_prompt", _iniFile_v2);
            return value == "1";
        }
        public void SetDriverPrompt(bool flag)
        {
            string value = flag ? "1" : "0";
            IniReadWrite.IniWriteValue("settings", "driver_install_prompt", value, _iniFile_v2);
        }
        /// <summary>
        /// Stores the text as given; null or empty is passed straight to the INI writer.
        /// </summary>
        public void SetFeedbackUserName(string sName)
        {
            IniReadWrite.IniWriteValue("settings", "user_name", sName, _iniFile_v2);
        }

        public string GetFeedbackUserName()
        {
            string value = IniReadWrite.IniReadValue("settings", "user_name", _iniFile_v2);
            return value;
        }
        public void SetFeedbackContactInfo(string sContactInfo)
        {
            IniReadWrite.IniWriteValue("settings", "contact_info", sContactInfo, _iniFile_v2);
        }

        public string GetFeedbackContactInfo()
        {
            string value = IniReadWrite.IniReadValue("settings", "contact_info", _iniFile_v2);
            return value;
        }
        #region backup

        /// <summary>
        /// Returns the raw stored path; the file is not checked for existence.
        /// </summary>
        public string GetLastBackupFilePathFromIni()
        {
            string lastBackupFilePath = IniReadWrite.IniReadValue("settings", "last_backup_file_path", _iniFile_v2);
            return lastBackupFilePath;
        }

        public void SetLastBackupFilePathIntoIni(string value)
        {
            IniReadWrite.IniWriteValue("settings", "last_backup_file_path", value, _iniFile_v2);
        }

        /// <summary>
        /// 设置是否忽略应用更新提示
        /// </summary>
        /// <param name="enable"></param>
        public void SetIgnoreUpdateRemind(bool enable)
        {
            string value = enable ? "1" : "0";
            IniReadWrite.IniWriteValue("settings", "ignore_update_remind", value, _iniFile_v2);
        }

        /// <summary>
        /// 是否忽略应用更新提示
        /// </summary>
        /// <returns></returns>
        public bool GetIgnoreUpdateRemind()
        {
            string value = IniReadWrite.IniReadValue("settings", "ignore_update_remind", _iniFile_v2);
            return value == "1";
        }

        /// <summary>
        /// int.Parse rejects an empty or non-numeric entry, and the catch turns that into 0. For
        /// example, "5" returns 5 and "" returns 0.
        /// </summary>
        public int GetNeedUpdateCount()
        {
            string strCount = IniReadWrite.IniReadValue("settings", "need_update_count", this._iniFile_v2);
            int nCount = 0;
            try
            {
                nCount = int.Parse(strCount);
            }
            catch
            {
                return 0;
            }

            return nCount;
        }

        public void SetNeedUpdateCount(int count)
        {
            IniReadWrite.IniWriteValue("settings", "need_update_count", count.ToString(), _iniFile_v2);
        }

        /// <summary>
        /// 设置自动备份云端数据
        /// </summary>
        /// <param name="enable"></param>
        public void SetIsAutoBackup(bool enable)
        {
            string value = enable ? "1" : "0";
            IniReadWrite.IniWriteValue("settings", "auto_backup", value, _iniFile_v2);
        }

        /// <summary>
        /// 获取是否自动备份云端数据
        /// </summary>
        /// <returns></returns>
        public bool GetIsAutoBackup()
        {
            string value = IniReadWrite.IniReadValue("settings", "auto_backup", _iniFile_v2);
            return value == "1";
        }

        /// <summary>
        /// The backup time is kept as free text, so whatever format the caller passes is returned
        /// unchanged by GetLastBackupTime.
        /// </summary>
        public void SetLastBackupTime(string time)
        {
            string timeStr = time;
            IniReadWrite.IniWriteValue("settings", "last_backup_time", timeStr, _iniFile_v2);
        }

        public string GetLastBackupTime()
        {
            string lastBackupTime = IniReadWrite.IniReadValue("settings", "last_backup_time", _iniFile_v2);
            return lastBackupTime;
        }
        #endregion backup
        #region ScreenShot
        /// <summary>
        /// 记录当前截图的保存路径
        /// </summary>
        /// <param name="path"></param>
        public void SetCurScreenShotSavePath(string path)
        {
            // Stores the screenshot folder as given; GetLastScreenShotSavePath reads the same key.
            string timeStr =path;
            IniReadWrite.IniWriteValue("settings", "screen_save_path", timeStr, _iniFile_v2);
        }

        /// <summary>
        /// 获得最近一次截图的保存路径
        /// </summary>
        /// <returns></returns>
        public string GetLastScreenShotSavePath()
        {
            string lastScreenShotPath = IniReadWrite.IniReadValue("settings", "screen_save_path", _iniFile_v2);
            return lastScreenShotPath;
        }
        #endregion ScreenShot


        /// <summary>
        /// 设置关联apk文件类型
        /// </summary>
        /// <param name="enable"></param>
        public void SetIsInterrelateApk(bool enable)
        {
            // This only records the user's choice. SetApkAssociate changes the actual system
            // association, and the constructor reconciles the two on startup.
            string value = enable ? "1" : "0";
            IniReadWrite.IniWriteValue("settings", "interrelate_apk", value, _iniFile_v2);
        }

        /// <summary>
        /// 获取关联apk文件类型
        /// </summary>
        /// <returns></returns>
        public bool GetIsInterrelateApk()
        {
            string value = IniReadWrite.IniReadValue("settings", "interrelate_apk", _iniFile_v2);
            return value == "1";
        }

        /// <summary>
        /// 判断系统是否已经关联apk文件类型
        /// </summary>
        /// <returns></returns>
        public bool GetApkAssociate()
        {
            // Reflects the live system state through ApkRegistry rather than anything stored in
            // the profile.
            return ApkRegistry.IsApkFileTypeInstalled();
        }

        /// <summary>
        /// 设置关联、取消关联apk文件类型
        /// </summary>
        /// <param name="flag"></param>
        /// <returns></returns>
        public bool SetApkAssociate(bool flag)
        {
            // Acts only when the requested state differs from the current one. Already associated
            // with flag true, or not associated with flag false, returns true without touching the
            // registry.
            bool bIsApk = GetApkAssociate();
            bool bRet = false;

            if (!bIsApk)
            {
                if (flag)
                {
                    string strIconFile = Path.Combine(_installPath, "ApkUtil.ico");
                    string strOpenCmd = Path.Combine(_installPath, "ApkUtil.exe");

                    // Installation needs both the icon and the handler executable in the install
                    // folder. If either is missing, control falls past both blocks and the method
                    // still returns true.
                    if (File.Exists(strIconFile) && File.Exists(strOpenCmd))
                    {
                        try
                        {
                            bRet = ApkRegistry.InstallApkFileType(strIconFile, strOpenCmd);
                        }
                        catch
                        {
                            // An exception from the registry work is reported as false instead of
                            // being thrown.
                            return false;
                        }
                        return bRet;
                    }
                }
            }

            // Removal happens only when an association exists and false was requested; the result
            // of UninstallApkFileType is returned.
            if (bIsApk && !flag)
            {
                try
                {
                    bRet = ApkRegistry.UninstallApkFileType();
                }
                catch
                {
                    return false;
                }
                return bRet;
            }

            return true;
        }

        /// <summary>
        /// Same int.Parse convention as the update count: missing or non-numeric text returns 0.
        /// </summary>
        public int GetPopupFlag()
        {
            string strVal = IniReadWrite.IniReadValue("settings", "popup_flag", _iniFile_v2);
            int val = 0;
            try
            {
                val = int.Parse(strVal);
            }
            catch
            {
                return 0;
            }

            return val;
        }

        public void SetPopupFlag(int flag)
        {
            IniReadWrite.IniWriteValue("settings", "popup_flag", flag.ToString(), _iniFile_v2);
        }

        /// <summary>
        /// last_popup_time is read back as a date only, or DateTime.MinValue when missing or
        /// invalid.
        /// </summary>
        public DateTime GetLastPopupTimeConfig()
        {
            DateTime recentTime;
            string value = IniReadWrite.IniReadValue("settings", "last_popup_time", _iniFile_v2);
            if (value.Length >= 10)
            {
                try
                {
                    recentTime = DateTime.Parse(value.Substring(0, 10));
                }
                catch
                {
                    recentTime = DateTime.MinValue;
                }
            }
            else
            {
                recentTime = DateTime.MinValue;
            }

            return recentTime;
        }

        public void SetLastPopupTimeConfig(DateTime dt)
        {
            IniReadWrite.IniWriteValue("settings", "last_popup_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), _iniFile_v2);
        }

        /// <summary>
        /// An unset or invalid nday_popup_type reads as 0.
        /// </summary>
        public int GetNDayPopupType()
        {
            string strVal = IniReadWrite.IniReadValue("settings", "nday_popup_type", _iniFile_v2);
            int val = 0;
            try
            {
                val = int.Parse(strVal);
            }
            catch
            {
                return 0;
            }

            return val;
        }

        public void SetNDayPopupType(int flag)
        {
            IniReadWrite.IniWriteValue("settings", "nday_popup_type", flag.ToString(), _iniFile_v2);
        }

        /// <summary>
        /// Returns the raw device_prompt text, the same key GetDevicePrompt maps to an enum. A null
        /// or empty entry gives "1", which GetDevicePrompt also treats as Prompt.
        /// </summary>
        public string GetDevicePromptConfig()
        {
            string result = IniReadWrite.IniReadValue("settings", "device_prompt", _iniFile_v2);
            if (string.IsNullOrEmpty(result))
            {
                return "1";
            }

            return result;
        }

        /// <summary>
        /// Stored with seconds, but GetLastStatCompetingProducts returns only the date.
        /// </summary>
        public void SetLastStatCompetingProducts(DateTime dt)
        {
            IniReadWrite.IniWriteValue("settings", "last_statcompetingproducts_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), _iniFile_v2);
        }

        public DateTime GetLastStatCompetingProducts()
        {
            string result = IniReadWrite.IniReadValue("settings", "last_statcompetingproducts_time", _iniFile_v2);
            // A null or empty value returns MinValue before the length check, so a null entry
            // never reaches result.Length.
            if (string.IsNullOrEmpty(result))
            {
                return DateTime.MinValue;
            }

            DateTime recentTime;
            if (result.Length >= 10)
            {
                try
                {
                    recentTime = DateTime.Parse(result.Substring(0, 10));
                }
                catch (Exception e)
                {
                    recentTime = DateTime.MinValue;
                }
            }
            else
            {
                recentTime = DateTime.MinValue;
            }

            return recentTime;
        }

        /// <summary>
        /// Writes the raw string to device_prompt with no validation; values other than "0"–"3"
        /// read back through GetDevicePrompt as Prompt.
        /// </summary>
        public void SetDevicePromptConfig(string result)
        {
            IniReadWrite.IniWriteValue("settings", "device_prompt", result, _iniFile_v2);
        }

        /// <summary>
        /// Reads the same device_prompt_time key as GetRecentPromptAfter7DaysTime, with identical
        /// parsing.
        /// </summary>
        public DateTime GetDevicePromptTimeConfig()
        {
            DateTime recentTime;
            string value = IniReadWrite.IniReadValue("settings", "device_prompt_time", _iniFile_v2);
            if (value.Length >= 10)
            {
                try
                {
                    recentTime = DateTime.Parse(value.Substring(0, 10));
                }
                catch (Exception e)
                {
                    recentTime = DateTime.MinValue;
                }
            }
            else
            {
                recentTime = DateTime.MinValue;
            }

            return recentTime;
        }

        public void SetDevicePromptTimeConfig(DateTime dt)
        {
            IniReadWrite.IniWriteValue("settings", "device_prompt_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), _iniFile_v2);
        }

        #region 可用空间不足
        /// <summary>
        /// Writes to recentscan.ini, which is located through DirectoryService rather than
        /// _installPath or the app-data profile, so these settings are not part of the
        /// userprofile.ini migration.
        /// </summary>
        public void SetGarbageScanTimeConfig(DateTime dt)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            IniReadWrite.IniWriteValue("settings", "garbage_scan_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), path);
        }

        /// <summary>
        /// Reads garbage_scan_time from recentscan.ini and keeps only the date, falling back to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime GetGarbageScanTimeConfig()
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            string value = IniReadWrite.IniReadValue("settings", "garbage_scan_time", path);

            DateTime recentTime;
            if (value.Length >= 10)
            {
                try
                {
                    recentTime = DateTime.Parse(value.Substring(0, 10));
                }
                catch (Exception e)
                {
                    recentTime = DateTime.MinValue;
                }
            }
            else
            {
                recentTime = DateTime.MinValue;
            }

            return recentTime;
        }

        /// <summary>
        /// Saves all five garbage-popup fields to recentscan.ini, one write per key.
        /// </summary>
        public void SetGarbageConfig(GarbageConfigInfo gci)
        {
            SetAutoUpdateConfig(gci.IsAutoUpdate);
            SetNday_nonscan_thresholdConfig(gci.PopupDaysThreshHold);
            SetInsufficient_available_thresholdConfig(gci.PopupSpace);
            SetPopup_placeConfig(gci.PopupPosition);
            SetNdayNonscanPopupNextThresholdConfig(gci.ScanPopupDaysNext);
        }

        /// <summary>
        /// Rebuilds the settings from recentscan.ini, with a default for each field that is missing
        /// or invalid: 3 days, 40 for the space threshold, RightTop position, auto update off and 3
        /// for the next threshold.
        /// </summary>
        public GarbageConfigInfo GetGarbageConfig()
        {
            GarbageConfigInfo gci = new GarbageConfigInfo()
            {
                PopupDaysThreshHold = this.Getnday_nonscan_thresholdConfig(),
                PopupSpace = this.GetInsufficient_available_thresholdConfig(),
                PopupPosition = GetPopup_placeConfig(),
                IsAutoUpdate = GetAutoUpdateConfig(),
                ScanPopupDaysNext = GetNonscanPopupNextThresholdConfig()
            };
            return gci;
        }

        /// <summary>
        /// The int is written as decimal text so Convert.ToInt32 can read it back.
        /// </summary>
        private void SetNday_nonscan_thresholdConfig(int nday_nonscan_threshold)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            IniReadWrite.IniWriteValue("settings", "nday_nonscan_threshold", nday_nonscan_threshold.ToString(), path);
        }

        private int Getnday_nonscan_thresholdConfig()
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            string value = IniReadWrite.IniReadValue("settings", "nday_nonscan_threshold", path);

            int result;
            if (value.Length >= 0)
            {
                try
                {
                    // Convert.ToInt32 throws on empty or non-numeric text, which routes such
                    // values to the default.
                    result = Convert.ToInt32(value);
                }
                catch (Exception e)
                {
                    // Default day threshold used when the stored text cannot be converted.
                    result = 3;
                }
            }
            else
            {
                result = 3;
            }

            return result;
        }

        private void SetNdayNonscanPopupNextThresholdConfig(int nday_nonscan_threshold)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            IniReadWrite.IniWriteValue("settings", "nday_nonscan_popup_next_threshold", nday_nonscan_threshold.ToString(), path);
        }

        /// <summary>
        /// Same parsing and default of 3 as Getnday_nonscan_thresholdConfig, applied to
        /// nday_nonscan_popup_next_threshold.
        /// </summary>
        private int GetNonscanPopupNextThresholdConfig()
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            string value = IniReadWrite.IniReadValue("settings", "nday_nonscan_popup_next_threshold", path);

            int result;
            if (value.Length >= 0)
            {
                try
                {
                    result = Convert.ToInt32(value);
                }
                catch (Exception e)
                {
                    result = 3;
                }
            }
            else
            {
                result = 3;
            }

            return result;
        }

        private void SetInsufficient_available_thresholdConfig(int insufficient_available_threshold)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            IniReadWrite.IniWriteValue("settings", "insufficient_available_threshold", insufficient_available_threshold.ToString(), path);
        }

        /// <summary>
        /// Reads insufficient_available_threshold from recentscan.ini as an int.
        /// </summary>
        private int GetInsufficient_available_thresholdConfig()
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            string value = IniReadWrite.IniReadValue("settings", "insufficient_available_threshold", path);

            int result;
            if (value.Length >= 0)
            {
                try
                {
                    result = Convert.ToInt32(value);
                }
                catch (Exception e)
                {
                    // Default available-space threshold used when the stored text cannot be
                    // converted.
                    result = 40;
                }
            }
            else
            {
                result = 40;
            }

            return result;
        }

        private void SetPopup_placeConfig(PopupPosistionType ppt)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            // The enum is stored by its name, which GetPopup_placeConfig parses back.
            IniReadWrite.IniWriteValue("settings", "popup_place", ppt.ToString(), path);
        }

        private PopupPosistionType GetPopup_placeConfig()
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            string value = IniReadWrite.IniReadValue("settings", "popup_place", path);

            PopupPosistionType result;
            if (value.Length >= 0)
            {
                try
                {
                    // Parsing ignores case and also accepts a numeric string. Empty or unknown
                    // text throws and falls back to RightTop.
                    result = (PopupPosistionType)Enum.Parse(typeof(PopupPosistionType), value, true);
                }
                catch (Exception e)
                {
                    result = PopupPosistionType.RightTop;
                }
            }
            else
            {
                result = PopupPosistionType.RightTop;
            }

            return result;
        }

        private void SetAutoUpdateConfig(bool IsAutoUpdate)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            // bool.ToString writes "True" or "False", which Convert.ToBoolean reads back.
            IniReadWrite.IniWriteValue("settings", "is_autoupdate", IsAutoUpdate.ToString(), path);
        }

        private bool GetAutoUpdateConfig()
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            string value = IniReadWrite.IniReadValue("settings", "is_autoupdate", path);

            bool result;
            if (value.Length >= 0)
            {
                try
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case; empty or other text
                    // throws and gives false.
                    result = Convert.ToBoolean(value);
                }
                catch (Exception e)
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }

            return result;
        }
        #endregion

        #region 垃圾扫描配置
        //增加记录弹窗时间
        public void SetGarbageRequestTimeConfig(DateTime dt)
        {
            // Records the garbage popup time in recentscan.ini with seconds; the getter keeps only
            // the date.
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            IniReadWrite.IniWriteValue("settings", "garbage_request_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), path);
        }

        /// <summary>
        /// Missing, short or unparsable values give DateTime.MinValue.
        /// </summary>
        public DateTime GetGarbageRequestTimeConfig()
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");            
            string value = IniReadWrite.IniReadValue("settings", "garbage_request_time", path);

            DateTime recentTime;
            if (value.Length >= 10)
            {
                try
                {
                    recentTime = DateTime.Parse(value.Substring(0, 10));
                }
                catch (Exception e)
                {
                    recentTime = DateTime.MinValue;
                }
            }
            else
            {
                recentTime = DateTime.MinValue;
            }

            return recentTime;
        }

        /// <summary>
        /// 一个手机最后一次是否弹出过升级强提示
        /// </summary>
        /// <param name="imei"></param>
        /// <returns></returns>
        public DateTime GetOnePhoneRecentUpgradePopupTime(string imei)
        {
            // Stays DateTime.MinValue unless a valid date is read, so an unknown phone counts as
            // never having been prompted.
            DateTime dt = DateTime.MinValue;
            // The IMEI is used as the INI section name, so an empty one has no section to read.
            if (string.IsNullOrEmpty(imei))
            {
                return dt;
            }

            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            // Each phone gets its own section keyed by IMEI, holding one recent_upgrade_popup_time
            // entry.
            string value = IniReadWrite.IniReadValue(imei, "recent_upgrade_popup_time", path);

            if (value.Length >= 10)
            {
                try
                {
                    dt = DateTime.Parse(value.Substring(0, 10));
                }
                catch
                {
                    // 解析异常，无视
                }
            }

            return dt;
        }

        /// <summary>
        /// Writes to the phone's own section in recentscan.ini; a null or empty IMEI is ignored.
        /// </summary>
        public void SetOnePhoneRecentUpgradePopupTime(string imei, DateTime dt)
        {
            if (string.IsNullOrEmpty(imei))
            {
                return;
            }

            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            IniReadWrite.IniWriteValue(imei, "recent_upgrade_popup_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), path);
        }

        /// <summary>
        /// Starts at DateTime.MinValue, and a parse failure leaves it there.
        /// </summary>
        public DateTime GetRecentUpdateMemoryCleanConfigTime()
        {
            DateTime dt = DateTime.MinValue;
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            string value = IniReadWrite.IniReadValue("settings", "recent_update_memory_clean_config_time", path);

            if (value.Length >= 10)
            {
                try
                {
                    dt = DateTime.Parse(value.Substring(0, 10));
                }
                catch
                {
                    // 解析异常，无视
                }
            }

            return dt;
        }

        public void SetRecentUpdateMemoryCleanConfigTime(DateTime dt)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            IniReadWrite.IniWriteValue("settings", "recent_update_memory_clean_config_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), path);
        }

        /// <summary>
        /// Same date-only parsing with a DateTime.MinValue default, for the autorun cleanup config
        /// time.
        /// </summary>
        public DateTime GetRecentUpdateAutorunCleanConfigTime()
        {
            DateTime dt = DateTime.MinValue;
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            string value = IniReadWrite.IniReadValue("settings", "recent_update_autorun_clean_config_time", path);

            if (value.Length >= 10)
            {
                try
                {
                    dt = DateTime.Parse(value.Substring(0, 10));
                }
                catch
                {
                    // 解析异常，无视
                }
            }

            return dt;
        }

        public void SetRecentUpdateAutorunCleanConfigTime(DateTime dt)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            IniReadWrite.IniWriteValue("settings", "recent_update_autorun_clean_config_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), path);
        }

        /// <summary>
        /// Stored in recentscan.ini with seconds; GetNoscanPopupCancelTime returns only the date.
        /// </summary>
        public void SetNoscanPopupCancelTime(DateTime dt)
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            IniReadWrite.IniWriteValue("settings", "noscan_popup_cancel_time", dt.ToString("yyyy-MM-dd HH:mm:ss"), path);
        }

        /// <summary>
        /// Missing or unparsable values keep the DateTime.MinValue default.
        /// </summary>
        public DateTime GetNoscanPopupCancelTime()
        {
            string mainpath = DirectoryService.GetInstalledPath();
            string path = System.IO.Path.Combine(mainpath, "recentscan.ini");
            string value = IniReadWrite.IniReadValue("settings", "noscan_popup_cancel_time", path);

            DateTime dt = DateTime.MinValue;
            if (value.Length >= 10)
            {
                try
                {
                    dt = DateTime.Parse(value.Substring(0, 10));
                }
                catch
                {
                    // 解析异常，无视
                }
            }

            return dt;
        }
        #endregion


        /// <summary>
        /// Gets the last popupweb request time.
        /// </summary>
        /// <returns>The last popupweb request time.</returns>
        public DateTime GetPopupWebRequestTime()
        {
            // Unlike the garbage timers, this value lives in the app-data userprofile.ini; it is
            // read back as a date only.
            DateTime recentTime;
            string value = IniReadWrite.IniReadValue("settings", "last_popup_web_request_time", _iniFile_v2);
            if (value.Length >= 10)
            {
                try
                {
                    recentTime = DateTime.Parse(value.Substring(0, 10));
                }
                catch (Exception e)
                {
                    // Exception like DateTime.Parse(string s), input bad data
                    recentTime = DateTime.MinValue;
                }
            }
            else
            {
                recentTime = DateTime.MinValue;
            }

            return recentTime;
        }

        /// <summary>
        /// Sets the last popupweb request time.
        /// </summary>
        /// <param name="dt">Dt.</param>
        public void SetPopupWebRequestTime(DateTime dt)
        {
            // Uses the same timestamp format as the other setters, so the getter's ten-character
            // prefix is the date.
            IniReadWrite.IniWriteValue("settings", "last_popup_web_request_time",
                dt.ToString("yyyy-MM-dd HH:mm:ss"), _iniFile_v2);
        }

        /// <summary>
        /// Missing or non-numeric popupFrequency reads as 0.
        /// </summary>
        public int GetPopupFrequency()
        {
            string strVal = IniReadWrite.IniReadValue("settings", "popupFrequency", _iniFile_v2);
            int val = 0;
            try
            {
                val = int.Parse(strVal);
            }
            catch
            {
                return 0;
            }

            return val;
        }

        public void SetPopupFrequency(int value)
        {
            IniReadWrite.IniWriteValue("settings", "popupFrequency", value.ToString(), this._iniFile_v2);
        }

        /// <summary>
        /// Missing or non-numeric popupNecessaryCondition reads as 0.
        /// </summary>
        public int GetPopupNecessaryCondition()
        {
            string strVal = IniReadWrite.IniReadValue("settings", "popupNecessaryCondition", _iniFile_v2);
            int val = 0;
            try
            {
                val = int.Parse(strVal);
            }
            catch
            {
                return 0;
            }

            return val;
        }

        public void SetPopupNecessaryCondition(int value)
        {
            IniReadWrite.IniWriteValue("settings", "popupNecessaryCondition", value.ToString(), _iniFile_v2);
        }

        /// <summary>
        /// Missing or non-numeric popupSdSpare reads as 0.
        /// </summary>
        public int GetPopupSdSpare()
        {
            string strVal = IniReadWrite.IniReadValue("settings", "popupSdSpare", _iniFile_v2);
            int val = 0;
            try
            {
                val = int.Parse(strVal);
            }
            catch
            {
                return 0;
            }

            return val;
        }

        public void SetPopupSdSpare(int value)
        {
            IniReadWrite.IniWriteValue("settings", "popupSdSpare", value.ToString(), _iniFile_v2);
        }

        /// <summary>
        /// Missing or non-numeric popupMemorySpare reads as 0.
        /// </summary>
        public int GetPopupMemorySpare()
        {
            string strVal = IniReadWrite.IniReadValue("settings", "popupMemorySpare", _iniFile_v2);
            int val = 0;
            try
            {
                val = int.Parse(strVal);
            }
            catch
            {
                return 0;
            }

            return val;
        }

        public void SetPopupMemorySpare(int value)
        {
            IniReadWrite.IniWriteValue("settings", "popupMemorySpare", value.ToString(), _iniFile_v2);
        }

        /// <summary>
        /// Install folder given to the constructor; used for the legacy profile copy, the Run
        /// command and the .apk icon and handler files.
        /// </summary>
        private string _installPath;
        /// <summary>
        /// App-data folder given to the constructor; it holds userprofile.ini.
        /// </summary>
        private string _appDataPath;
        /// <summary>
        /// Full path of the app-data userprofile.ini, the target of every accessor that does not
        /// use recentscan.ini or the registry.
        /// </summary>
        private string _iniFile_v2;
    }
}
