/*
 * Decides, after a phone connects, whether one kind of popup should be shown and with which data.
 * Start subscribes to connection and phone-model events, creates five manual-reset events and
 * launches a worker task. The worker waits on those events in a fixed order, each with its own
 * timeout. Each event callback detaches itself, computes a candidate flag and data into shared
 * volatile fields, then signals its event. When the worker finishes waiting, it tears down through
 * UnSetup and raises Completed, after which PopupFlagResult and PopupDataResult hold the outcome.
 */
using System;
using System.Threading;
using Elvidor.Config;
using Elvidor.GarbageClean.Internal;
using Elvidor.Log;
using Elvidor.Phone;
using StatisModuleInterface = Elvidor.Statis.ModuleInterface;
using System.Collections.Generic;
using log4net;
using System.Linq;
using System.Threading.Tasks;

namespace Elvidor.PopupWnd
{
    /// <summary>
    /// 连接后弹窗的逻辑模型
    /// </summary>
    class PopupForConnectionModel
    {
        /// <summary>
        /// Every WaitOne timeout is constant × TIMER_GRAIN × 1000 milliseconds, so with a grain of
        /// 1 the connection-begin wait is 4 × 1 × 1000 = 4000 ms.
        /// </summary>
        private const int TIMER_GRAIN                   =    1;         //检测等待条件的粒度
        private const int CONNECTION_BEGIN_TIMEOUT      =    4;         //等待检测到手机连接的超时时间
        private const int CONNECTED_TIMEOUT             =    20;        //设备建立连接时跳转的时间
        private const int STORAGE_OKAY_TIMEOUT          =    4;         //内存跟空间均满足条件的等待时间
        private const int UPDATE_OKAY_TIMEOUT           =    20;        //应用列表更新跳转的时间
        private const int APP_OKAY_TIMEOUT              =    20;        //应用安装列表跳转的时间

        /// <summary>
        /// This is a percentage that the constructor reads once from the garbage-clean config's
        /// PopupSpace. The storage callback compares available/capacity × 100 against it.
        /// </summary>
        private readonly double _availableStorageThreshold = 0;   //判断可用容量的比例阈值
        private readonly ILog _logger;

        /// <summary>
        /// Start sets this to true only after all five events exist, and UnSetup clears it before
        /// disposing them. Callbacks check it before calling Set or writing results, so a callback
        /// arriving outside that window skips both.
        /// </summary>
        private volatile bool _vaildState = false;      //准备好事件，有效状态为true，无效状态为false，当无效状态的时候线程会跳过设置事件
        private ManualResetEvent _eventConnectBegin = null;    //准备好事件--设备开始连接
        private ManualResetEvent _eventConnected = null;       //准备好事件--设备已建立连接
        private ManualResetEvent _eventStorageLoaded = null;   //准备好事件--手机可用容量和应用内存信息已取得
        private ManualResetEvent _eventUpdateLoaded = null;    //准备好事件--手机应用升级列表已取得
        private ManualResetEvent _eventAppLoaded = null;       //准备好事件--手机应用安装列表已取得
        //数据集
        private volatile bool _isNeedMoveApps = false;  //需要移动应用

        /// <summary>
        /// This task runs TaskMethod once per Start and is not awaited anywhere in this class.
        /// </summary>
        private Task _task = null;          //等待合适的条件然后弹窗的线程
        /// <summary>
        /// Callbacks on other threads write this together with _poupData. Whatever was written last
        /// is what the *Result properties expose.
        /// </summary>
        private volatile PopupFlag _popupFlag;   //通知弹窗的条件
        private volatile object _poupData;       //通知弹窗的数据

        public event Action Completed;      //弹窗完成事件
        /// <summary>
        /// The connection-established callback recomputes this from the device's most recent
        /// upgrade-popup date. When the date is today, it becomes false, which makes the worker
        /// skip the update wait and the update callback skip its list query.
        /// </summary>
        private volatile bool _needCallUpdate = true;   //是否需要请求是否满足升级条件，如果设备当天升级插件提醒弹窗很多次了，那么假定自己认为满足弹窗当天的设备链接弹窗请求设备的是否满足升级条件是没有必要的

        //ctor 
        public PopupForConnectionModel()
        {
            // The logger and the storage threshold are fixed at construction. A config change made
            // after that point is not seen by this instance.
            _logger = ModuleInterface.GetLogger("PopupWndModule");
            GarbageConfigInfo info = ConfigService.UserProfile.GetGarbageConfig();
            _availableStorageThreshold = info.PopupSpace;
        }

        /// <summary>
        /// 通知弹窗的条件
        /// </summary>
        public PopupFlag PopupFlagResult
        {
            get { return _popupFlag; }
        }

        /// <summary>
        /// 通知弹窗的数据
        /// </summary>
        public object PopupDataResult
        {
            get { return _poupData;}
        }

        /// <summary>
        /// 计算可用磁盘空间的阈值
        /// </summary>
        public double AvailableStorageThreshold
        {
            get { return _availableStorageThreshold; }
        }

        /// <summary>
        /// 计算可用内的阈值
        /// </summary>
        public double AvailableMemoryThreshold
        {
            // Unlike the storage threshold, this is read from PopupModuleInterface on every
            // access.
            get { return PopupModuleInterface.AvailableMemoryThreshold; }
        }

        /// <summary>
        /// 事件挂钩/解钩 手机开始连接
        /// </summary>
        /// <param name="hook"></param>
        private void HookConnectionBegin(bool hook)
        {
            // The _hookConnectionBegin guard makes repeated hook or unhook calls harmless, so the
            // callback can unhook itself and UnSetup can unhook again without error. If the
            // connection manager is null, the flag stays unchanged and a later call can retry.
            if (hook)
            {
                if (!_hookConnectionBegin)
                {
                    IConnectionManager conMan = PhoneModuleInterface.ConnectionManager;
                    if (null != conMan)
                    {
                        conMan.ConnectBegin += new Action<ConnectionDeviceAbstract>(OnConnectionManagerConnectBegin);
                        _hookConnectionBegin = true;
                    }
                }
            }
            else
            {
                if (_hookConnectionBegin)
                {
                    IConnectionManager conMan = PhoneModuleInterface.ConnectionManager;
                    if (null != conMan)
                    {
                        // A freshly created delegate for the same instance method compares equal
                        // to the subscribed one, so this removes the earlier subscription.
                        conMan.ConnectBegin -= new Action<ConnectionDeviceAbstract>(OnConnectionManagerConnectBegin);
                        _hookConnectionBegin = false;
                    }
                }
            }
        }

        /// <summary>
        /// This records whether ConnectBegin is currently subscribed. The hook methods and the
        /// self-unhooking callback are the only writers.
        /// </summary>
        private volatile bool _hookConnectionBegin = false;

        /// <summary>
        /// 事件挂钩/解钩 手机已经建立连接
        /// </summary>
        /// <param name="hook"></param>
        private void HookConnectionEstablished(bool hook)
        {
            if (hook)
            {
                if (!_hookConnectionEstablished)
                {
                    IConnectionManager conMan = PhoneModuleInterface.ConnectionManager;
                    if (null != conMan)
                    {
                        conMan.ConnectionEstablished += new Action<ConnectionDeviceAbstract>(OnConnectionManagerConnectionEstablished);
                        _hookConnectionEstablished = true;
                    }
                }
            }
            else
            {
                if (_hookConnectionEstablished)
                {
                    IConnectionManager conMan = PhoneModuleInterface.ConnectionManager;
                    if (null != conMan)
                    {
                        conMan.ConnectionEstablished -= new Action<ConnectionDeviceAbstract>(OnConnectionManagerConnectionEstablished);
                        _hookConnectionEstablished = false;
                    }
                }
            }
        }

        private volatile bool _hookConnectionEstablished = false;

        /// <summary>
        /// 事件挂钩/解钩 存储空间信息已取出
        /// </summary>
        /// <param name="hook"></param>
        private void HookStorageLoaded(bool hook)
        {
            if (hook)
            {
                if (!_hookStorageLoaded)
                {
                    // This follows the same guarded pattern as the connection hooks. Storage,
                    // update and app-list hooks all attach to PhoneModuleInterface.PhoneModel
                    // instead of the connection manager.
                    IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                    if (null != phoneModel)
                    {
                        phoneModel.StorageSummaryLoaded += new EventHandler<ThreeStorageEventArgs>(OnPhoneModelStorageSummaryLoaded);
                        _hookStorageLoaded = true;
                    }
                }
            }
            else
            {
                if (_hookStorageLoaded)
                {
                    IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                    if (null != phoneModel)
                    {
                        phoneModel.StorageSummaryLoaded -= new EventHandler<ThreeStorageEventArgs>(OnPhoneModelStorageSummaryLoaded);
                        _hookStorageLoaded = false;
                    }
                }
            }
        }

        private volatile bool _hookStorageLoaded = false;

        /// <summary>
        /// 事件挂钩/解钩 插件升级列表已取出
        /// </summary>
        /// <param name="hook"></param>
        private void HookUpdateLoaded(bool hook)
        {
            if (hook)
            {
                if (!_hookUpdateLoaded)
                {
                    IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                    if (null != phoneModel)
                    {
                        phoneModel.UpdateSummaryLoaded += new EventHandler(OnPhoneModelUpdateSummaryLoaded);
                        _hookUpdateLoaded = true;
                    }
                }
            }
            else
            {
                if (_hookUpdateLoaded)
                {
                    IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                    if (null != phoneModel)
                    {
                        phoneModel.UpdateSummaryLoaded -= new EventHandler(OnPhoneModelUpdateSummaryLoaded);
                        _hookUpdateLoaded = false;
                    }
                }
            }
        }

        private volatile bool _hookUpdateLoaded = false;

        /// <summary>
        /// 事件挂钩/解钩 插件安装列表已取出
        /// </summary>
        /// <param name="hook"></param>
        private void HookAppLoaded(bool hook)
        {
            if (hook)
            {
                if (!_hookAppLoaded)
                {
                    IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                    if (null != phoneModel)
                    {
                        phoneModel.AppSummaryLoaded += new EventHandler<AppListEventArgs>(OnPhoneModelAppSummaryLoaded);
                        _hookAppLoaded = true;
                    }
                }
            }
            else
            {
                if (_hookAppLoaded)
                {
                    IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                    if (null != phoneModel)
                    {
                        phoneModel.AppSummaryLoaded -= new EventHandler<AppListEventArgs>(OnPhoneModelAppSummaryLoaded);
                        _hookAppLoaded = false;
                    }
                }
            }
        }

        private volatile bool _hookAppLoaded = false;

        /// <summary>
        /// Hooks are attached first and the events are created afterwards. A callback firing in
        /// between sees _vaildState still false and does not touch the null events.
        /// </summary>
        public bool Start()
        {
            //初始化
            HookConnectionBegin(true);
            HookConnectionEstablished(true);
            HookStorageLoaded(true);
            HookUpdateLoaded(true);
            HookAppLoaded(true);

            // All events start non-signaled, so each WaitOne in the worker blocks until its
            // callback calls Set or the timeout expires.
            _eventConnectBegin = new ManualResetEvent(false);
            _eventConnected = new ManualResetEvent(false);
            _eventStorageLoaded = new ManualResetEvent(false);
            _eventUpdateLoaded = new ManualResetEvent(false);
            _eventAppLoaded = new ManualResetEvent(false);

            _vaildState = true;
            // Start returns true unconditionally without waiting for the task, and completion is
            // reported only through Completed.
            _task = Task.Factory.StartNew(TaskMethod);
            return true;
        }

        /// <summary>
        /// 非初始化
        /// </summary>
        private void UnSetup()
        {
            //取消事件钩子
            HookConnectionBegin(false);
            // Callbacks that already fired have unhooked themselves, so for them the guard flags
            // turn these calls into no-ops.
            HookConnectionEstablished(false);
            HookStorageLoaded(false);
            HookUpdateLoaded(false);

            //发消息阻止等待
            _vaildState = false;

            //清除
            _eventConnectBegin.Dispose();    //准备好事件--设备开始连接
            // Each event is disposed and nulled, so a later Start builds fresh ones.
            _eventConnectBegin = null;
            _eventConnected.Dispose();       //准备好事件--设备已建立连接
            _eventConnected = null;
            _eventStorageLoaded.Dispose();   //准备好事件--手机可用容量和应用内存信息已取得
            _eventStorageLoaded = null;
            _eventUpdateLoaded.Dispose();    //准备好事件--手机应用升级列表已取得
            _eventUpdateLoaded = null;
            _eventAppLoaded.Dispose();       //准备好事件--手机应用安装列表已取得
            _eventAppLoaded = null;
        }

        /// <summary>
        /// 检测磁盘或者内存是否满足弹窗条件的measureFunc
        /// </summary>
        /// <returns></returns>
        private bool IsWaitStorageOkay()
        {
            //存储空间不够 内存不够
            UserProfile profile = ConfigService.UserProfile;
            // This reads the persisted popup bitmask and returns true only when neither the
            // storage-low bit nor the memory-low bit is set. For example, a mask containing just
            // the update-apps bit still returns true.
            int ret = profile.GetPopupFlag();
            //只要有一个弹窗就无法再次弹出
            bool flag = (0 == (ret & ((int)PopupFlag.PF_STORGAGE_NOT_ENOUGH))) && (0 == (ret & ((int)PopupFlag.PF_MEMORY_NOT_ENOUGH))); 
            return flag;
        }

        /// <summary>
        /// 检测应用升级是否需要弹窗的measureFunc
        /// </summary>
        /// <returns></returns>
        private bool IsWaitUpdateApps()
        {
            //应用升级
            UserProfile profile = ConfigService.UserProfile;
            int ret = profile.GetPopupFlag();
            // This returns true while the update-apps bit is clear in the profile's popup mask.
            bool flag = 0 == (ret & ((int)PopupFlag.PF_UPDATE_APPS));
            return flag;
        }

        /// <summary>
        /// 检测应用绿色的measureFunc
        /// </summary>
        /// <returns></returns>
        private bool IsWaitNecessaryApps()
        {
            //需要安装必备应用
            UserProfile profile = ConfigService.UserProfile;
            int ret = profile.GetPopupFlag();
            // This returns true while the necessary-apps bit is clear in the profile's popup mask.
            bool flag = 0 == (ret & ((int)PopupFlag.PF_NECESSARY_APPS));
            return flag;
        }

        /// <summary>
        /// 检测应用移动到内存的measureFunc
        /// </summary>
        /// <returns></returns>
        private bool IsWaitMoveApps()
        {
            //手机存储空间富余
            UserProfile profile = ConfigService.UserProfile;
            int ret = profile.GetPopupFlag();
            // This returns true while the move-apps bit is clear in the profile's popup mask.
            bool flag = 0 == (ret & ((int)PopupFlag.PF_MOVE_APPS));
            return flag;
        }

        /// <summary>
        /// 工作线程（弹窗）
        /// </summary>
        private void TaskMethod()
        {
            try
            {
                // The first branch ends the run immediately when device-arrival prompts are off or
                // today's popup count has reached the configured frequency. For example, a count
                // of 1 against a frequency of 1 skips every wait.
                if (!PopupModuleInterface.IsPromptWhenDeviceArrival(true) ||
                    (PopupModuleInterface.GetMobilePluginPopupCount() >= PopupModuleInterface.GetPopupFrequency()))
                {
                    _logger.DebugFormat("No need Prompt or count limit!, PopupCount is {0}, Frequency is {1}",
                        PopupModuleInterface.GetMobilePluginPopupCount(),
                        PopupModuleInterface.GetPopupFrequency());
                }
                else if (!IsWaitStorageOkay() &&
                    !IsWaitUpdateApps() &&
                    !IsWaitNecessaryApps() &&
                    !IsWaitMoveApps())
                {
                    // When all four checks are false, every popup bit is already set in the
                    // profile, so nothing is waited for and the task goes straight to cleanup.
                    _logger.Debug("no wait connect");
                }
                //1 等待手机连接开始
                else if (!_eventConnectBegin.WaitOne(CONNECTION_BEGIN_TIMEOUT * TIMER_GRAIN * 1000))
                {
                    // If no connection begins within 4000 ms, the later steps are skipped
                    // entirely.
                    _logger.Debug("WaitFor ConnectBegin Timeout");
                }
                //2 建立连接
                else if (!_eventConnected.WaitOne(CONNECTED_TIMEOUT * TIMER_GRAIN * 1000))
                {
                    // A connected timeout of 20 × 1 × 1000 = 20000 ms is also recorded as a
                    // statistics action before the task gives up.
                    StatisModuleInterface.Action(11150,1,0,"","");
                    _logger.Debug("WaitFor Connected Timeout");
                }
                else
                {
                    //3 等待手机存储空间信息取出好
                    if (IsWaitStorageOkay() || IsWaitMoveApps())
                    {
                        // The storage summary is awaited for 4000 ms, but only when a storage or
                        // move popup is still possible. On timeout the task still continues to the
                        // update and app steps.
                        if (!_eventStorageLoaded.WaitOne(STORAGE_OKAY_TIMEOUT * TIMER_GRAIN * 1000))
                        {
                            _logger.Debug("WaitFor StorageLoaded Timeout");
                        }
                    }
                    //如果之前满足弹窗条件了，那么之前的手机存储满足弹窗条件比应用更新弹窗优先处理，不弹窗应用更新。
                    if (PopupFlag.PF_NONE == _popupFlag)
                    {
                        //4 等待应用升级列表信息取得好
                        bool updateLoaded = false;
                        // Reaching this step requires that no storage or memory flag was set. The
                        // update list is awaited only if the update popup is possible and the
                        // device has not had an upgrade popup today.
                        if (IsWaitUpdateApps() && _needCallUpdate)
                        {
                            updateLoaded = _eventUpdateLoaded.WaitOne(UPDATE_OKAY_TIMEOUT * TIMER_GRAIN * 1000);
                            if (!updateLoaded)
                            {
                                _logger.Debug("WaitFor UpdateInfoLoaded Timeout");
                            }
                        }
                        //5 等待应用列表信息取得好
                        if (!updateLoaded && ((IsWaitNecessaryApps()) || ((IsWaitMoveApps()) && (_isNeedMoveApps))))
                        {
                            // The app list is awaited only if no update event was signalled. For
                            // example, when the update wait returns true within 20000 ms, this
                            // wait is skipped even if the update callback set no flag.
                            if (!_eventAppLoaded.WaitOne(APP_OKAY_TIMEOUT * TIMER_GRAIN * 1000))
                            {
                                _logger.Debug("WaitFor AppInfoLoaded Timeout");
                            }
                        }
                    }
                }

                // UnSetup runs before Completed is raised, so handlers see the event hooks
                // detached and _vaildState false, and later callbacks write nothing.
                UnSetup();

                //结束
                Action completed = Completed;
                // Completed is copied to a local so that a concurrent unsubscribe between the null
                // check and the call cannot leave it null.
                if (null != completed)
                {
                    completed();
                }
            }
            catch (Exception ex)
            {
                // An exception is swallowed here only when DispatchedException.RethrowInGui
                // returns true. Otherwise it is rethrown on the task.
                if (!DispatchedException.RethrowInGui(ex))
                {
                    throw;
                }
            }
        }

        //--------------------------
        // 事件回调
        //--------------------------

        /// <summary>
        /// 回调 手机开始连接
        /// </summary>
        /// <param name="obj"></param>
        private void OnConnectionManagerConnectBegin(ConnectionDeviceAbstract obj)
        {

            //取消事件钩子
            HookConnectionBegin(false);
            // The event is signalled only while the application is not halting and the model is in
            // its valid window.
            if (!Program.Instance.IsHalting && _vaildState)
            {
                //设置准备好事件
                _eventConnectBegin.Set();
            }
        }

        /// <summary>
        /// 回调 手机已经建立连接
        /// </summary>
        /// <param name="obj"></param>
        private void OnConnectionManagerConnectionEstablished(ConnectionDeviceAbstract obj)
        {
            //取消事件钩子
            HookConnectionEstablished(false);

            // DateTime.MinValue is used when there is no current connection. Its year 1 never
            // matches today, so _needCallUpdate becomes true.
            DateTime dateTime = DateTime.MinValue;
            if (obj.CurrentConnection != null)
            {
                dateTime = ConfigService.UserProfile.GetOnePhoneRecentUpgradePopupTime(obj.CurrentConnection.IMEI);
            }
            DateTime now = DateTime.Now;
            // Only the calendar day is compared. For example, an upgrade popup at 08:00 today
            // makes the update step skip on a connection at 23:00 the same day.
            if (dateTime.Year == now.Year && dateTime.Month == now.Month && dateTime.Day == now.Day)
            {
                _needCallUpdate = false;
            }
            else
            {
                _needCallUpdate = true;
            }

            if (!Program.Instance.IsHalting && _vaildState)
            {
                //设置准备好事件
                _eventConnected.Set();
            }
        }

        /// <summary>
        /// 回调 可用容量和应用内存信息已取得
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPhoneModelStorageSummaryLoaded(object sender, ThreeStorageEventArgs e)
        {
            //取消事件钩子
            HookStorageLoaded(false);
            // The storage and memory percentages are computed only when the event arguments are
            // non-null. If they are null the event is never set, and the worker waits out its 4000
            // ms.
            if (!Program.Instance.IsHalting && _vaildState && null != e)
            {
                StorageInfo memory = e.Memory;
                StorageInfo storage = e.MergedStorage;

                //设置FLAG
                PopupFlag flag = PopupFlag.PF_NONE;
                double percent = 0.0;
                if (0 < storage.Capacity)
                {
                    // For example, 3 GB available of 60 GB gives 5.0. With zero capacity the
                    // percentage stays 0.0, so any non-negative threshold marks storage as low.
                    percent = storage.Available * 100.0 / storage.Capacity;
                }
                if (percent <= AvailableStorageThreshold)
                {
                    //设备可用容量不足
                    flag = PopupFlag.PF_STORGAGE_NOT_ENOUGH;
                }
                else
                {
                    // Memory is checked only when storage is not low. If memory capacity is zero,
                    // percent keeps the storage value computed above.
                    if (0 < memory.Capacity)
                    {
                        percent = memory.Available * 100.0 / memory.Capacity;
                    }
                    if (percent <= AvailableMemoryThreshold)
                    {
                        //设备可用内存不足
                        flag = PopupFlag.PF_MEMORY_NOT_ENOUGH;
                    }
                }

                if (PopupFlag.PF_MEMORY_NOT_ENOUGH == flag ||
                    PopupFlag.PF_STORGAGE_NOT_ENOUGH == flag)
                {
                    //确认有效
                    if (IsWaitStorageOkay() && _vaildState)
                    {
                        // The flag is written only if the profile still allows a storage or memory
                        // popup. The data is the percentage floored at 5.0, so for example 2.1
                        // becomes 5.0.
                        _popupFlag = flag;
                        _poupData = Math.Max(5.0, percent);
                    }
                }
                //手机可用磁盘空间富余
                if (storage.Available > (ulong)(PopupModuleInterface.GetPopupSdSpare()* 1024L * 1024L))
                {
                    // The SD spare is configured in megabytes and converted to bytes. The default
                    // of 200 becomes 200 × 1024 × 1024 = 209715200 bytes.
                    _isNeedMoveApps = true;
                }

                //设置准备好事件
                _eventStorageLoaded.Set();
            }
        }

        /// <summary>
        /// 回调 插件升级列表已取得
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPhoneModelUpdateSummaryLoaded(object sender, EventArgs e)
        {
            //取消事件钩子
            HookUpdateLoaded(false);

            if (!Program.Instance.IsHalting && _vaildState)
            {
                // The update list is queried only when today has not already had an upgrade popup.
                // The ready event is set either way, which lets the worker skip the app-list step.
                IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                if (null != phoneModel)
                {
                    if (_needCallUpdate)
                    {
                        IList<InstalledApplication> list = phoneModel.TakeInstalledUpdatableApplications();
                        // A null or empty list leaves the flag untouched, so no update popup is
                        // chosen.
                        if (null != list && 0 < list.Count)
                        {
                            //设置FLAG
                            if (IsWaitUpdateApps())
                            {
                                if (_vaildState)
                                {
                                    // The data for the update popup is the list of installed
                                    // updatable applications itself.
                                    _popupFlag = PopupFlag.PF_UPDATE_APPS;
                                    _poupData = list;
                                }
                            }
                        }
                    }
                }

                //设置准备好事件
                _eventUpdateLoaded.Set();
            }
        }

        /// <summary>
        /// 回调 应用安装列表已取得
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPhoneModelAppSummaryLoaded(object sender, EventArgs e)
        {
            //取消事件钩子
            HookAppLoaded(false);

            if (!Program.Instance.IsHalting && _vaildState)
            {
                IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
                if (null != phoneModel)
                {

                    // The app list is processed only when it is non-null and non-empty. The ready
                    // event is still set in every case that passes the halting and validity check.
                    IList<InstalledApplication> list = phoneModel.TakeInstalledUserApplications();
                    if (null != list && 0 < list.Count)
                    {
                        ulong size = 0;
                        foreach (var app in list)
                        {
                            // The sum covers only apps whose IsCanRemove is true, each app's
                            // FileSize cast to ulong and accumulated in bytes.
                            if (app.IsCanRemove)
                            {
                                size += (ulong)(app.FileSize);
                            }
                        }

                        // The logged spare value is the configured memory spare in megabytes
                        // converted to bytes, the same value used in the comparison below.
                        _logger.DebugFormat("Move App Size is {0}, MemorySpare is {1}",size, (ulong)PopupModuleInterface.GetPopupMemorySpare()*1024UL*1024UL);

                        //移动应用
                        if (_isNeedMoveApps && size > (ulong)(PopupModuleInterface.GetPopupMemorySpare() * 1024L * 1024L) && IsWaitMoveApps())
                        {
                            // The move popup takes priority over the necessary-apps popup. It
                            // carries only the removable apps and is chosen only when at least one
                            // exists.
                            var moveApps = list.Where(app => app.IsCanRemove).ToList();
                            if (moveApps.Count > 0)
                            {
                                _popupFlag = PopupFlag.PF_MOVE_APPS;
                                _poupData = moveApps;
                            }
                        }
                        else if (IsWaitNecessaryApps())
                        {
                            //安装必备应用
                            var necessaryApps = PopupModuleInterface.GetNecessaryApps();
                            var niceApps = list.Where(app => !necessaryApps.Contains((app.PackageName))).ToList();
                            // This counts installed user apps whose package name is absent from
                            // the necessary-apps list. For example, 8 such apps set the
                            // necessary-apps flag, and 7 leave the flag unchanged.
                            if (niceApps.Count >= 8)
                            {
                                if (_vaildState)
                                {
                                    _popupFlag = PopupFlag.PF_NECESSARY_APPS;
                                    // The data for the necessary-apps popup is the full installed
                                    // user-app list, not the filtered subset.
                                    _poupData = list;
                                }
                            }
                        }
                    }
                }
                //设置准备好事件
                _eventAppLoaded.Set();
            }
        }
    }
}
