/*
 * Lifecycle states for package jobs: RJ_ members cover uninstalling, UJ_ members cover install
 * from ready through download to result, and MJ_ members cover moving, including a separate
 * not-enough-space failure; None is 0.
 */
namespace Elvidor.Phone
{
    public enum InstalledPackageState
    {
        None = 0,
        RJ_WaitUninstall = 1,
        RJ_Uninstalling = 2,
        RJ_Uninstalled = 3,
        RJ_Uninstall_Failed = 4,
        UJ_Ready = 5,
        UJ_Pending = 6,
        UJ_Downloading = 7,
        UJ_ExecutePending = 8,
        UJ_Installing = 9,
        UJ_Installed = 10,
        UJ_InstallFailed = 11,
        UJ_Paused = 12,
        MJ_WaitMove = 13,      // 等待移动
        MJ_Moving = 14,        // 请求移动
        MJ_Moved = 15,         // 移动成功
        MJ_MOVE_Failed = 16,       // 移动失败
        MJ_MOVE_FailedNotEnoughSpace = 17, //空间不足
    }
}
