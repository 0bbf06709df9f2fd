/*
 * Wraps SetupAPI and configuration-manager calls for one device, identified by a
 * device-information-set handle plus an SP_DEVINFO_DATA record, and also offers static helpers
 * that need no instance. Instance methods read registry properties, IDs, the parent ID and the
 * interface path through those two fields, which the constructors or the locked properties set.
 * GetDevicePath and the second GetDeviceInstanceIdString overload take the handle and record as
 * arguments instead. The static helpers poll for pending install events, read a devnode status,
 * and copy or install a driver INF found under the Program Files root. WinDeviceBase supplies the
 * buffer size and the wait and result codes these methods compare against.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.IO;
using log4net;

namespace Elvidor.DeviceMonitor.Internal
{
    /// <summary>
    /// The set handle is only stored here, never created or destroyed, so whoever obtained it must
    /// keep it valid while this instance is used.
    /// </summary>
    class WinDevice
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public WinDevice()
        {
            // An empty instance starts with a zero handle, so the property readers have no device
            // set to query until DeviceInfoSets is assigned.
            _deviceInfoSet = IntPtr.Zero;
            _deviceInfoData = new NativeMethods.SP_DEVINFO_DATA();
            // SetupAPI checks cbSize against the structure's size before accepting the record, so
            // it is filled in before the record is passed anywhere.
            _deviceInfoData.cbSize = Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_DATA));

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="devInfoSet">句柄</param>
        /// <param name="devInfoData">设备数据</param>
        public WinDevice(IntPtr devInfoSet, NativeMethods.SP_DEVINFO_DATA devInfoData)
        {
            // The record is taken as given, so the caller must already have set its cbSize.
            _deviceInfoSet = devInfoSet;
            _deviceInfoData = devInfoData;
        }

        /// <summary>
        /// 检查正在处理的安装事件是否结束，如果结束就返回调用线程
        /// </summary>
        /// <param name="timeout">Specifies the time-out value, in milliseconds. The function returns if the interval elapses, even if the conditions specified by hEvent have not been met. 
        ///                       If the value of timeout is zero, the function tests the object's state and returns immediately. If the value is INFINITE, the function's time-out interval never elapses.</param>
        /// <returns></returns>
        public static bool WaitNoPendingInstallEvents(uint timeout)
        {          
            //CMP_WaitNoPendingInstallEvents函数根据DeviceInstall事件的状态返回一个值，返回值说明：
            //0：如果当前没有DeviceInstall事件发起或者处于未决状态
            //1：DeviceInstall事件处于未决状态
            //258：教程未决状态并且等待超时(doesn’t is placed in a signaled state)
            //0xFFFFFFFF：如果这个函数失败了
            uint uErrorCode = 0;
            // Blocks for up to timeout milliseconds: WinDeviceBase.WAIT_EVENT_TIMEOUT waits at
            // most two minutes, while INFINITE waits with no limit.
            uErrorCode = NativeMethods.CMP_WaitNoPendingInstallEvents(timeout);
            // Only WAIT_FAILED and WAIT_TIMEOUT give false; WAIT_OBJECT_0 and any other code, such
            // as 1, reach the final true.
            if (uErrorCode == WinDeviceBase.WAIT_OBJECT_0)
            {
                return true;
            }
            if (uErrorCode == WinDeviceBase.WAIT_FAILED)
            {
                return false;
            }
            
            if (uErrorCode == WinDeviceBase.WAIT_TIMEOUT)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 检查是否正在处理一个驱动安装事件
        /// </summary>
        /// <returns></returns>
        public static bool IsDeviceInstallInProgress()
        {
            //CMP_WaitNoPendingInstallEvents函数根据DeviceInstall事件的状态返回一个值，返回值说明：
            //0：如果当前没有DeviceInstall事件发起或者处于未决状态
            //1：DeviceInstall事件处于未决状态
            //258：教程未决状态并且等待超时(doesn’t is placed in a signaled state)
            //0xFFFFFFFF：如果这个函数失败了

            uint uErrorCode = 0;
            // A zero timeout tests the state and returns at once, so this check never blocks.
            uErrorCode = NativeMethods.CMP_WaitNoPendingInstallEvents(0);
            // Any code other than WAIT_OBJECT_0, including WAIT_TIMEOUT and WAIT_FAILED, is
            // reported as an install in progress, so a failed query reads as busy.
            if (uErrorCode != WinDeviceBase.WAIT_OBJECT_0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取指定设备节点状态
        /// </summary>
        /// <param name="devInfoData">设备数据</param>
        /// <param name="status">返回值，返回设备节点状态</param>
        /// <param name="problemNumber">返回值，返回设备节点状态数值</param>
        /// <returns></returns>
        public static uint GetDeviceNodeStatus(NativeMethods.SP_DEVINFO_DATA devInfoData, ref uint status, ref uint problemNumber)
        {
            // Locals receive the outputs, and the ref parameters are written once after the call
            // whether or not it succeeded; if the call writes nothing, the caller gets zeros.
            uint Status = 0;
            uint ProblemNumber = 0;
            uint uSuccess = 0;
            // Queries by the DevInst of the record passed in, not this instance's fields, which is
            // why the method is static. The uint result is a CR_ code; 0
            // (WinDeviceBase.CR_SUCCESS) means success.
            uSuccess = NativeMethods.CM_Get_DevNode_Status (ref Status, ref ProblemNumber, devInfoData.DevInst, 0);

            status = Status;
            problemNumber = ProblemNumber;
            return uSuccess;
           
        }

        /// <summary>
        /// 复制oem.inf文件到系统INF目录下
        /// </summary>
        /// <param name="isOdb">是否是ODB设备 True:ODB,False:非ODB设备</param>
        /// <returns>返回值: 0：成功，-1：无法找到inf包，其他值：GetLastWin32Error返回的错误码</returns>
        public static int CopyOemInfToSystem(bool isOdb)
        {
            //拷贝INF文档符合两个条件：
            //1.驱动包在环境变量指定的路径下
            //2.必须具有管理员权限
            string strPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // On a 64-bit OS the last six characters are cut off, turning for example "C:\Program
            // Files (x86)" into "C:\Program Files". The search below then runs under the native
            // Program Files root.
            if (Environment.Is64BitOperatingSystem)
            {
                strPath = strPath.Substring(0, strPath.Length - 6);
            }


            // isOdb selects odb_winusb.inf, otherwise android_winusb.inf. Each is looked for first
            // in a primary vendor folder and then in a fallback folder. If neither exists the
            // method returns -1 before calling SetupAPI.
            string strInfFullPath = null;
            if (isOdb)
            {
                strInfFullPath = Path.Combine(strPath, @"LANBETEC\OdbDriver\Driver\odb_winusb.inf");
                if (File.Exists(strInfFullPath) == false)
                {
                    strInfFullPath = Path.Combine(strPath, @"ColorOS\USB Driver\Google\Driver\odb_winusb.inf");
                    if (File.Exists(strInfFullPath) == false)
                    {
                        return -1;
                    }
                }
            }
            else
            {
                strInfFullPath = Path.Combine(strPath, @"LANBETEC\OdbDriver\Driver\android_winusb.inf");
                if (File.Exists(strInfFullPath) == false)
                {
                    strInfFullPath = Path.Combine(strPath, @"ColorOS\USB Driver\Google\Driver\android_winusb.inf");
                    if (File.Exists(strInfFullPath) == false)
                    {
                        return -1;
                    }
                }
            }
            
            //拷贝Oem.inf到系统目录下
            int BUFFER_SIZE = WinDeviceBase.BUFFER_SIZE;
            int iBufferSize = 0;
            string szPath = "";
            string pComponentName = "";

            bool bRes = false;
            try
            {
                // SPOST_PATH records the INF's source as a plain path. SP_COPY_NEWER keeps an
                // existing OEM copy from being replaced by an older one.
                bRes = NativeMethods.SetupCopyOEMInf(strInfFullPath, "", NativeMethods.OemSourceMediaType.SPOST_PATH, NativeMethods.OemCopyStyle.SP_COPY_NEWER, out szPath, BUFFER_SIZE, ref iBufferSize, out pComponentName);
            }
            catch (Exception)
            {
                // An exception from the native call is treated like an API failure, so the caller
                // gets the last Win32 error code rather than an exception.
                bRes = false;
            }


            // Callers must tell apart three outcomes: 0 for copied, -1 for no INF found, and any
            // other value as a Win32 error code.
            if (bRes){
                return 0;
            }else{
                //检查错误码
                int iErrorCode = -3;
                iErrorCode = Marshal.GetLastWin32Error();
                
                return iErrorCode;
            }
        }

        /// <summary>
        /// 获取描述设备的字符串（厂商）
        /// </summary>
        /// <param name="szBuffer">设备描述字符串</param>
        /// <param name="BufferSize">缓冲区大小</param>
        /// <returns></returns>
        public bool GetDeviceManufacturerString(StringBuilder szBuffer, uint BufferSize)
        {
           
            //返回值表明SetupDiGetDeviceRegistryProperty的是否成功完成

            bool bRes = false;//调用SetupDiGetDeviceRegistryProperty同时需要知到输出的缓冲区大小，所以至少要进行2次SetupDiGetDeviceRegistryProperty才可以读到属性值
            // Only one call is made. The caller's BufferSize sizes the byte array, and the same
            // variable then receives the size the API reports.
            byte[] buff = new byte[BufferSize];
            UInt32 dwRegType;//输出的注册表值的类型
            // BufferSize is passed in as the buffer length and out as the required size, so after
            // a success it holds the number of bytes written.
            bRes = NativeMethods.SetupDiGetDeviceRegistryProperty(this._deviceInfoSet, ref this._deviceInfoData, NativeMethods.SPDRP_MFG, out dwRegType, buff, BufferSize, out BufferSize);
            if (!bRes)
            {
                // Failure clears the builder, while success appends, so text already in the
                // builder is kept.
                szBuffer.Clear();
            }
            else
            {
                // The property is UTF-16, so a terminating null is two zero bytes, and dropping
                // them keeps the appended text free of a trailing '\0'. For example, "USB" comes
                // back as 8 bytes, is trimmed to 6 and decodes to 3 characters.
                if ((BufferSize > 0) && (buff[BufferSize - 1] == '\0') && (buff[BufferSize - 2] == '\0'))
                {
                    BufferSize = BufferSize - 2; //去除末尾'\0'
                }

                // UnicodeEncoding is little-endian UTF-16, which matches the wide-character
                // registry data.
                Encoding ustr = new UnicodeEncoding();
                szBuffer.Append(ustr.GetString(buff, 0, (int)BufferSize));
                bRes = true;
            }
            return bRes;
        }

        /// <summary>
        /// 获取设备类型（厂商）
        /// </summary>
        /// <param name="szBuffer">设备描述字符串</param>
        /// <param name="BufferSize">缓冲区大小</param>
        /// <returns></returns>
        public bool GetDeviceTypeString(StringBuilder szBuffer, uint BufferSize)
        {
            //返回值表明SetupDiGetDeviceRegistryProperty的是否成功完成

            UInt32 dwRegType;//输出的注册表值的类型
            UInt32 dwBuffSize = 0;
            UInt32 dwLength = 512;

            bool bRes = false;//调用SetupDiGetDeviceRegistryProperty同时需要知到输出的缓冲区大小，所以至少要进行2次SetupDiGetDeviceRegistryProperty才可以读到属性值
            // This first call passes a null buffer only to learn the needed size in dwBuffSize.
            // Its return value is ignored because it is expected to fail for lack of space.
            NativeMethods.SetupDiGetDeviceRegistryProperty(_deviceInfoSet, ref _deviceInfoData, NativeMethods.SPDRP_CLASS, out dwRegType, null, 0, out dwBuffSize); //get the buffer size

            // If no size was reported, bRes stays false and szBuffer is left untouched rather than
            // cleared.
            if (dwBuffSize > 0)
            {
                
                byte[] buff = new byte[dwBuffSize];
                buff.Initialize();
                // The second call reads into an array of exactly the reported size, and dwLength
                // then holds the bytes written.
                bRes = NativeMethods.SetupDiGetDeviceRegistryProperty(_deviceInfoSet, ref _deviceInfoData, NativeMethods.SPDRP_CLASS, out dwRegType, buff, dwBuffSize, out dwLength);
                if (!bRes)
                {
                    szBuffer.Clear();
                }
                else
                {
                    // The same trim as for the manufacturer applies: a 5-character class name
                    // arrives as 12 bytes and is decoded from the first 10.
                    if ((dwLength > 0) && (buff[dwLength - 1] == '\0') && (buff[dwLength - 2] == '\0'))
                    {
                        dwLength = dwLength - 2; //去除末尾'\0'
                    }

                    Encoding ustr = new UnicodeEncoding();
                    szBuffer.Append(ustr.GetString(buff, 0, (int)dwLength));
                }
            }
            
            return bRes;
        }

        /// <summary>
        /// 获取描述设备的字符串（设备ID）
        /// </summary>
        /// <param name="szBuffer">设备ID字符串</param>
        /// <param name="BufferSize">缓冲区大小</param>
        /// <returns></returns>
        public bool GetDeviceIdString(StringBuilder szBuffer, uint BufferSize)
        {
            
            //返回值表明SetupDiGetDeviceRegistryProperty的是否成功完成

            UInt32 dwRegType;//输出的注册表值的类型
            bool bRes = false;//调用SetupDiGetDeviceRegistryProperty同时需要知到输出的缓冲区大小，所以至少要进行2次SetupDiGetDeviceRegistryProperty才可以读到属性值
            byte[] buff = new byte[BufferSize];
            // SPDRP_HARDWAREID returns a list of null-separated strings ended by an extra null,
            // and only the final two bytes are trimmed. For example, "A\0B\0\0" arrives as 10
            // bytes, is cut to 8 and appends "A\0B\0", so separators and one trailing null stay in
            // the text.
            bRes = NativeMethods.SetupDiGetDeviceRegistryProperty(_deviceInfoSet, ref _deviceInfoData, NativeMethods.SPDRP_HARDWAREID, out dwRegType, buff, BufferSize, out BufferSize);

            if (!bRes)
            {
                szBuffer = null;
            }
            else
            {
                if ((BufferSize > 0) && (buff[BufferSize - 1] == '\0') && (buff[BufferSize - 2] == '\0'))
                {
                    BufferSize = BufferSize - 2; //去除末尾'\0'
                }
                Encoding ustr = new UnicodeEncoding();
                szBuffer.Append(ustr.GetString(buff, 0, (int)BufferSize));
            }

            return bRes;
        }

        /// <summary>
        /// 获取描述设备的字符串（设备实例ID）
        /// </summary>
        /// <param name="szBuffer">设备ID字符串</param>
        /// <param name="BufferSize">缓冲区大小</param>
        /// <returns></returns>
        public bool GetDeviceInstanceIdString(StringBuilder szBuffer, int BufferSize)
        {
            
            //返回值表明SetupDiGetDeviceRegistryProperty的是否成功完成

            int iRequiredSize = 0;//输出参数，返回需要缓冲区的实际大小
            bool bRes = false;
            // The API fills the builder in place. BufferSize is its capacity in characters, and
            // iRequiredSize reports how many characters were needed including the terminator.
            bRes = NativeMethods.SetupDiGetDeviceInstanceId(_deviceInfoSet, ref _deviceInfoData, szBuffer, BufferSize, out iRequiredSize);
            if (!bRes)
            {
                // On failure, for example when the capacity is too small, the builder is cleared
                // so callers see an empty string.
                szBuffer.Clear();
            }

            return bRes;

        }

        /// <summary>
        /// 获取描述设备的字符串（兼容ID）
        /// </summary>
        /// <param name="szBuffer">设备ID字符串</param>
        /// <param name="BufferSize">缓冲区大小</param>
        /// <returns></returns>
        public bool GetDeviceCompatibleIdString(StringBuilder szBuffer, uint BufferSize)
        {
            
            //返回值表明SetupDiGetDeviceRegistryProperty的是否成功完成

            UInt32 dwRegType;//输出的注册表值的类型
            UInt32 dwLength = 0;
            bool bRes = false;//调用SetupDiGetDeviceRegistryProperty同时需要知到输出的缓冲区大小，所以至少要进行2次SetupDiGetDeviceRegistryProperty才可以读到属性值

            byte[] buff = new byte[BufferSize];
            // Unlike GetDeviceIdString, the reported size goes to dwLength, so BufferSize stays
            // the array length. The same two-byte trim follows, so separators between compatible
            // IDs remain as '\0'.
            bRes = NativeMethods.SetupDiGetDeviceRegistryProperty(_deviceInfoSet, ref _deviceInfoData, NativeMethods.SPDRP_COMPATIBLEIDS, out dwRegType, buff, BufferSize,out dwLength);
            if (!bRes)
            {
                szBuffer.Clear();
            }
            else
            {
                if ((dwLength > 0) && (buff[dwLength - 1] == '\0') && (buff[dwLength - 2] == '\0'))
                {
                    dwLength = dwLength - 2; //去除末尾'\0'
                }
                Encoding ustr = new UnicodeEncoding();
                szBuffer.Append(ustr.GetString(buff, 0, (int)dwLength));

            }
            return bRes;
        }

        /// <summary>
        /// 获取父设备实例ID
        /// </summary>
        /// <param name="szBuffer">父设备实例ID</param>
        /// <returns></returns>
        public bool GetDeviceParentInstanceId(ref string szBuffer)
        {
            int iRes = -1;
            uint uDevParent = 0;
            // Gets the parent devnode from this device's DevInst, and only CR_SUCCESS leads on to
            // reading the parent's ID.
            iRes = NativeMethods.CM_Get_Parent(out uDevParent, _deviceInfoData.DevInst, 0);
            if (WinDeviceBase.CR_SUCCESS == iRes)
            {
                int szDevId = WinDeviceBase.BUFFER_SIZE;
                // The ID is read into unmanaged memory because CM_Get_Device_ID writes through a
                // raw pointer.
                IntPtr DevNameBuffer = Marshal.AllocHGlobal(szDevId);//分配对应尺寸的非托管内存
                NativeMethods.CM_Get_Device_ID(uDevParent, DevNameBuffer, szDevId,0);

                string strDevName;
                // The string must be copied out before FreeHGlobal releases the buffer.
                // PtrToStringAuto reads up to the first null.
                strDevName = Marshal.PtrToStringAuto(DevNameBuffer);
                Marshal.FreeHGlobal(DevNameBuffer);//释放不需要的非托管内存
                szBuffer = strDevName;
                // The true result reflects the CM_Get_Parent outcome.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 获取设备路径
        /// </summary>
        /// <param name="dDevInfo">句柄</param>
        /// <param name="dia">设备路径资料</param>
        /// <param name="szBuffer">返回值，返回设备路径</param>
        /// <returns></returns>
        public bool GetDevicePath(IntPtr dDevInfo,NativeMethods.SP_DEVICE_INTERFACE_DATA dia, ref NativeMethods.SP_DEVINFO_DATA sDa,ref string szBuffer)
        {

            NativeMethods.SP_DEVINFO_DATA da = new NativeMethods.SP_DEVINFO_DATA();
            // da receives the record of the device that owns the interface, and it goes back to
            // the caller through sDa on success.
            da.cbSize = Marshal.SizeOf(da);
            NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA did = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA();//接口的详细资料

            {
                // cbSize must be the fixed header size SetupAPI expects, not the size of the whole
                // struct. That is 8 in a 64-bit process, and 4 plus one character in a 32-bit one,
                // for example 6 with two-byte characters.
                if (IntPtr.Size ==8 )//判断为 64位
                    did.cbSize = 8;
                else
                    did.cbSize = (uint)(4 + Marshal.SystemDefaultCharSize);
            }
            uint iBufferSize = 0;
            int szBuff = WinDeviceBase.BUFFER_SIZE;

            // A single call is made with 512 given as the detail size. On failure, szBuffer and
            // sDa are left unchanged.
            bool bRes = NativeMethods.SetupDiGetDeviceInterfaceDetail(dDevInfo, ref dia,ref did, (uint)szBuff, out iBufferSize, ref da);

            if (bRes)
            {
                // DevicePath is the interface path that CreateFile opens. sDa gets the owning
                // device's record, so its instance ID can be read with the overload below.
                szBuffer = did.DevicePath;
                sDa = da;

                return true;
            }
            return false;

        }

        /// <summary>
        /// 获取描述设备的字符串（设备实例ID）
        /// </summary>
        /// <param name="szBuffer">设备ID字符串</param>
        /// <param name="BufferSize">缓冲区大小</param>
        /// <returns></returns>
        public bool GetDeviceInstanceIdString(IntPtr dDevInfo, NativeMethods.SP_DEVINFO_DATA da, StringBuilder szBuffer, int BufferSize)
        {

            //返回值表明SetupDiGetDeviceRegistryProperty的是否成功完成

            int iRequiredSize = 0;//输出参数，返回需要缓冲区的实际大小
            bool bRes = false;
            // Works like the other overload, but against the handle and record passed in, for
            // example those returned by GetDevicePath, instead of this instance's fields.
            bRes = NativeMethods.SetupDiGetDeviceInstanceId(dDevInfo, ref da, szBuffer, BufferSize, out iRequiredSize);
            if (!bRes)
            {
                szBuffer.Clear();
            }

            return bRes;

        }

        /// <summary>
        /// 此方法更新推送ADB服务的设备驱动程序
        /// </summary>
        /// <param name="hardwareId"> 指向以NULL结尾的字符串，它指定驱动程序的新版本匹配的硬件ID或兼容硬件ID </param>
        /// <returns>返回值为0成功，-1：未找到INF文件，其他值：GetLastWin32Error错误码</returns>
        public int UpdateDriverForAdbDevice(string hardwareId)
        {
            #region INF文件查找
            // Uses the same Program Files root and two-folder search as CopyOemInfToSystem, here
            // only for android_winusb.inf; -1 means neither copy exists.
            string strPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (Environment.Is64BitOperatingSystem)
            {
                strPath = strPath.Substring(0, strPath.Length - 6);
            }

            string strInfFullPath = null;
            strInfFullPath = Path.Combine(strPath, @"LANBETEC\OdbDriver\Driver\android_winusb.inf");
            if (File.Exists(strInfFullPath) == false)
            {
                strInfFullPath = Path.Combine(strPath, @"ColorOS\USB Driver\Google\Driver\android_winusb.inf");
                if (File.Exists(strInfFullPath) == false)
                {
                    return -1;
                }
            }
            #endregion
            bool result = false;
            bool reboot = false; // 允许使用平台特定的方法自动重新启动需要它的任何系统。
            // No parent window is given. INSTALLFLAG_FORCE installs the INF's driver on present
            // devices matching hardwareId even when their current driver would rank as a better
            // match.
            bool res = NativeMethods.UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hardwareId, strInfFullPath, NativeMethods.INSTALLFLAG_FORCE, out reboot);
            if (res)
            {
                return 0;
            }
            else
            {
                int iErrorCode = -3;
                // On failure the last Win32 error is returned, so 0 and -1 are the only codes the
                // method produces itself.
                iErrorCode = Marshal.GetLastWin32Error();
                return iErrorCode;
            }
        }

        /// <summary>
        /// 此方法更新推送ODB服务的设备驱动程序
        /// </summary>
        /// <param name="hardwareId">指向以NULL结尾的字符串，它指定驱动程序的新版本匹配的硬件ID或兼容硬件ID </param>
        /// <returns>返回值为0成功，-1：未找到INF文件，其他值：GetLastWin32Error错误码</returns>
        public int UpdateDriverForODBDevice(string hardwareId)
        {
            #region INF文件查找
            string strPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                                        if (Environment.Is64BitOperatingSystem)
            {
                strPath = strPath.Substring(0, strPath.Length - 6);
            }
            // Looks for odb_winusb.inf instead; otherwise the method matches
            // UpdateDriverForAdbDevice, including its -1 and error-code results.
            string strInfFullPath = Path.Combine(strPath, @"LANBETEC\OdbDriver\Driver\odb_winusb.inf");
            if (File.Exists(strInfFullPath) == false)
            {
                strInfFullPath = Path.Combine(strPath, @"ColorOS\USB Driver\Google\Driver\odb_winusb.inf");
                if (File.Exists(strInfFullPath) == false)
                {
                    return -1;
                }
            }
            #endregion
            bool result = false;
            bool reboot = false; // allow the function to reboot the system if needed
            bool res = NativeMethods.UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hardwareId, strInfFullPath, NativeMethods.INSTALLFLAG_FORCE, out reboot);
            if (res)
            {
                return 0;
            }
            else
            {
                int iErrorCode = -3;
                iErrorCode = Marshal.GetLastWin32Error();
                return iErrorCode;
            }
        }

        #region 非托管源码
        /// <summary>
        /// The device-information-set handle that every instance method passes to SetupAPI.
        /// </summary>
        private IntPtr _deviceInfoSet;//返回的句柄
        /// <summary>
        /// The record that selects one device in that set; its DevInst also feeds the
        /// configuration-manager calls.
        /// </summary>
        private NativeMethods.SP_DEVINFO_DATA _deviceInfoData;//设备资料
        #endregion
        #region 属性区
        public IntPtr DeviceInfoSets
        {
            // Reads and writes through these properties are serialized on the instance's monitor,
            // but the methods above use the fields directly without taking the lock.
            get { lock (this) { return _deviceInfoSet; } }
            set { lock (this) { _deviceInfoSet = value; } }
        }
        public NativeMethods.SP_DEVINFO_DATA DeviceInfoDatas
        {
            get { lock (this) { return _deviceInfoData; } }
            set { lock (this) { _deviceInfoData = value; } }
        }
        #endregion
    }

    /// <summary>
    /// Constants shared by the device code. BUFFER_SIZE (512) sizes the ID and path buffers above,
    /// and the WAIT_ and CR_ values are compared with CMP_WaitNoPendingInstallEvents and
    /// CM_Get_Parent results.
    /// </summary>
    class WinDeviceBase
    {
        public WinDeviceBase() { }
        public static readonly int DEV_PREFIX_LEN = 8;
        public static readonly int HID_LEN = 25;
        public static readonly int HARDWARE_ID_LEN = 21;
        //最大缓冲区大小
        public static readonly int BUFFER_SIZE = 512;

        /**
      * A constant returned by the 
      * <a href="http://msdn2.microsoft.com/library/ms687032.aspx">WaitForSingleObject</a>
      * Win32 API function.  
      */
        public static readonly uint WAIT_OBJECT_0 = 0x00000000;
        /**
        * A constant returned by the 
        * <a href="http://msdn2.microsoft.com/library/ms687032.aspx">WaitForSingleObject</a>
        * Win32 API function.  
        */
        public static readonly uint WAIT_TIMEOUT = 0x00000102;
        /**
        * A constant returned by the 
        * <a href="http://msdn2.microsoft.com/library/ms687032.aspx">WaitForSingleObject</a>
        * Win32 API function.  
        */
        public static readonly uint WAIT_FAILED = 0xFFFFFFFF;
        
        /**
        * A constant used by 
        * <a href="http://msdn2.microsoft.com/library/ms687032.aspx">WaitForSingleObject</a> and 
        * <a href="http://msdn2.microsoft.com/library/ms687035.aspx">WaitForMultipleObjects</a> 
        * to tell it to wait forever.  
        */
        public static readonly uint INFINITE = 0xFFFFFFFF;
        /**
        * The maximum wait time in milliseconds for a device install to complete; this prevents hanging operations that are unable
        * to get system notification.  
        * 设置超时时间
        */
        public static readonly uint WAIT_EVENT_TIMEOUT = 120000; //120 * 1000 milliseconds, 120 seconds = 2 minutes
        /// <summary>
        /// Configuration-manager functions return 0 on success.
        /// </summary>
        public static readonly uint CR_SUCCESS = 0;
        public static readonly uint ERROR_FILE_EXISTS = 80; //插入已经存在的驱动
    }
}
