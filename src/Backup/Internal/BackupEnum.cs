/*
 * Defines state values for a whole backup run and for each data module in it. Also holds the
 * user-facing texts shown when reading from the phone fails or only part of a backup succeeds.
 */
namespace Elvidor.Backup.Internal
{
    public enum BackupState
    {
        BS_Init,//初始状态
        BS_DataLoading,
        BS_DataLoadSucceed,
        BS_DoingBackup,
        BS_ConnectionLosed,// LoseConnectionInPreInterface
        BS_ConnectionLoseWhenLoadingData,// 备份中断，请重试
        BS_ConnectionLoseWhenBackuping,// USB连接中断，请重试
        BS_BackupSucceed,
        BS_DoingZipCompress,//压缩备份文件中
        BS_ZipCompressFailed,//备份失败，压缩备份文件出错!
    }

    /// <summary>
    /// Two phases per module: loading from the phone (wait, loading, failed or succeeded), then
    /// writing to local disk (wait, doing, failed or complete).
    /// </summary>
    public enum BackupItemState
    {
        BIS_WaitLoadFromMobile,//模块数据等待从手机上加载
        BIS_LoadingFromMobile,//模块数据正在从手机上加载
        BIS_LoadFailed,//模块数据从手机上加载失败
        BIS_LoadSucceed,//模块数据成功从手机上加载
        BIS_WaitBackup,//模块数据等待备份到本地
        BIS_DoingBackup,//模块数据正在备份到本地
        BIS_BackupFailed,//把模块数据备份到本地时失败
        BIS_BackupComplete,//把模块数据成功备份到本地
    }

    internal static class ErrorMessages
    {
        public const string ConnectionLosed = "USB连接中断";
        public const string FailRWMobileContact = "联系人读取失败，可能没有权限或者没有数据";
        public const string FailRWMobileSMS = "短信读取失败，可能没有权限或者没有数据";
        public const string FailRWMobileTonghua = "通话记录读取失败，可能没有权限或者没有数据";
        public const string FailReadInstalledApps = "已安装应用读取失败";
        public const string FailReadMobilePhotos = "图片读取失败";
        /// <summary>
        /// Composite format string: {0} takes the count of failed items, so formatting it with 3
        /// puts 3 in that slot.
        /// </summary>
        public const string BackupPartialSucceed = "备份完成，{0}项备份失败";
        public const string NeetSdCard = "请不要使用存储模式连接到电脑";
        public const string BackupPhotoNeedSdcard = "此模式下不能备份照片，请改为MTP或串口/手机助手模式";
        public const string BackupAppNeedSdcard = "此模式下安装在SD卡上的应用将不能备份";
        /// <summary>
        /// Uses the same {0} count placeholder as BackupPartialSucceed, but for restore.
        /// </summary>
        public const string RestorePartialSucceed = "还原完成，{0}项还原失败";
        public const string InstallFailedWithInsufficientSaorage = "手机存储空间不足，";
    }
}
