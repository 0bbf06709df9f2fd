/*
 * Declares the states a backup or restore job and the restore screen can be in.
 */
using Elvidor.Backup.Internal;

namespace Elvidor.Backup
{
    public enum BRJobState
    {
        BRS_Pending,//等待中
        BRS_DownloadFailed, //下载失败
        BRS_Canceled,//已取消
        BRS_ConnectionClosed,//连接断开
        BRS_Uploading,//安装中
        BRS_InstallFailed,//安装失败
        BRS_Completed,//已完成
        BRS_PCInsufficientStorage,//PC存储空间不足
        BRS_MobileInsufficientStorage,//手机存储空间不足
    }

    /// <summary>
    /// Elvidor.Backup.Internal, imported above, also declares a RestoreState; inside Elvidor.Backup
    /// this one wins, and a file importing both namespaces must qualify the name.
    /// </summary>
    public enum RestoreState
    {
        DataLoading,
        DataLoaded,
        NoConnection,
        NoBkg,
        ZipExtract,
        ZipExtractFailed,
        Restoring,
        RestoreFailed,
        RestoreSucceed,
        NoConnectionInPreInterface,
        Insufficient_Storage_Moblie
    }
}
