/*
 * Describes an OTA firmware job that first downloads a patch file and then uploads it.
 * OtaJobRunningState covers both phases in order, each with Pending, Running, Paused and Completed
 * stages. ScheduleFromType records whether a job is new, resumed or retried, and OtaJobError sorts
 * failures by phase. IOtaJob exposes each job as read-only properties, and OtaJobEventHandler is
 * the callback type that passes a job to listeners.
 */
namespace Elvidor.SystemUpdate
{
    public enum OtaJobRunningState
    {
        /// <summary>
        /// 未启动
        /// </summary>
        Unstarted,
        /// <summary>
        /// Waiting to download; this stage and UploadPending have no summary comment.
        /// </summary>
        DownloadPending,
        /// <summary>
        /// 正在下载
        /// </summary>
        DownloadRunning,
        /// <summary>
        /// 下载暂停
        /// </summary>
        DownloadPaused,
        /// <summary>
        /// 下载完成
        /// </summary>
        DownloadCompleted,
        
        /// <summary>
        /// The upload phase begins here, after DownloadCompleted.
        /// </summary>
        UploadPending,
        /// <summary>
        /// 正在上传
        /// </summary>
        UploadRunning,
        /// <summary>
        /// 上传暂停
        /// </summary>
        UploadPaused,
        /// <summary>
        /// 上传完成
        /// </summary>
        UploadCompleted,
    }

    public enum ScheduleFromType
    {
        ScheduleNew,
        ScheduleResume,
        ScheduleRetry
    }

    public enum OtaJobError
    {
        Succeed,
        /// <summary>
        /// Errors after this point are grouped by the phase that failed: download, then upload.
        /// </summary>
        UserAborted,

        Download_InternetError,
        Download_DiskError,

        Upload_FileNotFound,//没有下载升级固件,没有找到文件
        Upload_BadPatchFile,//下载固件出错
        Upload_NoConnection,
        Upload_UploadFail,//固件上传失败

        /// <summary>
        /// NONE is an alias of Succeed, so both are 0.
        /// </summary>
        NONE = Succeed,
    }

    public interface IOtaJob
    {
        /// <summary>
        /// 从哪里派发这个任务的，是新建的，还是恢复的，还是重试的
        /// </summary>
        ScheduleFromType ScheduleFrom
        {
            get;
        }

        /// <summary>
        /// Source address of the patch download.
        /// </summary>
        string FileUrl
        {
            get;
        }

        /// <summary>
        /// 要下载的文件的大小
        /// </summary>
        long FileSize
        {
            get;
        }

        /// <summary>
        /// 保存在本机磁盘的文件名，需要包含路径
        /// </summary>
        string LocalFile
        {
            get;
        }

        /// <summary>
        /// Progress of the current phase as a percentage.
        /// </summary>
        int ProgressPercent
        {
            get;
        }

        string PatchName
        {
            get;
        }

        /// <summary>
        /// 下载状态
        /// </summary>
        OtaJobRunningState RunningState
        {
            get;
        }

        /// <summary>
        /// Set together with ErrorMessage; Succeed and NONE mean no error.
        /// </summary>
        OtaJobError LastError
        {
            get;
        }

        string ErrorMessage
        {
            get;
        }
    }

    /// <summary>
    /// Receives the job an event refers to.
    /// </summary>
    public delegate void OtaJobEventHandler(IOtaJob job);
}
