/*
 * Defines the event signature, the running states and the read-only job interface for an app
 * uninstall task.
 */
using Elvidor.Local.Internal;
using log4net;
using Elvidor.Phone;
using Elvidor.JobCenter;

namespace Elvidor.JobCenter
{
    public delegate void UninstallJobEventHandle(IUninstallAppJob job);

    /// <summary>
    /// 卸载任务运行状态
    /// </summary>
    public enum UninstallRunningState
    {
        /// <summary>
        /// Listed first, so Pending is zero and is the default value of an unassigned
        /// UninstallRunningState.
        /// </summary>
        Pending,     //等待中        
        Uninstalling,      //执行中
        UninstallCompleted   //卸载完成
    }

    public interface IUninstallAppJob
    {
        /// <summary>
        /// 任务来源类型
        /// </summary>
        ScheduleFromType ScheduleFrom { get; }

        string AppPackageName { get; }

        UninstallRunningState RunningState { get; }

        bool Succeed { get; }

    }
}
