namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 备份/还原的模块编号，记在backup.bkg中，取值同 BackupModuleType
    /// </summary>
    public enum BackupRestoreModule
    {
        ContactsModule = 0,//联系人
    }
}
