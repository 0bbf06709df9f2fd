/*
 * Reads and writes device lists kept in deviceprofile.ini under the program's app-data folder: a
 * count plus one-based numbered IDs for Android targets and for ODB devices, and an OPhone PID
 * prefix. The constructor first refreshes that file from a copy in the install folder, or failing
 * that from the current directory. All accessors then go through the inherited IniReadValue and
 * IniWriteValue on the same path. Getters swallow errors and fall back to 0, null or an empty
 * string, while setters report failure only as a false return.
 */
using System;
using System.IO;
using Elvidor.Directory;

namespace Elvidor.Config
{
    class DeviceProfile : IniReadWrite
    {

        /// <summary>
        /// Full path of the app-data INI file, fixed in the constructor and exposed as
        /// DeviceCachePath.
        /// </summary>
        private string _iniFile_v3;

        public string DeviceCachePath
        {
            get { return _iniFile_v3; }
        }

        public DeviceProfile()
        {
            IDirectoryService iD = ModuleInterface.DirectoryService;
            string programAppDataPath = iD.GetProgramAppDataPath();
            _iniFile_v3 = Path.Combine(programAppDataPath, "deviceprofile.ini");

            // 复制安装路径中的ini
            string installPath = iD.GetInstalledPath();
            // The install folder's copy wins over any existing app-data file. The target is
            // deleted first because File.Copy without overwrite throws when the target exists. The
            // current directory is tried only when no install copy exists. Any IO error is
            // swallowed, which can leave the app-data file unchanged or already deleted.
            if (!string.IsNullOrEmpty(installPath))
            {
                try
                {
                    string tempIniF3 = Path.Combine(installPath, "deviceprofile.ini");
                    if (File.Exists(tempIniF3))
                    {
                        if (File.Exists(_iniFile_v3))
                        {
                            File.Delete(_iniFile_v3);
                        }
                        File.Copy(tempIniF3, _iniFile_v3);
                    }
                    else
                    {
                        string currentPath = Environment.CurrentDirectory;
                        if (!string.IsNullOrEmpty(currentPath))
                        {
                            currentPath = Path.Combine(currentPath, "deviceprofile.ini");
                            if (File.Exists(currentPath))
                            {
                                if (File.Exists(_iniFile_v3))
                                {
                                    File.Delete(_iniFile_v3);
                                }
                                File.Copy(currentPath, _iniFile_v3);
                            }
                        }

                    }

                }
                catch
                {
                }
            }

            
        }

        #region Device_ID配置文件相关

        /// <summary>
        /// 获取android手机device_id数量
        /// </summary>
        /// <returns></returns>
        public int GetDeviceTargetIdCount()
        {
            // A missing key has no default in IniReadWrite, so the read yields an empty string,
            // int.Parse throws and the count stays 0. A non-numeric value ends the same way.
            int count = 0;
            try
            {
                string countStr = IniReadWrite.IniReadValue("device_info", "num", _iniFile_v3);
                count = int.Parse(countStr);
            }
            catch (Exception)
            {
            }

            return count;
        }

        public bool SetDeviceTargetIdCount(int count)
        {
            string countStr = count.ToString();
            // The result only reflects whether IniWriteValue threw.
            try
            {
                IniReadWrite.IniWriteValue("device_info", "num", countStr, _iniFile_v3);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// 取得android设备的device_id,index:0~size-1
        /// 比如：target_id1, target_id2, ...
        /// </summary>
        /// <returns>device_id</returns>
        public string GetDeviceTargetId(int index)
        {
            // Callers pass zero-based indexes but the keys are one-based: index 0 reads
            // target_id1, and index 2 reads target_id3.
            index++;
            string key = string.Format("target_id" + index);
            // Stays null only if the read throws; an absent key returns an empty string.
            string deviceId = null;
            try
            {
                deviceId = IniReadWrite.IniReadValue("device_info", key, _iniFile_v3);
            }
            catch (Exception)
            {
            }

            return deviceId;
        }


        public bool SetDeviceTargetId(int index, string id)
        {
            // Uses the same one-based mapping as the getter, so index 0 writes target_id1. The num
            // count is not updated here and has to be set separately.
            index++;
            string key = string.Format("target_id" + index);
            string value = id;
            try
            {
                IniReadWrite.IniWriteValue("device_info", key, value, _iniFile_v3);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region ODB设备使用的配置文件

        /// <summary>
        /// 取得ODB设备设备个数
        /// </summary>
        /// <returns>设备个数</returns>
        public int GetOdbDeviceIdCount()
        {
            int count = 0;
            try
            {
                // A missing or non-numeric odb_count yields 0, as with the Android count.
                string countStr = IniReadWrite.IniReadValue("odb_device", "odb_count", _iniFile_v3);
                count = int.Parse(countStr);
            }
            catch (Exception)
            {
            }

            return count;
        }

        public bool SetOdbDeviceIdCount(int count)
        {
            string countStr = count.ToString();
            try
            {
                IniReadWrite.IniWriteValue("odb_device", "odb_count", countStr, _iniFile_v3);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取Odb设备的PID，index:0~size-1
        /// 比如: odb_pid1, odb_pid2, ...
        /// </summary>
        /// <returns>设备的PID</returns>
        public string GetOdbDeviceId(int index)
        {
            // Index 0 maps to odb_pid1 in the odb_device section.
            index++;
            string key = string.Format("odb_pid" + index);
            string pid = null;
            try
            {
                pid = IniReadWrite.IniReadValue("odb_device", key, _iniFile_v3);
            }
            catch (Exception)
            {
            }

            return pid;
        }


        public bool SetOdbDeviceId(int index, string id)
        {
            // Writes odb_pid(index+1). The odb_count value is left to SetOdbDeviceIdCount.
            index++;
            string key = string.Format("odb_pid" + index);
            string value = id;
            try
            {
                IniReadWrite.IniWriteValue("odb_device", key, value, _iniFile_v3);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region OPhone设备

        /// <summary>
        /// 取得OPhone设备PID前缀
        /// </summary>
        /// <returns>PID前缀</returns>
        public string GetPrefixPidOPhone()
        {
            // An absent prefix_pid has no default, so this returns an empty string rather than
            // null.
            string prefix = "";
            try
            {
                prefix = IniReadWrite.IniReadValue("phone_pid", "prefix_pid", _iniFile_v3);
            }
            catch (Exception)
            {
            }

            return prefix;
        }

        public bool SetPrefixPidOPhone(string value)
        {
            try
            {
                IniReadWrite.IniWriteValue("phone_pid", "prefix_pid", value, _iniFile_v3);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        #endregion
    }
}
