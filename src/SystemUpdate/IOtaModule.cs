using Elvidor.Phone;
using System.Collections.Generic;
using Elvidor.Phone.Internal;

namespace Elvidor.SystemUpdate
{
    /// <summary>
    /// 请求Ota版本信息的接口定义
    /// </summary>
    public interface IOtaModule
    {
        /// <summary>
        /// 获取或设置内侧版本号
        /// </summary>
        string BetaV1
        {
            // BetaV1, BetaV2, Mode and Account share their names with the reqeust* out values of
            // IPhoneConnection.SysQueryOtaInfo.
            get;
            set;
        }

        /// <summary>
        /// 获取或设置账户
        /// </summary>
        string Account
        {
            get;
            set;
        }

        /// <summary>
        /// 获取或设置外侧版本号
        /// </summary>
        string BetaV2
        {
            get;
            set;
        }

        /// <summary>
        /// 获取或设置用途，如果在组织机构中
        /// </summary>
        string Mode
        {
            get;
            set;
        }

        /// <summary>
        /// 请求OTA升级包
        /// </summary>
        /// <param name="imei">手机imei</param>
        /// <param name="verOTA">固件OTA版本号</param>
        /// <param name="brand">手机品牌</param>
        /// <param name="model">手机型号</param>
        /// <returns>OTA升级包对象</returns>
        OtaModel QueryOTAApi(string imei, string verOTA, string brand, string model, int otaApi);

        /// <summary>
        /// FindOtaJobByPatchName looks jobs up by patchName, so the patch name is the key that
        /// links a job to its lookups.
        /// </summary>
        List<IOtaJob> GetOtaJobSnapshot();
        IOtaJob FindOtaJobByPatchName(string patchName);

        /// <summary>
        /// 发行一个下载任务
        /// </summary>
        void ScheduleOtaJob(string localFile, string fileUrl, string patchName, long fileSize);

        /// <summary>
        /// 暂停下载任务
        /// </summary>
        /// <returns></returns>
        int PauseJobs();

        /// <summary>
        /// 启动已暂停的下载任务
        /// </summary>
        /// <returns></returns>
        int ResumeJobs();

        /// <summary>
        /// 删除已停下载任务
        /// </summary>
        /// <returns></returns>
        int DeleteJobs();

        /// <summary>
        /// Each event passes the affected job as its single argument, so handlers can read the
        /// job's RunningState and LastError.
        /// </summary>
        event OtaJobEventHandler OtaJobScheduled;
        event OtaJobEventHandler OtaJobRetryed;
        event OtaJobEventHandler OtaJobPaused;
        event OtaJobEventHandler OtaJobResumed;
        event OtaJobEventHandler OtaJobRemoved;
        event OtaJobEventHandler OtaJobCompleted;
        event OtaJobEventHandler OtaJobDownloadSucceed;
    }
}
