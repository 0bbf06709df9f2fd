using System;
using System.Collections.Generic;
using Elvidor.Phone;

namespace Elvidor.JobCenter
{
    /// <summary>
    /// Job运行状态
    /// </summary>
    public enum AppJobRunningState
    {
        /// <summary>
        /// Declared in lifecycle order: the download stages come first, then the install stages,
        /// ending at InstallCompleted.
        /// </summary>
        Unstarted,              //未开始
        DownloadPending,        //等待下载
        DownloadRunning,        //正在下载
        DownloadPaused,         //下载暂停
        InstallPending,         //等待安装
        InstallRunning,         //正在安装
        InstallPaused,          //安装暂停
        InstallCompleted        //安装完成
    }

    /// <summary>
    /// Job原始路径类型
    /// </summary>
    public enum ScheduleFromType
    {
        ScheduleNew,              //新增Job
        ScheduleResume,          
        ScheduleRetry,            //重试Job
        ScheduleDownload2Install    //下载card到安装
    }

    /// <summary>
    /// Job执行错误类型
    /// </summary>
    public enum AppJobError
    {
        /// <summary>
        /// Succeed is zero, so an unset field reads as success.
        /// </summary>
        Succeed,                   //无错误
        UserAborted,
        Download_InternetError,    //网络不通
        Download_DiskError,        //电脑硬盘空间不足
        Install_FileNotFound,      //APK程序文件不存在
        Install_BadApkFile,        //APK程序文件损坏

        Install_NoConnection,       //USB连接不好
        Install_UploadFail,         //推送安装文件到手机失败
        Install_InstallFail,        //安装到手机失败
        Upgrade_UninstallFail,      //在PC上卸载的应用
        /// <summary>
        /// NoError, Success and Undefined all equal Succeed, so a switch cannot list them as
        /// separate cases.
        /// </summary>
        NoError = Succeed,          //同 Succeed（调用方的别名）
        Success = Succeed,
        Undefined = Succeed
    }

    /// <summary>
    /// Returned by QueryAppPackageJobState; each value combines a stage with its outcome.
    /// </summary>
    public enum AppJobQueryResult
    {
        /// <summary>
        /// AJQR_NotExists is zero, so both AJQR_Undefined and an unset value read as not added.
        /// </summary>
        AJQR_NotExists,         //未添加
        AJQR_Downloading,           //正在下载
        AJQR_DownloadSucceed,   //已经下载成功
        AJQR_DownloadFailed,    //下载失败
        AJQR_Installing,            //正在安装
        AJQR_InstallSucceed,    //已经安装成功
        AJQR_InstallFailed,     //安装失败
        AJQR_Undefined = AJQR_NotExists //同 AJQR_NotExists
    }

    /// <summary>
    /// Read-only view of one download-and-install job; IsSelected is the only settable member.
    /// </summary>
    public interface IAppJob
    {
        /// <summary>
        /// 作业来源类型
        /// </summary>
        ScheduleFromType ScheduleFrom { get; }

        /// <summary>
        /// 在界面上是否被用户选中
        /// 实际上是界面列表上的IsSelected属性
        /// </summary>
        bool IsSelected { get; set; }

        /// <summary>
        /// 应用下载链接
        /// </summary>
        string FileUrl { get; }

        /// <summary>
        /// 本地保存下载文件路径
        /// </summary>
        string LocalFile { get; }

        /// <summary>
        /// 当前下载百分比
        /// </summary>
        int ProgressPercent { get; }

        /// <summary>
        /// 附加在应用程序上的数据文件总大小
        /// </summary>
        long FileSize { get; }

        string AppSource { get; }
        string AppPackageName { get; }
        /// <summary>
        /// Used together with AppPackageName, the same pair that ScheduleAppJob and
        /// TestApplicationInstalled take.
        /// </summary>
        int AppVersionCode { get; }
        string AppDisplayName { get; }
        byte[] AppIcon { get; }

        /// <summary>
        /// 返回当前任务运行状态
        /// </summary>
        AppJobRunningState RunningState { get; }

        /// <summary>
        /// 返回当前任务最近一个错误原因
        /// </summary>
        AppJobError LastError { get; }

        /// <summary>
        /// 返回当前任务最近一个错误原因的详细描述
        /// </summary>
        string ErrorMessage { get; }

        bool IsUpgradeJob { get; }
    }


    /// <summary>
    /// 应用程序管理任务调度的结果码
    /// </summary>
    public enum JobScheduleResult
    {
        /// <summary>
        /// The numeric codes listed on ScheduleAppJob follow this declaration order, from 0 for
        /// NoConnection to 6 for Completed, so reordering members changes their meaning.
        /// </summary>
        NoConnection,           //USB已被断开
        AppClosing,             //应用程序正在退出，暂停接受新任务
        BadArgument,            //关键传入参数错误
        Duplicated,             //相同任务已存在于调度器
        RunWaiting,             //任务已加入等待运行
        Runing,                 //任务已加入并且立刻开始运行
        Completed,              //任务已经计划完成,如果存在相同任务，则直接返回完成结果
        /// <summary>
        /// NullUrl (7) and SystemHalting (8) fall outside the codes listed on ScheduleAppJob.
        /// </summary>
        NullUrl,
        SystemHalting           //系统忙，暂时不能继续处理添加或修改
    }

    /// <summary>
    /// Summarises mobile job activity as none, running or completed.
    /// </summary>
    public enum QuickMobileJobViewState
    {
        NoMoblieJob,
        MoblieJobRuning,
        MoblieJobCompleted
    };

    /// <summary>
    /// Handlers receive the affected job. The same delegate serves all of the app job events below.
    /// </summary>
    public delegate void AppJobEventHandler(IAppJob job);
    /// <summary>
    /// Identifies an application by package name and version code.
    /// </summary>
    public delegate void ApplicationEventHandler(string packageName, int verCode);

    /// <summary>
    /// 任务调度中心Model
    /// </summary>
    public interface IJobModel
    {
        /// <summary>
        /// 应用程序Job列表快照
        /// </summary>
        /// <returns></returns>
        List<IAppJob> GetAppJobSnapshot();

        /// <summary>
        /// 添加安装任务
        /// </summary>
        /// <returns>JobCenter运行的状态
        ///   当正常添加job时，返回值含义
        ///       0， 当前没有连接手机(不采取滞后下载安装)
        ///       1， 软件正在退出，JobCenter stoped
        ///       2， 相关参数错误
        ///       3， job已经存在，请检查Job name是否重复
        ///       4， job被JobCenter接受，在等待运行中
        ///       5， job被接受，并且马上运行
        ///       6， 返回任务已经完成，不进行添加操作
        /// </returns>
        JobScheduleResult ScheduleAppJob(
            string appSource,
            string fileUrl,
            string localFile,
            string packageName,
            int versionCode, string displayName,
            byte[] iconData,
            long fileSize);

        /// <summary>
        /// Takes the same arguments as ScheduleAppJob, except that the icon is given as a URL
        /// instead of raw bytes.
        /// </summary>
        JobScheduleResult ScheduleAppJob2(
            string appSource,
            string fileUrl,
            string localFile,
            string packageName,
            int versionCode, string displayName,
            string iconUrl,
            long fileSize);

        /// <summary>
        /// Checks by package name and version code.
        /// </summary>
        InstallHitTestResult TestApplicationInstalled(string packageName, int versionCode);

        /// <summary>
        /// 对当前选中的job执行暂停操作
        /// </summary>
        /// <returns>成功处理数量</returns>
        int PauseSelectedJobs();

        /// <summary>
        /// 对当前选中的job执行恢复操作，
        /// 强制要求只能恢复先前缓存且只能恢复下载结束的job
        /// </summary>
        /// <returns>成功处理数量</returns>
        int ResumeSelectedJobs();

        /// <summary>
        /// 对当前选中的job执行删除
        /// </summary>
        /// <returns>成功处理数量</returns>
        int DeleteSelectedJobs();

        /// <summary>
        /// 对当前选中的job执行重试操作操作，
        /// 强制要求只能重试下载结束并且失败的job
        /// </summary>
        /// <returns>成功处理数量</returns>
        int RetrySelectedJobs();

        /// <summary>
        /// 对执行暂停操作
        /// </summary>
        /// <param name="job"></param>
        /// <returns>是否处理成功</returns>
        bool PauseSingleJob(IAppJob job);

        /// <summary>
        /// 执行恢复操作，
        /// 强制要求只能恢复先前缓存且只能恢复下载结束的job
        /// </summary>
        /// <param name="job"></param>
        /// <returns>是否处理成功</returns>
        bool ResumeSingleJob(IAppJob job);

        /// <summary>
        /// 执行删除
        /// </summary>
        /// <param name="job"></param>
        /// <returns>是否处理成功</returns>
        bool DeleteSingleJob(IAppJob job);

        /// <summary>
        /// 执行重试操作操作，
        /// 强制要求只能重试下载结束并且失败的job
        /// </summary>
        /// <param name="job"></param>
        /// <returns>是否处理成功</returns>
        bool RetrySingleJob(IAppJob job);

        /// <summary>
        /// 停止服务MobileScheduler
        /// </summary>
        void SuspendMobileScheduler();

        /// <summary>
        /// 开始服务MobileScheduler，
        /// 所有未安装的而已下载的将开始调度安装
        /// </summary>
        void ResumeMobileScheduler();

        /// <summary>
        /// 是否有尚未完成的安装任务
        /// </summary>
        /// <returns></returns>
        bool HasUncompletedInstallJobs();

        /// <summary>
        /// 以应用程序包名返回当前应用任务的状态
        /// </summary>
        /// <param name="packageName"></param>
        /// <returns></returns>
        AppJobQueryResult QueryAppPackageJobState(string packageName);

        /// <summary>
        /// 以应用程序包名查找IAppJob
        /// </summary>
        /// <param name="packageName"></param>
        /// <returns></returns>
        IAppJob FindAppJobByPackageName(string packageName);

        /// <summary>
        /// 应用程序Job加入调度
        /// </summary>
        event AppJobEventHandler AppJobScheduled;

        /// <summary>
        /// 应用程序Job重试调度，强制要求只能重试下载结束并且失败的job
        /// </summary>
        event AppJobEventHandler AppJobRetryed;

        /// <summary>
        /// 应用程序Job暂停调度
        /// </summary>
        event AppJobEventHandler AppJobPaused;

        /// <summary>
        /// 应用程序job恢复调度，强制要求只能恢复先前缓存且只能恢复下载结束的job
        /// </summary>
        event AppJobEventHandler AppJobResumed;

        /// <summary>
        /// 应用程序Job删除
        /// </summary>
        event AppJobEventHandler AppJobRemoved;

        /// <summary>
        /// 应用程序Job结束下载，并使用USB推送Phone安装
        /// </summary>
        event AppJobEventHandler AppJobCompleted;

        /// <summary>
        /// 应用下载成功，当时没有作推送安装操作
        /// </summary>
        event AppJobEventHandler AppJobDownloadSucceed;

        /// <summary>
        /// Uses the plain EventHandler signature, unlike the other job events, so handlers get no
        /// job argument.
        /// </summary>
        event System.EventHandler AppJobScheduledByApkUtil;

        #region 卸载任务调度
        /// <summary>
        /// 卸载任务调度
        /// </summary>
        /// <returns></returns>
        IUninstallAppJob ScheduleUninstallJob(string packageName);
        #endregion

        #region 移动SD
        /// <summary>
        /// 移动SD任务调度
        /// </summary>
        /// <returns></returns>
        IMoveSDCardAppJob ScheduleMoveSDCardJob(string packageName);

        /// <summary>
        /// Returns the same job type as ScheduleMoveSDCardJob.
        /// </summary>
        IMoveSDCardAppJob ScheduleCancelMoveSDCardJob(string packageName);
        
        #endregion


        /// <summary>
        /// Uninstall and SD-card jobs carry their own job types, not IAppJob, so AppJobEventHandler
        /// handlers cannot subscribe to them.
        /// </summary>
        event UninstallJobEventHandle UninstallJobScheduled;
        event UninstallJobEventHandle UninstallJobRetryed;
        event UninstallJobEventHandle UninstallJobCompleted;


        event MoveSDCardJobEventHandle MoveSDCardJobScheduled;
        event MoveSDCardJobEventHandle MoveSDCardJobRetryed;
        event MoveSDCardJobEventHandle MoveSDCardJobCompleted;
        /// <summary>
        /// Only move jobs have a running event; there is no matching event for uninstall jobs.
        /// </summary>
        event MoveSDCardJobEventHandle MoveSDCardJobRunning;




        bool HasPendingUninstallJobs();

        bool HasPendingSDCardJobs();

        /// <summary>
        /// Unlike ScheduleAppJob, it takes no local file path and returns no result code.
        /// </summary>
        void AppendBackgroundDowload(
            string appSource,
            string fileUrl,
            string packageName,
            int versionCode, 
            string displayName,
            byte[] iconData,
            long fileSize);


    }
}
