/*
 * Lists the data modules a backup can include and the reasons a backup or restore step can fail.
 */
namespace Elvidor.Backup
{
    public enum BackupModuleType
    {
        /// <summary>
        /// Set to zero explicitly; each later member counts up by one in list order.
        /// </summary>
        BACKUP_CONTACT = 0,//联系人
        BACKUP_MSG,//短信
        BACKUP_CALL_RECORD,//通话记录
        BACKUP_APP,//应用
        BACKUP_REMARK,//备注
        BACKUP_MEM,//备忘录
        BACKUP_SYS_SETTING,//系统设置
        BACKUP_CLOCK,//闹钟和日历
        BACKUP_MMS,//彩信
        BACKUP_PHOTO,//图片
    }

    public enum BackupAndRestoreFailedReason
    {
        FileNotExist,
        GetFileStateFailed,
        LoadContactListFailed,
        GetFileFailed,
        PutFileFailed,
        InstallApkFailed,
    }
}
