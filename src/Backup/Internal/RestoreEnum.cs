/*
 * Holds state values for restoring modules from a disk backup file to the phone and for the
 * overall restore flow. Also defines a small struct describing a sort.
 */
namespace Elvidor.Backup.Internal
{
    public enum RestoreItemState
    {
        RIS_WaitLoadFromDisk,//模块数据等待从磁盘备份文件中加载。
        RIS_LoadingFromDisk,//模块数据正在从磁盘备份文件中加载。
        RIS_LoadSucceed,//模块数据成功从磁盘备份文件中加载。
        RIS_LoadFailed,//模块数据从磁盘备份文件中加载失败。
        RIS_WaitRestore,//模块数据等待恢复到手机上。
        RIS_DoingRestore,//模块数据正在恢复到手机上。
        RIS_RestoreFailed,//模块数据恢复到手机上失败。
        /// <summary>
        /// Kept separate from RIS_RestoreFailed so callers can tell a missing SD card apart from
        /// other restore failures.
        /// </summary>
        RIS_RestoreFailedNeedSdCard,//模块数据恢复到手机上失败，图片和应用无法恢复，需要插入SdCard
        RIS_RestoreComplete,//模块数据恢复到手机上成功。
    }

    public enum RestoreState
    {
        RS_SelectBackupFile,//需要选择备份文件
        RS_ParsingFile,//正在解析备份文件
        RS_ParseSucceed,//备份文件解析成功
        RS_ParseFailed,//备份文件解析失败
        RS_DoingRestore,//正在恢复数据
        RS_ConnectionLosed,//手机USB连接中断，请重试
        RS_RestoreSucceed,//还原成功
        RS_ConnectionLosedIn1stView,// 手机USB连接中断，请重试
        RS_ConnectionLosedIn2ndView,//手机断开连接，请重试
    }

    /// <summary>
    /// A mutable struct with public fields: assigning it copies all three values, so changing a
    /// copy leaves the original as it was.
    /// </summary>
    public struct ReverserInfo
    {
        public string name;
        public Direction direction;
        public Target target;
        public enum Direction
        {
            ASC,
            DESC
        }
        public enum Target
        {
            CUSTOMER,
            FORM,
            FIELD,
            SERVER
        }
    }
}
