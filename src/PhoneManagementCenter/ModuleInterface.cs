using System;

namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    /// 手机管理模块的访问接口：各页面共用的视图模型和统计
    /// </summary>
    static class ModuleInterface
    {
        static ContactManagerViewModel s_contactViewModel = null;
        static SmsManagerViewModel s_smsManagerViewModel = null;
        static OtaManagerViewModel s_otaViewModel = null;
        static PageVideoViewModel s_videoViewModel = null;
        static readonly object s_lock = new object();

        /// <summary>
        /// 联系人页面的视图模型（唯一实例）
        /// </summary>
        static public ContactManagerViewModel GetContactViewModelUniqueInstance()
        {
            lock (s_lock)
            {
                if (s_contactViewModel == null)
                {
                    s_contactViewModel = new ContactManagerViewModel();
                }
                return s_contactViewModel;
            }
        }

        /// <summary>
        /// 短信页面的视图模型（唯一实例）
        /// </summary>
        static public SmsManagerViewModel GetSmsManagerViewModelUniqueInstance()
        {
            lock (s_lock)
            {
                if (s_smsManagerViewModel == null)
                {
                    s_smsManagerViewModel = new SmsManagerViewModel();
                }
                return s_smsManagerViewModel;
            }
        }

        /// <summary>
        /// 系统升级页面的视图模型（唯一实例）
        /// </summary>
        static public OtaManagerViewModel OtaViewModel
        {
            get
            {
                lock (s_lock)
                {
                    if (s_otaViewModel == null)
                    {
                        s_otaViewModel = new OtaManagerViewModel();
                    }
                    return s_otaViewModel;
                }
            }
        }

        /// <summary>
        /// 视频页面的视图模型（唯一实例）
        /// </summary>
        static internal PageVideoViewModel GetVideoViewModelUniqueInstance()
        {
            lock (s_lock)
            {
                if (s_videoViewModel == null)
                {
                    s_videoViewModel = new PageVideoViewModel();
                }
                return s_videoViewModel;
            }
        }

        /// <summary>
        /// 操作性统计，转给统计模块
        /// </summary>
        static public void Action(int id, int count, int duration = 0, string tag = "", string extraTag = null)
        {
            Elvidor.Statis.ModuleInterface.Action(id, count, duration, tag, extraTag);
        }
    }
}
