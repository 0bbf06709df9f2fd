/*
 * Defines the public surface of a job that moves an app to the SD card: the event signature, the
 * running states and the read-only job interface.
 */
using Elvidor.Local.Internal;
using log4net;
using Elvidor.Phone;

namespace Elvidor.JobCenter
{
    public delegate void MoveSDCardJobEventHandle(IMoveSDCardAppJob job);

    /// <summary>
    /// 移动SD卡任务运行状态
    /// </summary>
    public enum MoveSDCardRunningState
    {
        Pending,     //等待中        
        Moving,      //执行中
        MoveCompleted,  //移动完成
        /// <summary>
        /// Alias of Pending, so a job that has not been scheduled reads as Pending.
        /// </summary>
        NotScheduled = Pending  //同 Pending：尚未开始执行
    }

    public interface IMoveSDCardAppJob
    {
        /// <summary>
        /// 任务来源类型
        /// </summary>
        ScheduleFromType ScheduleFrom { get; }

        string AppPackageName { get; }

        MoveSDCardRunningState RunningState { get; }

        bool Succeed { get; }

        int Status { get; }

        /// <summary>
        /// Handlers receive the job itself, per MoveSDCardJobEventHandle.
        /// </summary>
        event MoveSDCardJobEventHandle JobRunning;

    }
}
