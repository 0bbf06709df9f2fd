/*
 * Decides when, and with which window, the app prompts the user about a connected phone, a first
 * install or a long gap since the last scan. It also keeps the popup settings supplied by the
 * server. Initialize loads those settings on a background task into the shared _popupConfigInfo,
 * falling back to cached user-profile values, and the getters read from it.
 * RequestMobilePluginPopup runs one PopupForConnectionModel whose completion picks a single popup
 * and records it as a bit in a daily flag that GetMobilePluginPopupCount counts.
 * RequestFirstSetupPopup races a 20-second timer against connection events so that at most one
 * setup window opens. Setup must run before any call that logs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Elvidor.Config;
using Elvidor.Log;
using Elvidor.OnlineStore;
using Elvidor.Phone;
using Elvidor.Statis;
using Elvidor.ViewModel;
using Elvidor.WebService;
using ws;

namespace Elvidor.PopupWnd
{
    public static class PopupModuleInterface
    {
        //空间不足提示阀值
        public const double AvailableStorageThreshold = 40.0;
        //系统内存不足提示阀值
        public const double AvailableMemoryThreshold = 40.0;

        /// <summary>
        /// Stays null until Setup runs, so RequestMobilePluginPopup and IsPromptWhenDeviceArrival
        /// depend on Setup having been called first.
        /// </summary>
        static log4net.ILog _logger;

        /// <summary>
        /// Shared by the background load in GetPopupConfig and the getters below. Until that load
        /// finishes, the getters return whatever defaults PopupConfigInfo starts with.
        /// </summary>
        static PopupConfigInfo _popupConfigInfo = new PopupConfigInfo();  

        /// <summary>
        /// Returns at once. The settings arrive later on a thread-pool task, so callers cannot
        /// assume the getters hold server values right after this call.
        /// </summary>
        public static void Initialize()
        {
            Task.Factory.StartNew(() =>
            {
                GetPopupConfig();               
            });
        }  

        /// <summary>
        /// Asks the web service for popup settings. On success it copies four values into
        /// _popupConfigInfo, adds each app package to NecessaryApps and writes the values plus the
        /// request time back to the user profile. On a null reply it reloads the four values from
        /// the profile, and NecessaryApps is left as it was.
        /// </summary>
        private static void GetPopupConfig()
        {
            try
            {
                DateTime reqTime = ConfigService.UserProfile.GetGarbageRequestTimeConfig();                
                var nowTime = DateTime.Now;
                TimeSpan timeSpan = nowTime - reqTime;                

                {
                    //重新请求服务器
                    var paraPopupConfig = WebServiceApi.PopupConfigApi(5000);
                    // A null reply counts as a failed request and selects the cache branch below.
                    if (paraPopupConfig != null)
                    {
                        _popupConfigInfo.PopupFrequency = paraPopupConfig.PopupFrequency;
                        _popupConfigInfo.PopupNecessaryCondition = paraPopupConfig.PopupNecessaryCondition;
                        _popupConfigInfo.PopupSdSpare = paraPopupConfig.PopupSdSpare;
                        _popupConfigInfo.PopupMemorySpare = paraPopupConfig.PopupMemorySpare;

                        // The list is created on first use and then added to, not replaced, so the
                        // lock in GetNecessaryApps always has an object to lock once a reply has
                        // been received.
                        if (_popupConfigInfo.NecessaryApps == null)
                        {
                            _popupConfigInfo.NecessaryApps = new List<string>();
                        }
                        foreach (var app in paraPopupConfig.AppsList)
                        {
                            _popupConfigInfo.NecessaryApps.Add(app.Package);
                        }
                                                
                        //更新缓存
                        ConfigService.UserProfile.SetPopupFrequency(
                            _popupConfigInfo.PopupFrequency);
                        ConfigService.UserProfile.SetPopupNecessaryCondition(
                            _popupConfigInfo.PopupNecessaryCondition);
                        ConfigService.UserProfile.SetPopupSdSpare(
                            _popupConfigInfo.PopupSdSpare);
                        ConfigService.UserProfile.SetPopupMemorySpare(
                            _popupConfigInfo.PopupMemorySpare);
                        // Stamps the moment of a successful fetch, so the cached values carry the
                        // time they came from the server.
                        ConfigService.UserProfile.SetPopupWebRequestTime(
                            DateTime.Now);                       
                    }
                    else //请求失败，从缓存中获取
                    {
                        _popupConfigInfo.PopupFrequency = ConfigService.UserProfile.GetPopupFrequency();                        
                        _popupConfigInfo.PopupNecessaryCondition = ConfigService.UserProfile.GetPopupNecessaryCondition();
                        _popupConfigInfo.PopupSdSpare = ConfigService.UserProfile.GetPopupSdSpare();
                        _popupConfigInfo.PopupMemorySpare = ConfigService.UserProfile.GetPopupMemorySpare();
                    }
                }                
            }
            catch (Exception logEx)
            {
                // When RecordException returns false the exception is rethrown. It then escapes
                // the task started by Initialize rather than being swallowed here.
                if (!DispatchedException.RecordException(logEx, "GetGarbageConfig"))
                {
                    throw;
                }
            }
        }

        //弹框频率配置
        public static int GetPopupFrequency()
        {            
            return _popupConfigInfo.PopupFrequency;
        }

        public static int GetPopupSdSpare()
        {
            return _popupConfigInfo.PopupSdSpare;
        }

        public static int GetPopupMemorySpare()
        {
            return _popupConfigInfo.PopupMemorySpare;
        }

        /// <summary>
        /// Returns a copy taken under a lock, so callers can enumerate the result while
        /// GetPopupConfig adds packages on another thread.
        /// </summary>
        public static List<string> GetNecessaryApps()
        {
            List<string> tmpNecessaryAppList = new List<string>();

            lock (_popupConfigInfo.NecessaryApps)
            {
                tmpNecessaryAppList.AddRange(_popupConfigInfo.NecessaryApps);               
            }

            return tmpNecessaryAppList;
        }

        public static void Setup()
        {
            _logger = Elvidor.Log.ModuleInterface.GetLogger("PopupWndModule");
        }

        //记录弹框下的手机ID
        public static string MobileIdDrivedLastPopupWnd { get; private set; }

        /// <summary>
        /// Prefers the connected phone's IMEI and falls back to its serial number when the IMEI is
        /// null. With no opened connection the previous value is kept.
        /// </summary>
        public static void SetMobileIdDrivedLastPopupWnd()
        {
            var conn = PhoneModuleInterface.GetOpenedConnection();
            if (conn != null)
            {
                MobileIdDrivedLastPopupWnd = conn.IMEI;
                if (MobileIdDrivedLastPopupWnd == null)
                {
                    MobileIdDrivedLastPopupWnd = conn.Serial;
                }
            }
        }

        /// <summary>
        /// Clears the recorded ID, so the property reads null until a popup records a phone again.
        /// </summary>
        public static void ResetMobileIdDrivedLastPopupWnd()
        {
            MobileIdDrivedLastPopupWnd = null;
        }

        //单例弹框模型模型，华丽的分割线-------------------------------->
        static PopupForConnectionModel _singleModel = null;

        /// <summary>
        /// Starts a connection popup only when none is running. A model whose Start returns false
        /// is dropped at once, so a later request can try again.
        /// </summary>
        public static void RequestMobilePluginPopup()
        {
            if (_singleModel == null)
            {
                _logger.Debug("MobilePluginPopup Request");

                // Throws unless called on the WPF UI thread, which keeps _singleModel from being
                // touched by two threads.
                System.Windows.Application.Current.Dispatcher.VerifyAccess();

                CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource);
                var mainWindow = System.Windows.Application.Current.MainWindow;
                _singleModel = new PopupForConnectionModel();
                // Completion is routed to OnPoupuOnConnectionModelCompleted, which also sets
                // _singleModel back to null.
                _singleModel.Completed += new Action(OnPoupuOnConnectionModelCompleted);
                bool isSuccess = _singleModel.Start();
                if (!isSuccess)
                {
                    _singleModel = null;
                }
            }
        }

        /// <summary>
        /// Picks exactly one outcome from the model's PopupFlagResult, checking storage, memory,
        /// app updates, necessary apps and moving apps in that order, then the charging prompt, and
        /// otherwise closes a non-regular main window. Each popup branch records a statistic and
        /// queues the window on the dispatcher. PrePopupWindow.NonSignalAndSet gates each window,
        /// and a shown window sets its own bit in the daily popup flag.
        /// </summary>
        static void OnPoupuOnConnectionModelCompleted()
        {
            bool isInitSetConfig = true;
            var userProfile = ConfigService.UserProfile;
            // Read once here and captured by the queued lambdas. Each lambda ORs its bit into this
            // snapshot before saving it.
            var flag = userProfile.GetPopupFlag();

            if (_singleModel.PopupFlagResult == PopupFlag.PF_STORGAGE_NOT_ENOUGH)
            {
                Elvidor.Statis.ModuleInterface.Action(11100, 1, 0,
                    "Storage=" + ((double)_singleModel.PopupDataResult).ToString("F0") + "%", "");
                // The flag and data are passed as BeginInvoke arguments, so they are evaluated
                // now, before _singleModel is cleared at the end of this method.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action<PopupFlag, double>((f, d) =>
                    {
                        if (PrePopupWindow.NonSignalAndSet())
                        {
                            SetMobileIdDrivedLastPopupWnd();
                            new PrePopupWindow(f) { AvailableStroagePercent = d, Owner = System.Windows.Application.Current.MainWindow }.Show();

                            // Storage popup bit. With the other bits below (0x0010, 0x0100,
                            // 0x1000, 0x100000, 0x00010000), GetMobilePluginPopupCount counts how
                            // many kinds were shown today.
                            flag |= 0x0001;
                            userProfile.SetPopupFlag(flag);
                        }
                    }),
                    _singleModel.PopupFlagResult, (double)_singleModel.PopupDataResult);
            }
            else if (_singleModel.PopupFlagResult == PopupFlag.PF_MEMORY_NOT_ENOUGH)
            {
                Elvidor.Statis.ModuleInterface.Action(11100, 1, 0,
                    "Memory=" + ((double)_singleModel.PopupDataResult).ToString("F0") + "%", "");
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action<PopupFlag, double>((f, d) =>
                    {
                        if (PrePopupWindow.NonSignalAndSet())
                        {
                            SetMobileIdDrivedLastPopupWnd();
                            new PrePopupWindow(f) { AvailableStroagePercent = d, Owner = System.Windows.Application.Current.MainWindow }.Show();

                            flag |= 0x0010;
                            userProfile.SetPopupFlag(flag);
                        }
                    }),
                    _singleModel.PopupFlagResult, (double)_singleModel.PopupDataResult);
            }
            else if (_singleModel.PopupFlagResult == PopupFlag.PF_UPDATE_APPS)
            {
                // For the update outcome PopupDataResult holds the app list, and its count is the
                // statistic detail.
                var updateApplicationList = (IList<InstalledApplication>)_singleModel.PopupDataResult;
                Elvidor.Statis.ModuleInterface.Action(11108, 1, 0,
                    updateApplicationList.Count.ToString(), "");
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action<PopupFlag, IList<InstalledApplication>>((f, d) =>
                    {
                        if (PrePopupWindow.NonSignalAndSet())
                        {
                            new PrePopupWindow(f) { UpdateApplicationList = d, Owner = System.Windows.Application.Current.MainWindow }.Show();

                            flag |= 0x0100;
                            userProfile.SetPopupFlag(flag);
                        }
                    }),
                    _singleModel.PopupFlagResult, updateApplicationList);
            }
            else if (_singleModel.PopupFlagResult == PopupFlag.PF_NECESSARY_APPS)
            {
                Elvidor.Statis.ModuleInterface.Action(11116, 1, 0, "", "");
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        if (PrePopupWindow.NonSignalAndSet())
                        {
                            new PrePopupWindow(PopupFlag.PF_NECESSARY_APPS) { Owner = System.Windows.Application.Current.MainWindow }.Show();

                            flag |= 0x1000;
                            // Makes the online store open the necessary-apps view when the user
                            // follows this popup.
                            OnlineStoreStaticModel.AutoNavigationNecessary = true;
                            userProfile.SetPopupFlag(flag);
                        }
                    }));
            }
            else if (_singleModel.PopupFlagResult == PopupFlag.PF_MOVE_APPS)
            {
                var moveApplicationList = (IList<InstalledApplication>)_singleModel.PopupDataResult;
                Elvidor.Statis.ModuleInterface.Action(11124, 1, 0,
                    moveApplicationList.Count.ToString(), "");
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action<PopupFlag, IList<InstalledApplication>>((f, d) =>
                    {
                        if (PrePopupWindow.NonSignalAndSet())
                        {
                            new PrePopupWindow(f) { MoveApplicationList = d, Owner = System.Windows.Application.Current.MainWindow }.Show();

                            flag |= 0x100000;
                            // Preselects the user-app page so that following the popup lands on
                            // it.
                            MainWindowModel.UniqueInstance.SetPageAppManageSelectedChildModule1(AppManageSelectedChildModule.UserApp);
                            userProfile.SetPopupFlag(flag);
                        }
                    }),
                    _singleModel.PopupFlagResult, moveApplicationList);
            }
            else if (IsPromptWhenDeviceArrival(true)
                && (flag & 0x00010000) != 0x00010000)
            {
                Elvidor.Statis.ModuleInterface.Action(11120, 1, 0, "", "");
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        if (PrePopupWindow.NonSignalAndSet())
                        {
                            new PrePopupWindow(PopupFlag.PF_CHARGING) { Owner = System.Windows.Application.Current.MainWindow }.Show();

                            flag |= 0x00010000;
                            MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.SdCardManage);
                            userProfile.SetPopupFlag(flag);
                        }
                    }));
            }
            else
            {
                // No popup is shown, so the recent-prompt time below is not refreshed and the
                // seven-day window keeps its earlier start.
                isInitSetConfig = false;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                         new Action(() =>
                         {
                             var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                             if (mainWindow != null
                                 && !mainWindow.IsRegularMode())
                             {
                                 mainWindow.Close();
                             }
                         }));
            }

            // Cleared here on the calling thread, not inside the queued lambdas, so the next
            // RequestMobilePluginPopup can start a new model right away.
            _singleModel = null;

            if (isInitSetConfig)
            {
                // Starts the seven-day quiet period checked by IsPromptWhenDeviceArrival(true).
                userProfile.SetRecentPromptAfter7DaysTime(DateTime.Now.ToLocalTime());
            }
        }
        //单例弹框模型，华丽的分割线<----------------------------------

        //长时间未扫描弹框
        public static void RequestLongTimeNonScanPopup()
        {
            // Must run on the UI thread because the window is created and shown here
            // synchronously.
            System.Windows.Application.Current.Dispatcher.VerifyAccess();

            CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource);
            var mainWindow = System.Windows.Application.Current.MainWindow;

            // Passes false, so only the NotPrompt setting blocks this popup and the seven-day rule
            // does not apply.
            if (!IsPromptWhenDeviceArrival(false))
            {
                var mainWnd = System.Windows.Application.Current.MainWindow as MainWindow;
                if(mainWnd != null && !mainWnd.IsRegularMode())
                {
                    mainWnd.Close();
                }
                return;
            }

            var userProfile = ConfigService.UserProfile;
            DateTime lastTime = userProfile.GetGarbageScanTimeConfig();
            var nowTime = DateTime.Now;
            TimeSpan timeSpan = nowTime - lastTime;
            // Truncates toward zero, so a gap of 9.8 days is reported as 9.
            int nDay = (int)timeSpan.TotalDays;
            // The scan time is overwritten only when the popup actually shows, so the next day
            // count starts from this popup.
            if (PrePopupWindow.NonSignalAndSet())
            {
                //记录弹框时间
                userProfile.SetGarbageScanTimeConfig(DateTime.Now);

                //长时间未扫描-手机弹框
                _logger.Error("(PF_NDAY_NO_SCAN) show popup");

                // Alternates between two popups on successive calls. Type 1 shows the
                // photo-management popup and resets the type to 0. Any other value shows the
                // no-scan popup and sets the type to 1.
                int nPopupType = userProfile.GetNDayPopupType();
                var popupFlag = PopupFlag.PF_NDAY_NO_SCAN;
                if (nPopupType == 1)
                {
                    Elvidor.Statis.ModuleInterface.Action(11164, 1, 0,
                        nDay.ToString() + "Days", "");
                    popupFlag = PopupFlag.PF_MANAGE_PHOTOS;
                    userProfile.SetNDayPopupType(0);
                    MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                        MobileManageSelectedChildModule.PictureManage);
                }
                else
                {
                    Elvidor.Statis.ModuleInterface.Action(11160, 1, 0,
                        nDay.ToString() + "Days", "");
                    userProfile.SetNDayPopupType(1);
                }

                new PrePopupWindow(popupFlag) { NonScanDays = nDay, Owner = System.Windows.Application.Current.MainWindow }.Show();
            }
        }


        //初装弹框
        static Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Decides which setup window opens. It is set to the clean-garbage variant only when a
        /// connection arrives within 20 seconds.
        /// </summary>
        static PopupFlag pfSetup = PopupFlag.PF_FIRST_SETUP;

        /// <summary>
        /// Non-null once a setup window has been shown, and checked under setupObj so the three
        /// paths below open at most one window.
        /// </summary>
        public static PrePopupGarbageCleanWindow window = null;
        public static readonly object setupObj = new object();
        /// <summary>
        /// When true, the first path to finish still stops the timer and unsubscribes but shows no
        /// window.
        /// </summary>
        public static bool isCancelWelcomePage = false;

        //初装弹框条件参考：1. 手机连上 20s； 2. 始终没有连上手机，20s
        public static void RequestFirstSetupPopup()
        {
            stopwatch.Start();

            var cm = PhoneModuleInterface.ConnectionManager;
            if (cm != null)
            {
                cm.ConnectionEstablished += OnConnectionManagerConnectionEstablishedForSetup;
                cm.ConnectFailed += OnConnectionManagerConnectFailedForSetup;
            }

            Task.Factory.StartNew(() =>
            {
                // Polls once a second, so the timeout path fires between 20 and about 21 seconds
                // after start, or stops early once a handler stops the stopwatch.
                while (stopwatch.IsRunning && stopwatch.ElapsedMilliseconds <= 20000)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                // A stopped stopwatch means a connection handler already handled the popup, so the
                // timer path does nothing.
                if (!stopwatch.IsRunning)
                {
                    return;
                }
                // Invoke blocks this worker until the UI thread has run the block, and window
                // creation stays on the dispatcher thread.
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    lock (setupObj)
                    {
                        pfSetup = PopupFlag.PF_FIRST_SETUP;
                        Elvidor.Statis.ModuleInterface.Action(11153, 1, 0,
                            "SetupAfterNoConnect", null);
                        if (window == null)
                        {
                            stopwatch.Stop();
                            if (cm != null)
                            {
                                cm.ConnectionEstablished -= OnConnectionManagerConnectionEstablishedForSetup;
                                cm.ConnectFailed -= OnConnectionManagerConnectFailedForSetup;
                            }
                            if (!isCancelWelcomePage)
                            {
                                window = new PrePopupGarbageCleanWindow(pfSetup);
                                window.Owner = System.Windows.Application.Current.MainWindow;
                                window.Show();
                            }
                        }
                    }
                }));
            }
            );
        }

        /// <summary>
        /// A failed connection opens the plain first-setup window at once, without waiting for the
        /// 20 seconds.
        /// </summary>
        static void OnConnectionManagerConnectFailedForSetup(ConnectionDeviceAbstract obj)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                new System.Action(() =>
                {
                    lock (setupObj)
                    {
                        pfSetup = PopupFlag.PF_FIRST_SETUP;
                       
                        Elvidor.Statis.ModuleInterface.Action(11153, 1, 0,
                            "SetupAfterConnectFailed", null);
                        if (window == null)
                        {
                            stopwatch.Stop();
                            var cm = PhoneModuleInterface.ConnectionManager;
                            if (cm != null)
                            {
                                cm.ConnectionEstablished -= OnConnectionManagerConnectionEstablishedForSetup;
                                cm.ConnectFailed -= OnConnectionManagerConnectFailedForSetup;
                            }

                            if (!isCancelWelcomePage)
                            {
                                window = new PrePopupGarbageCleanWindow(pfSetup);
                                window.Owner = System.Windows.Application.Current.MainWindow;
                                window.Show();
                            }
                        }
                    }
                }));
        }

        static void OnConnectionManagerConnectionEstablishedForSetup(ConnectionDeviceAbstract obj)
        {
            // A connection after the 20-second limit is ignored here, and the timer path shows the
            // plain setup window instead.
            if (stopwatch.ElapsedMilliseconds <= 20000)
            {                
                System.Windows.Application.Current.Dispatcher.Invoke(
                    new System.Action(() =>
                    {
                        lock (setupObj)
                        {
							//设置清理垃圾按钮弹框标志
                            pfSetup = PopupFlag.PF_FIRST_SETUP_CLEAN_GARBAGE; 
                            Elvidor.Statis.ModuleInterface.Action(11153, 1, 0,
                                "SetupAfterConnected", null);
                            if (window == null)
                            {
                                stopwatch.Stop();
                                var cm = PhoneModuleInterface.ConnectionManager;
                                if (cm != null)
                                {
                                    cm.ConnectionEstablished -= OnConnectionManagerConnectionEstablishedForSetup;
                                    cm.ConnectFailed -= OnConnectionManagerConnectFailedForSetup;
                                }
                                
                                if (!isCancelWelcomePage)
                                {
                                    window = new PrePopupGarbageCleanWindow(pfSetup);
                                    window.Owner = System.Windows.Application.Current.MainWindow;
                                    window.Show();
                                }
                            }
                        }
                    }));
            }
        }

        //手机接入弹框，取得当日手机接入弹框的次数
        public static int GetMobilePluginPopupCount()
        {
            var userProfile = ConfigService.UserProfile;
            DateTime lastTime = userProfile.GetLastPopupTimeConfig();
            DateTime nowTime = DateTime.Now.ToLocalTime();

            bool isNewDay = (
                nowTime.Year == lastTime.Year &&
                nowTime.Month == lastTime.Month &&
                nowTime.Day == lastTime.Day
                );

            if (!isNewDay)
            {
                userProfile.SetLastPopupTimeConfig(nowTime);
                userProfile.SetPopupFlag(0);
                return 0;
            }
            int flag = userProfile.GetPopupFlag();
            int result = 0;
            while (flag != 0)
            {
                flag &= (flag - 1);
                result++;
            }
            return result;
        }

        /// <summary>
        /// Returns false when the profile says NotPrompt. With isCheck7Day true and the
        /// PromptAfter7Days setting, it returns false if the last recorded prompt was at most 7
        /// days ago: a prompt 3 days back gives 3 &lt;= 7, so false, while one 8 days back gives
        /// true. All other cases return true.
        /// </summary>
        public static bool IsPromptWhenDeviceArrival(bool isCheck7Day)
        {
            bool result = true;
            var userProfile = ConfigService.UserProfile;
            DevicePrompt devicePrompt = userProfile.GetDevicePrompt();

            if(devicePrompt == DevicePrompt.NotPrompt)
            {
                result = false;
            }
            else
            {
                if(isCheck7Day && devicePrompt == DevicePrompt.PromptAfter7Days)
                {
                    DateTime recentTime = userProfile.GetRecentPromptAfter7DaysTime();
                    DateTime nowTime = DateTime.Now.ToLocalTime();
                    _logger.DebugFormat("IsPromptWhenDeviceArrival now is {0}, last is {1}",nowTime.ToString(), recentTime.ToString());
                    // Uses fractional days, so exactly 7.0 days still blocks and the prompt is
                    // allowed again only after that.
                    if ((nowTime - recentTime).TotalDays <= 7)
                    {
                        result = false;
                    }
                }
                else
                {
                    result = true;
                }
            }

            _logger.DebugFormat("IsPromptWhenDeviceArrival isCheck7Day is {0}, isPrompt is {1}", isCheck7Day, result);
            return result;
        }

    }
}
