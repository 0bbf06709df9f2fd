/*
 * Wraps an external statistics service. StatisSource holds fixed source codes, PerformanceCounter
 * forwards to a threading counter, and ModuleInterface starts the service, records actions,
 * installs and phone details, and stops it again. StartupStatisServices configures and starts the
 * service, and Setup hooks program exit events and phone connection events. Each recording method
 * first asks for the running instance and does nothing when none is returned, so calls made before
 * startup or after shutdown are silently dropped. The two exit events undo Setup: one removes the
 * phone handlers, and the other stops the service and removes both exit handlers.
 */
using Yzf.Statistics;
using Elvidor;
using Elvidor.Phone;
using System;
using Elvidor.Config;
using System.Reflection;

namespace Elvidor.Statis
{
    /// <summary>
    /// 模块通用接口
    /// </summary>
    static class StatisSource
    {
        /// <summary>
        /// These are static readonly fields rather than const, so callers read them from this class
        /// at run time instead of having the values copied into their own compiled code.
        /// </summary>
        public static readonly string OnlineStore = "1001_";    //在线市场找应用
        public static readonly string PageHomeRecommendApp = "2001_01"; // 首页推荐应用
        public static readonly string UncompletedInstallTaskApp = "3001_01"; // 未完成任务-安装推荐应用
        public static readonly string MobileAppUpgrade = "4001_00";
        public static readonly string LocalApp = "5001_01";
        public static readonly string ApkUtilApp = "6001_01";
    }

    /// <summary>
    /// Shares its name with System.Diagnostics.PerformanceCounter, so a file importing both
    /// namespaces must qualify it. Each method forwards to the Yzf.Threading counter and keeps no
    /// state of its own.
    /// </summary>
    static class PerformanceCounter
    {
        public static void Set()
        {
            Yzf.Threading.PerformanceCounter.Set();
        }

        public static int Get()
        {
            return Yzf.Threading.PerformanceCounter.Get();
        }

        public static void Set1()
        {
            Yzf.Threading.PerformanceCounter.Set1();
        }

        public static int Get1()
        {
            return Yzf.Threading.PerformanceCounter.Get1();
        }

        public static void Set2()
        {
            Yzf.Threading.PerformanceCounter.Set2();
        }

        public static int Get2()
        {
            return Yzf.Threading.PerformanceCounter.Get2();
        }

        public static void Set3()
        {
            Yzf.Threading.PerformanceCounter.Set3();
        }

        public static int Get3()
        {
            return Yzf.Threading.PerformanceCounter.Get3();
        }
    }

    static class ModuleInterface
    {
        /// <summary>
        /// Does nothing; event wiring happens in Setup, and service startup in
        /// StartupStatisServices.
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// 统计初始化
        /// </summary>
        public static void Setup()
        {
            // Handlers are attached with +=, so calling Setup twice subscribes each handler twice,
            // and each event would then run it twice.
            Program.Instance.WpfApplicationExit += OnWpfApplicationExit;
            Program.Instance.AfterApplicationExit += Instance_AfterApplicationExit;
            // When the phone module returns null, only the exit handlers are attached and
            // connection changes are not tracked.
            IConnectionManager phoneConnectionManager = PhoneModuleInterface.ConnectionManager;
            if (phoneConnectionManager != null)
            {
                phoneConnectionManager.ConnectionEstablished += OnConnectionEstablished;
                phoneConnectionManager.ConnectionLosed += OnConnectionLosed;
            }
        }


        private static void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            IDeamonService deamon = Yzf.Statistics.Service.GetRunningInstance();
            if (deamon != null)
            {
                // Passing null for all five fields replaces the phone details set earlier through
                // UpdatePhoneInfo.
                deamon.ChangePhoneInfo(null, null, null, null, null);
            }
        }

        private static void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
        }

        /// <summary>
        /// 程序结束时的统计关闭
        /// </summary>
        private static void Instance_AfterApplicationExit(object sender, EventArgs e)
        {
            // The service is stopped first. Both exit handlers are then removed, so a repeated
            // exit notification does not call Stop again.
            Yzf.Statistics.Service.Stop();
            Program.Instance.WpfApplicationExit -= OnWpfApplicationExit;
            Program.Instance.AfterApplicationExit -= Instance_AfterApplicationExit;
        }

        private static void OnWpfApplicationExit(object sender, EventArgs e)
        {
            IConnectionManager phoneConnectionManager = PhoneModuleInterface.ConnectionManager;
            if (phoneConnectionManager != null)
            {
                // This mirrors the subscriptions in Setup. It reads ConnectionManager again, so it
                // removes the handlers from whichever instance is current at exit.
                phoneConnectionManager.ConnectionEstablished -= OnConnectionEstablished;
                phoneConnectionManager.ConnectionLosed -= OnConnectionLosed;
            }
        }

        /// <summary>
        /// 启动统计服务
        /// </summary>
        public static void StartupStatisServices()
        {
            string url = System.Configuration.ConfigurationManager.AppSettings["StatisticsUrl"];
            // In debug-server mode the StatisticsUrlDebug setting replaces the normal one. A
            // missing key yields null, which is passed on as is.
            if (ConfigService.SysProfile.IsDebugWebServer())
            {
                url = System.Configuration.ConfigurationManager.AppSettings["StatisticsUrlDebug"];
            }
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            string version = string.Format("{0}.{1}.{2}.{3}", assemblyName.Version.Major, assemblyName.Version.Minor, assemblyName.Version.Build, assemblyName.Version.Revision);
            Yzf.Statistics.Configurator.Config("MisaVan.exe", version, Elvidor.Directory.ModuleInterface.DirectoryService.GetProgramAppDataPath(), url);
            // Start comes after Config, so the service starts with the name, version, data path
            // and URL that were just set.
            Yzf.Statistics.Service.Start();
        }

        #region 模块统计
        /// <summary>
        /// 操作性统计
        /// </summary>
        /// <param name="id">操作ID（必填）</param>
        /// <param name="count">操作计数（可填0）</param>
        /// <param name="duration">操作耗时（可填0）</param>
        /// <param name="tag">操作标签（可填null）</param>
        public static void Action(int id, int count, int duration, string tag = "", string extraTag = null)
        {
            IDeamonService deamon = Yzf.Statistics.Service.GetRunningInstance();
            if (deamon != null)
            {
                // A null extraTag selects AppendAction. Any other value, including an empty
                // string, goes through AppendActionEx.
                if (extraTag == null)
                { 
                    // The service takes duration before count, the reverse of this method's
                    // parameter order.
                    deamon.AppendAction(id, tag, duration, count);
                }
                else
                { 
                    deamon.AppendActionEx(id, tag, duration, count, extraTag);
                }
            }
        }

        /// <summary>
        /// 操作性统计（无符号参数）
        /// </summary>
        public static void Action(uint id, uint count, uint duration, string tag, string extraTag = null)
        {
            // In an unchecked context, which is the default unless the project enables overflow
            // checking, a uint above int.MaxValue wraps: 4294967295 becomes -1. Unlike the int
            // overload, tag must be supplied here.
            Action((int)id, (int)count, (int)duration, tag, extraTag);
        }

        /// <summary>
        /// 安装统计
        /// </summary>
        /// <param name="package">包名</param>
        /// <param name="name">名称</param>
        /// <param name="version">版本号</param>
        /// <param name="channel">渠道</param>
        /// <param name="source">来源</param>
        public static void Install(string package, string name, string version, string channel, string source, string appWebId)
        {
            IDeamonService deamon = Yzf.Statistics.Service.GetRunningInstance();
            if (deamon != null)
            {
                deamon.AppendInstallAction(package, name, version, channel, source);
            }
        }

        /// <summary>
        /// 记录当前手机的信息
        /// </summary>
        /// <param name="imei"></param>
        /// <param name="brand"></param>
        /// <param name="model"></param>
        /// <param name="osVersion"></param>
        /// <param name="romVersion"></param>
        public static void UpdatePhoneInfo(string imei, string brand, string model, string osVersion, string romVersion)
        {
            IDeamonService deamon = Yzf.Statistics.Service.GetRunningInstance();
            if(deamon != null)
            {
                // Values are passed through unchanged; OnConnectionLosed later overwrites them all
                // with null.
                deamon.ChangePhoneInfo(imei, brand, model, osVersion, romVersion);
            }
        }
        #endregion

#region 细节过滤
        /// <summary>
        /// Empty means either nothing has been sent yet or the last successful call sent an empty
        /// string.
        /// </summary>
        static string s_userId = "";
        /// <summary>
        /// Each call with a running service flips the user value: the first call sends "1", the
        /// next sends an empty string, and the one after sends "1" again. With no running instance,
        /// s_userId stays as it was, so the next successful call still sends the value that was
        /// due.
        /// </summary>
        public static void SendQueuedItems()
        {
            if (s_userId == "")
            {
                IDeamonService deamon = Yzf.Statistics.Service.GetRunningInstance();
                if (deamon != null)
                {
                    deamon.ChangeUserInfo("1");
                    s_userId = "1";
                }
            }
            else
            {
                IDeamonService deamon = Yzf.Statistics.Service.GetRunningInstance();
                if (deamon != null)
                {
                    deamon.ChangeUserInfo("");
                    s_userId = "";
                }
            }
        }
#endregion
    }
}
