using System.Collections.Generic;
using Elvidor.Backup;
using Elvidor.GarbageClean.Internal;

namespace Elvidor.Phone
{
    // 根据功能需求，定义手机模块功能
    public interface IPhoneConnection
    {
        /// <summary>
        /// Integer code from the most recent socket failure; no enum here gives these codes names.
        /// </summary>
        int LastSocketErrorCode { get; }
        /// <summary>
        /// 当设备关闭时要求发起事件
        /// </summary>
        event System.Action<ConnectionDeviceAbstract> RemoteClosed;
        /// <summary>
        /// 得到连接设备
        /// </summary>
        ConnectionDeviceAbstract Device { get; }

        /// <summary>
        /// 获取连接设备的序列号
        /// </summary>
        string Serial { get; }

        /// <summary>
        /// 得到连接类型
        /// </summary>
        ConnectionType ConnType { get; }

        /// <summary>
        /// 得到手机机型
        /// </summary>
        string Model { get; }

        /// <summary>
        /// 得到手机的品牌
        /// </summary>
        string Brand { get; }

        /// <summary>
        /// 得到手机的Android版本
        /// </summary>
        string AndroidVersion { get; }

        /// <summary>
        /// 得到手机串号
        /// </summary>
        string IMEI { get; }

        /// <summary>
        /// 得到固件版本
        /// </summary>
        string FireVersion { get; }

        /// <summary>
        /// 判断手机系统是否是单分区
        /// </summary>
        bool IsSinglePartition { get; }

        string SimStatus { get; }
        int LocalPort { get; }

        /// <summary>
        /// 拷贝文件到设备
        /// </summary>
        /// <param name="local"></param>
        /// <param name="remote"></param>
        /// <param name="cb"></param>
        /// <param name="failMessage">返回失败信息或空字符串</param>
        /// <returns></returns>
        bool FsPushFile(string local, string remote, AdbFileTransportCallback cb, out string failMessage);

        /// <summary>
        /// 从设备拷贝文件到本机
        /// </summary>
        /// <param name="local"></param>
        /// <param name="remote"></param>
        /// <param name="cb"></param>
        /// <param name="failMessage">返回失败信息或空字符串</param>
        /// <returns></returns>
        bool FsPullFile(string local, string remote, AdbFileTransportCallback cb, out string failMessage);

        /// <summary>
        /// 获取文件状态
        /// </summary>
        /// <param name="filePath"></param>
		/// <param name="exists"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        bool FsGetFileState(string filePath, out bool exists, out int length);

        /// <summary>
        /// 产生一个不同的文件名
        /// </summary>
        /// <param name="inputPath"></param>
        /// <param name="outputPath"></param>
        /// <returns></returns>
        bool FsGenerateUniqueFileName(string inputPath, out string outputPath);

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        bool FsRmFile(string filePath, out string failMessage);

        /// <summary>
        /// 递归删除文件夹
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        bool FsRmDirectoryRecursion(string folderPath, out string failMessage);

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="parentDirectory"></param>
        /// <param name="dirName"></param>
        /// <returns></returns>
        bool FsMkdir(string parentDirectory, string dirName);

        /// <summary>
        /// 列出目录的内容
        /// </summary>
        /// <param name="curDirectory"></param>
        /// <param name="dirList"></param>
        /// <param name="failMessage"></param>
        /// <returns></returns>
        bool FsLsDir(string curDirectory, out List<string> dirList, out string failMessage);

        /// <summary>
        /// 移动文件
        /// </summary>
        /// <param name="originalFile"></param>
        /// <param name="targetFile"></param>
        /// <returns></returns>
        bool FsMoveFile(string originalFile, string targetFile);

        /// <summary>
        /// 拷贝文件
        /// </summary>
        /// <param name="originalFile"></param>
        /// <param name="targetFile"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        bool FsCopyFile(string originalFile, string targetFile, out string errorMessage);

        /// <summary>
        /// 安装包到手机
        /// </summary>
        /// <param name="pathOnMobile"></param>
        /// <returns></returns>
        bool PmInstallPackage(string pathOnMobile, InstallLocation location, bool coverInstall, out InstallError errorCode, out string failMessage);

        /// <summary>
        /// 移动应用到SDcard
        /// </summary>
        /// <param name="packageName"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        bool PmMovePackageToSDCard(string packageName, out int status);

        /// <summary>
        /// 卸载应用
        /// </summary>
        /// <param name="packageName"></param>
        /// <returns></returns>
        bool PmUninstallPackage(string packageName);

        /// <summary>
        /// 截取设备屏幕
        /// </summary>
        /// <param name="targetFileOnMobile"></param>
        /// <returns></returns>
        bool SysMakeScreenShot(string targetFileOnMobile);

        /// <summary>
        /// 查询设备OTA版本
        /// </summary>
        /// <param name="otaVersion"></param>
        /// <returns></returns>
        bool SysQueryOtaVersion(out string otaVersion);

        /// <summary>
        /// 查询设备已安装应用
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool PmQueryInstalledPackages(List<InstalledApplication> container);

        /// <summary>
        /// 查询应用详细信息
        /// </summary>
        /// <param name="mobileApp"></param>
        /// <returns></returns>
        bool PmQueryInstalledPackageDetail(InstalledApplication mobileApp);

        /// <summary>
        /// 查询Sdcard存储信息
        /// </summary>
        /// <param name="storageInfo"></param>
        /// <returns></returns>
        bool SysQuerySdcardStorageInfo(StorageInfo storageInfo);

        /// <summary>
        /// 查询所有sdcard对应的storageInfo信息，例如包括/sdcard/flash和/sdcard-ext/flash
        /// </summary>
        /// <returns></returns>
        bool SysQueryAllExternalStorageInfo(List<StorageInfo> container);

        /// <summary>
        /// 查询机身内存存储信息
        /// </summary>
        /// <param name="storageInfo"></param>
        /// <returns></returns>
        bool SysQueryMemoryStorageInfo(StorageInfo storageInfo);

        /// <summary>
        /// 新增手机图片
        /// </summary>
        /// <param name="photo"></param>
        /// <returns></returns>
        bool MmAddPhotoOnMobile(Photo photo);

        /// <summary>
        /// 加载手机图片列表（不加载缩略图）
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool MmLoadPhotoList(List<Photo> container);

        /// <summary>
        /// 加载手机图片缩略图（调用该函数前必须已获得图片列表，并且该图片的IsLoadedThumb == false）
        /// </summary>
        /// <param name="photo"></param>
        /// <returns></returns>
        bool MmLoadPhotoThumb(Photo photo);

        /// <summary>
        /// 删除手机图片（注意：完整的删除操作 = 该函数中删除设备存储文件 + 视图对象集合中删除该Photo对象 + 已删除数据库）
        /// </summary>
        /// <param name="photo"></param>
        /// <returns></returns>
        bool MmDeletePhoto(Photo photo, out string errorMessage);

        /// <summary>
        /// 导入本地图片（图片先会移动拷贝到手机上的指定目录，然后在手机上再自动扫描，插入数据库，并在客户端再创建一个Photo对象）
        /// </summary>
        /// <param name="photoPathOnMobile">本地图片地址</param>
        /// <returns></returns>
        bool MmImportPhoto(string photoPathOnMobile, out Photo photoCreated);

        /// <summary>
        /// 查询手机音乐
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool MmQueryMusic(List<PhoneMusic> container);

        /// <summary>
        /// photoCreated is an out parameter, so it is set even when the call returns false; check
        /// the result before using it.
        /// </summary>
        bool MmUpdatePhoto(string photoPathOnMobile, out Photo photoCreated);

        /// <summary>
        /// 删除手机音乐
        /// </summary>
        /// <param name="music"></param>
        /// <returns></returns>
        bool MmDeleteMusic(PhoneMusic music, out string errorMessage);

        /// <summary>
        /// 导入手机音乐
        /// </summary>
        /// <param name="musicPathOnMobile"></param>
        /// <returns></returns>
        bool MmImportMusic(string musicPathOnMobile, out PhoneMusic musicCreated);

        /// <summary>
        /// musicUpdated is an out parameter, so it is set even on failure; check the returned bool
        /// first.
        /// </summary>
        bool MmUpdateMusic(string musicPathOnMobile, out PhoneMusic musicUpdated);

        /// <summary>
        /// 查询手机视频
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool MmQueryVedio(List<PhoneVedio> container);

        /// <summary>
        /// 删除手机视频
        /// </summary>
        /// <param name="vedio"></param>
        /// <returns></returns>
        bool MmDeleteVedio(PhoneVedio vedio, out string errorMessage);

        /// <summary>
        /// 导入手机视频
        /// </summary>
        /// <param name="vedioPathOnMobile"></param>
        /// <returns></returns>
        bool MmImportVedio(string vedioPathOnMobile, out PhoneVedio vedioCreated);

        /// <summary>
        /// vedioUpdates is an out parameter and is set even on failure; test the returned bool
        /// before use.
        /// </summary>
        bool MmUpdateVedio(string vedioPathOnMobile, out PhoneVedio vedioUpdates);

        /// <summary>
        /// Both thumbnail loaders take the same PhoneVedio argument; the ByFilePath variant differs
        /// only by name here.
        /// </summary>
        bool MmLoadVedioThumb(PhoneVedio vedio);

        bool MmLoadVedioThumbByFilePath(PhoneVedio vedio);

        /// <summary>
        /// 查询微信视频
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool ExtQueryWechatVedio(List<PhoneVedio> container);

        /// <summary>
        /// 查询美拍视频
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool ExtQueryMeipaiVedio(List<PhoneVedio> container);

        /// <summary>
        /// 查询手机短信
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool PimLoadSMSList(List<SMS> container);

        /// <summary>
        /// 批量创建短信
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns></returns>
        bool PimCreateMultiSMS(List<SMS> itemsToCreate);

        /// <summary>
        /// 查询通话记录
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool PimLoadCallRecordList(List<CallRecord> container);

        /// <summary>
        /// 批量创建通话记录
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns></returns>
        bool PimCreateMultiCallRecord(List<CallRecord> itemsToCreate);

        /// <summary>
        /// 查询通讯录组
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool PimLoadContactGroupList(List<ContactGroup> container);

        /// <summary>
        /// 创建通讯录组
        /// </summary>
        /// <param name="contactGroup"></param>
        /// <returns></returns>
        bool PimCreateContactGroup(ContactGroup contactGroup);

        /// <summary>
        /// 查询通讯录基本信息
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool PimLoadContactList(List<Contact> container);

        /// <summary>
        /// 查询通讯录详细信息
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        bool PimLoadContactDetail(Contact contact);

        /// <summary>
        /// 查询通讯录详细信息
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        bool PimLoadContactDetailList(List<Contact> container, Elvidor.Phone.Internal.MobileModel.LoadContactListCallback progress);

        /// <summary>
        /// 批量创建通讯录信息，返回实际创建成功的数目
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns>实际创建成功的数目</returns>
        int PimCreateMultiContact(List<Contact> itemsToCreate);

        /// <summary>
        /// 批量删除通讯录信息，返回实际删除成功的数目
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns>实际删除成功的数目</returns>
        int PimDelectContact(List<Contact> itemsToCreate);

        /// <summary>
        /// 查询关联关系
        /// </summary>
        /// <param name="contactItems"></param>
        /// <returns></returns>
        bool PimQueryPhoneNumberAttribution(List<Elvidor.PhoneManagementCenter.Internel.ContactItem> contactItems);

        /// <summary>
        /// 批量删除更新通讯录信息，返回实际更新成功的数目
        /// </summary>
        /// <param name="itemsToUpdate"></param>
        /// <returns>实际更新成功的数目</returns>
        int PimUpdateContact(List<Contact> itemsToUpdate);

        /// <summary>
        /// 批量删除短信
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns></returns>
        bool PimDeleteSMS(List<SMS> itemsToCreate);

        /// <summary>
        /// 发送短信
        /// </summary>
        /// <param name="itemToSend"></param>
        /// <returns></returns>
        SMS PimSendSMS(SMS itemToSend, byte simType);

        /// <summary>
        /// 查询联网升级信息
        /// </summary>
        /// <returns></returns>
        bool SysQueryOtaInfo(out int otaAppVersion, out bool permission,
            out string reqeustBetaV2, out string reqeustMode, out string otaVersion, out string reqeustBetaV1, out string reqeustAccount);

        /// <summary>
        /// All paths go in one call that returns one bool, so a failure does not say which path
        /// failed.
        /// </summary>
        bool SysFlashDevice(List<string> paths);

        /// <summary>
        /// size is a long here, while FsGetFileState reports length as an int, so only these calls
        /// can carry sizes above 2,147,483,647 bytes.
        /// </summary>
        bool FsImportFile2(string localPath, string remotePath, long size, AdbFileTransportCallback progress, out string errorMessage);

        /// <summary>
        /// Whether the path is a file or a folder is given by the caller through isDirectory, not
        /// looked up here.
        /// </summary>
        bool FsRemoveFile2(string remotePath, bool isDirectory, out string errorMessage);

        bool FsMoveFile2(string remoteSourcePath, string remoteDestPath, bool isDirectory);

        /// <summary>
        /// progress comes after the out parameter here, unlike FsImportFile2, so keep the argument
        /// order in mind when calling.
        /// </summary>
        bool FsCopyFile2(string remoteSourcePath, string remoteDestPath, long totalSize, bool isDirectory,
            out string errorMessage, AdbFileTransportCallback progress);

        bool FsCreateFile2(string remoteDestPath, bool isDirectory, out string errorMessage);

        bool SecureQueryGarbageInfo(GarbageInfo g, GarbageType garbageType);

        bool SecureCleanGarbage(GarbageType garbageType);

        /// <summary>
        /// Each SecureQuery* method has a SecureClean* partner with the same callback type plus a
        /// cleanPath argument.
        /// </summary>
        bool SecureQueryAppCacheInfo(QueryGarbageInfoCallback progress, out string errorMessage);

        bool SecureQueryTemporayFileInfo(QueryGarbageInfoCallback progress, out string errorMessage);

        bool SecureQueryAppUninstallRemainingInfo(QueryGarbageInfoCallback progress, out string errorMessage);

        bool SecureQueryAppMemoryUsingInfo(QueryGarbageInfoCallback progress, out string errorMessage);

        bool SecureQueryUselessApkAndBigFileInfo(QueryGarbageInfoCallback progress, out string errorMessage);

        bool SecureQueryVirusInfo(QueryGarbageInfoCallback progress, out string errorMessage);

        bool SecureCleanAppCacheInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage);

        bool SecureCleanTemporayFileInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage);

        bool SecureCleanAppUninstallRemainingInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage);

        bool SecureCleanAppMemoryUsingInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage);

        bool SecureCleanUselessApkAndBigFileInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage);

        bool SecureCleanVirusInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage);

        /// <summary>
        /// Scan config arrives as raw bytes with its update time passed as a string, not a
        /// DateTime.
        /// </summary>
        bool SecureImportGarbageScanConfigFile(byte[] content, string curUpdateTime, out string errorMessage);

        /// <summary>
        /// Storage and memory totals are unsigned 64-bit, the same type as the storage properties
        /// on IPhoneModel.
        /// </summary>
        bool SysQueryAllStorage(out ulong capacity, out ulong available);

        bool SysQueryAllMemory(out ulong capacity, out ulong available);

        /// <summary>
        /// The result is one byte array, so the file being read must fit in memory.
        /// </summary>
        bool FsReadFile(string targetPath, out byte[] outputBuffer, out string failMessage);

        /// <summary>
        /// Memory-clean and autorun configs arrive as parsed AppCleanInfo lists, unlike the raw
        /// bytes taken by SecureImportGarbageScanConfigFile.
        /// </summary>
        bool SecureImportMemoryCleanConfigFile(List<AppCleanInfo> appCleaninfoList, string curUpdeTime, out string errorMessage);

        bool SecureImportAutorunAppCleanConfigFile(List<AppCleanInfo> appCleaninfoList, string curUpdeTime, out string errorMessage);

        bool SecureQueryAutorunAppInfo(QueryGarbageInfoCallback progress, out string errorMessage);

        /// <summary>
        /// Partner of SecureQueryAutorunAppInfo, following the same query and clean pairing as the
        /// other Secure methods.
        /// </summary>
        bool SecureCleanAutorunAppInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage);
    }

}
