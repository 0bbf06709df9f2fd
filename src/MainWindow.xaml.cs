/*
 * Code-behind for the main WPF window, which runs either in regular mode with a full-size window
 * or sized to zero, where it only raises popup requests. Window lifecycle events register and
 * unregister connection, job-module and IPC handlers. Callbacks from IPC, device and model events
 * are passed through the Dispatcher before they touch controls. Tab radio buttons decide which of
 * three frames is visible and where it navigates; searches, Navigate and popup actions switch tabs
 * by checking a radio, and for the apps tab they leave a pending URL in _searchActionUrl for the
 * tab handler to consume. The window also shows a delayed, single-instance job manager window and
 * refreshes a local AppTop.txt list once it is seven or more days old.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;


using Elvidor.Business.Model;
using Elvidor.GarbageClean.Internal;
using Elvidor.JobCenter;
using Elvidor.JobCenter.Internal;
using Elvidor.MainWindowImpl;
using Elvidor.OnlineStore;
using Elvidor.Phone;
using Elvidor.PopupWnd;
using Elvidor.Statis;
using Elvidor.ViewModel;
using Elvidor.View;
using Elvidor.WebService;

using StatisticsInterface = Elvidor.Statis.ModuleInterface;

namespace Elvidor
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MainWindowTraits
    {
        /// <summary>
        /// Checking the radio raises its Checked event, so OnTabRadioButtonChecked switches to the
        /// apps tab and navigates; if the radio is already checked, no event is raised.
        /// </summary>
        public void MakeOnlineAppSelected()
        {
            OnlineRadio.IsChecked = true;
        }

        /// <summary>
        /// Same as MakeOnlineAppSelected for the games tab, whose handler loads the game home URL
        /// on every selection.
        /// </summary>
        public void MakeOnlineGameSelected()
        {
            GameRadio.IsChecked = true;
        }

        /// <summary>
        /// 日志记录器
        /// </summary>
        private log4net.ILog _logger = log4net.LogManager.GetLogger("MainWindow");

        /// <summary>
        /// Last text the user typed while the search box had focus; it is sent with the final
        /// keyword in the search statistic, so a picked suggestion can be told apart from what was
        /// typed.
        /// </summary>
        private string _userInputSearchText = "";

        /// <summary>
        /// Set to 1 when the job manager window is first created in TaskShowFlotWindow.
        /// </summary>
        public int TaskManagerState;
        /// <summary>
        /// True while one of the two browser tabs is selected and false on the home and phone
        /// management tabs; OnTabRadioButtonChecked keeps it in step with the visible frame.
        /// </summary>
        public bool IsPermitToExecuteWebScript = false;
        /// <summary>
        /// Limits the necessary-apps auto-navigation to one time per window instance; after that
        /// the apps tab opens its normal home URL.
        /// </summary>
        private bool _isAutoNavigationUrlOnce = false;
        
        /// <summary>
        /// Pending URL for the apps tab, set when a search or Navigate happens while another tab is
        /// selected; the apps tab handler navigates to it once and clears it.
        /// </summary>
        private string _searchActionUrl;

        /// <summary>
        /// Created on the first TaskShowFlotWindow call and reused afterwards; later calls only
        /// animate it back in when its opacity is zero.
        /// </summary>
        private PageJobManager _dialogJobManager;
        /// <summary>
        /// Non-null while a delayed show is pending; TaskShowFlotWindowDelay ignores new requests
        /// until the timer tick clears it, so the first requested delay wins.
        /// </summary>
        private TaskDelayShowHelper _taskDelayShowHelper;

        /// <summary>
        /// Regular mode gets a fixed 998×690 window; otherwise width and height are set to zero,
        /// while SourceInitialized and Loaded still run and hook the window procedure and IPC. The
        /// model singleton becomes the DataContext, and its suggestion event is hooked here, before
        /// any search text can be typed.
        /// </summary>
        public MainWindow(string openSource)
        {
            InitializeComponent();

            if (IsRegularMode())
            {
                this.Width = 998;
                this.Height = 690;
            }
            else
            {
                this.Width = 0;
                this.Height = 0;
            }
                
            MainWindowModel mainWindowModel = MainWindowModel.UniqueInstance;
            this.DataContext = mainWindowModel;
            MainWindowModel.UniqueInstance.SuggestionListLoaded += new EventHandler(UniqueInstance_SuggestionListLoaded);

            DownloadDriver();
        }

        /// <summary>
        /// Starts the driver download from the singleton model as soon as the window is
        /// constructed, in both modes; a null instance skips it.
        /// </summary>
        private void DownloadDriver()
        {
            InstallDriverModel driverModel = InstallDriverModel.UniqueInstance;
            if (driverModel != null)
            {
                driverModel.BeginDownloadDriver(null, null);
            }            
        }

        /// <summary>
        /// SourceInitialized is the first point at which the window has a Win32 handle, which the
        /// window procedure hook and the single-process handle need. Connection and job events are
        /// registered before the hook is installed and the IPC server is started.
        /// </summary>
        private void OnMainWindowSourceInitialized(object sender, EventArgs e)
        {
            this.RegisterConnectionEvents();
            this.RegisterJobModuleEvents();
            this.HookWndProc();
            this.AssignSingleProcessWindowHandle();
            this.StartIPCServer();
        }

        /// <summary>
        /// In regular mode the UI components are built before the program's loaded event is raised,
        /// the phone module starts on a 2000 ms delay, and startup statistics and the AppTop cache
        /// check run. In the other mode only the loaded event is raised, a popup is requested
        /// according to the open source the process was started with, and the phone module starts
        /// with no delay.
        /// </summary>
        private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (this.IsRegularMode())
            {
                this.InitializeMainWindowImplUIComponents();

                Program.Instance.RaiseMainWindowLoaded(this);

                StartDelayTimerForPhoneModule(2000);
                
                DataStatisReportRegluarStartup();

                UpdateAppTopCacheIfNeeded();

                DataStatisReportCompetingProducts();
            }
            else
            {
                Program.Instance.RaiseMainWindowLoaded(this);

                // Same open-source-to-popup mapping that WhenIPCUserOpenProcessRequest uses for a
                // later launch; any other open source requests no popup.
                if (this.OpenSourceOrignal == CommandLineConstants.KeyMainOpenSource_StartFromNDayNoScan)
                {
                    PopupModuleInterface.RequestLongTimeNonScanPopup();
                }
                else if (this.OpenSourceOrignal == CommandLineConstants.KeyMainOpenSource_StartFromUsbPlugin)
                {
                    PopupModuleInterface.RequestMobilePluginPopup();
                }
                else if (this.OpenSourceOrignal == CommandLineConstants.KeyMainOpenSource_SilentStartAfterSetup)
                {
                    StatisticsInterface.Action(11153, 1, 0, "SilentStartAfterSetup", null);
                    PopupModuleInterface.RequestFirstSetupPopup();
                }

                StartDelayTimerForPhoneModule(0);
            }
        }

        /// <summary>
        /// IsClosing is set before the confirmation prompt and goes back to false only when the
        /// user declines and the close is cancelled. Outside regular mode the window closes with no
        /// prompt and no closing notification.
        /// </summary>
        private void OnMainWindowClosing(object sender, CancelEventArgs e)
        {
            this.IsClosing = true;

            if (this.IsRegularMode())
            {
                if (this.CloseConfirmedWithUser())
                {
                    Program.Instance.RaiseMainWindowClosing(this);
                }
                else
                {
                    e.Cancel = true;
                    this.IsClosing = false;
                }
            }
        }

        /// <summary>
        /// UI components are torn down and usage duration is reported only in regular mode. Job and
        /// connection handlers and the IPC server are released in both modes, mirroring their setup
        /// in OnMainWindowSourceInitialized. The program's closed event is raised last.
        /// </summary>
        private void OnMainWindowClosed(object sender, EventArgs e)
        {
            if (this.IsRegularMode())
            {
                this.DestroyMainWindowImplUIComponents();

                DataStatisReportUseDuration();
            }
            this.UnRegisterJobModuleEvents();
            this.UnRegisterConnectionEvents();
            this.StopIPCServer();

            Program.Instance.RaiseMainWindowClosed(this);
        }

        private void OnMainWindowDeactivated(object sender, EventArgs e)
        {
            MainWindowModel.UniqueInstance.RaiseMainWindowDeactivatedEvent();
        }

        private void MainWindowTraits_Activated(object sender, EventArgs e)
        {
            MainWindowModel.UniqueInstance.RaiseMainWindowActivatedEvent();
        }

        /// <summary>
        /// Dragging starts only for a left press with neither other button down, and only within
        /// the top 114 pixels measured from the window's own origin.
        /// </summary>
        private void OnMainWindowDragWindow(object sender, MouseButtonEventArgs args)
        {
            if (args.LeftButton == MouseButtonState.Pressed
                && args.MiddleButton != MouseButtonState.Pressed
                && args.RightButton != MouseButtonState.Pressed)
            {
                if (args.MouseDevice.GetPosition(this).Y < 114)
                {
                    this.DragMove();
                }
            }
        }

        protected override IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_DEVICECHANGE is forwarded with its raw wParam and lParam to the program's
            // device-change event. Message 0x0401 marks the welcome page cancelled, records a
            // statistic and switches to regular mode, but only while PopupModuleInterface.window
            // is null. That check and the switch run under PopupModuleInterface.setupObj. Both
            // messages are marked handled, and zero is returned for every message.
            if (msg == 0x0219)///WM_DEVICECHANGE
            {
                handled = true;
                Program.Instance.RaiseWin32DeviceChanged(this, wParam, lParam);
            }else if(msg == 0x0401){
                handled = true;                              
                lock (PopupModuleInterface.setupObj){
                    if (PopupModuleInterface.window == null){
                        PopupModuleInterface.isCancelWelcomePage = true;
                        StatisticsInterface.Action(11158, 1, 0, null, null);
                        this.SwitchToRegularModel(PopupFlag.PF_NONE);
                    }
                }
            }
            return IntPtr.Zero;
        }

        protected override void PostMainWindowImplUIComponentsInitialized()
        {

        }

        protected override void PreMainWindowImplUIComponentsUnitializing()
        {

        }

        // 再次启动时交来的命令行：静默启动的来源同本次启动时一样请求弹窗，常规启动由0x0401消息切换到常规模式
        protected override void WhenIPCUserOpenProcessRequest(string commandLine)
        {
            // Only the open-source option is read from the command line, which is split on spaces.
            // Parsing runs on the calling thread, and the popup request is queued asynchronously
            // to the UI thread.
            string openSource = new CommandLine(commandLine.Split(' ')).GetOptionValue(CommandLineConstants.KeyMainOpenSource);
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (openSource == CommandLineConstants.KeyMainOpenSource_StartFromNDayNoScan)
                {
                    PopupModuleInterface.RequestLongTimeNonScanPopup();
                }
                else if (openSource == CommandLineConstants.KeyMainOpenSource_StartFromUsbPlugin)
                {
                    PopupModuleInterface.RequestMobilePluginPopup();
                }
                else if (openSource == CommandLineConstants.KeyMainOpenSource_SilentStartAfterSetup)
                {
                    StatisticsInterface.Action(11153, 1, 0, "SilentStartAfterSetup", null);
                    PopupModuleInterface.RequestFirstSetupPopup();
                }
            }));
        }

        protected override void WhenIPCApkUtilEventRequest(string command)
        {
            // On the UI thread, the window is switched to regular mode before the job is added; if
            // JobSubject is not a JobModel, the command is not queued.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.SwitchToRegularModel(PopupFlag.PF_NONE);

                JobModel jobModel = JobModuleInterface.JobSubject as JobModel;
                if (jobModel != null)
                {
                    jobModel.AddIpcJob(command);
                }
            }));
        }

        protected override void WhenConnectionEstablished(ConnectionDeviceAbstract device)
        {
            // The connection is read when the queued action runs, not when the event fired. A null
            // brand or model is shown as "未知": a null brand with model "X1" gives "未知 X1". The
            // IsShowUpgradeInfo flag set here is cleared when the phone management tab is
            // selected.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                IPhoneConnection connection = device.CurrentConnection;
                if (connection != null)
                {
                    string phoneModel;
                    phoneModel = connection.Brand != null ? connection.Brand : "未知";
                    phoneModel += " ";
                    phoneModel += connection.Model != null ? connection.Model : "未知";
                    MainWindowModel.UniqueInstance.PhoneModel = phoneModel;

                    MainWindowModel.UniqueInstance.IsShowUpgradeInfo = true;
                }
            }));
        }

        protected override void WhenConnectionLosed(ConnectionDeviceAbstract device)
        {
            // Clearing the per-device popup marker lets the next connection's storage summary pass
            // the check in WhenPhoneModelStorageSummaryLoadedInRegularMode again.
            PopupModuleInterface.ResetMobileIdDrivedLastPopupWnd();
        }

        protected override void WhenAppJobScheduledByApkUtil(object sender, EventArgs e)
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has run the request,
            // and TaskDelayShowHelper requires creation on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(
                   new System.Action(() =>
                   {
                       this.TaskShowFlotWindowDelay(2000);
                   })
                   );
        }

        /// <summary>
        /// Maps a popup action to a tab and, for some actions, to work on the phone. Tab switches
        /// assign IsChecked only when the radio is not already checked (IsChecked may be null). The
        /// garbage-related actions first set the cleaning entry type from whether a phone
        /// connection is open at that moment.
        /// </summary>
        protected override void DoPopupRequestAction(PopupFlag action)
        {
            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            // Low memory, low storage and first-setup cleaning all choose a scan-and-clean entry
            // type, while PF_NDAY_NO_SCAN below chooses scan only.
            if (action == PopupFlag.PF_MEMORY_NOT_ENOUGH || action == PopupFlag.PF_STORGAGE_NOT_ENOUGH 
                || action == PopupFlag.PF_FIRST_SETUP_CLEAN_GARBAGE)
            {
                if (connection == null)
                {
                    GarbageInfor.UniqueInstance.EntryType = EntryType.NotConnectedScanAndClean;
                }
                else
                {
                    GarbageInfor.UniqueInstance.EntryType = EntryType.ConnectedScanAndClean;
                }

                if (this.HomeRadio.IsChecked == null || !this.HomeRadio.IsChecked.Value)
                {
                    this.HomeRadio.IsChecked = true;
                }
            }
            else if (action == PopupFlag.PF_NDAY_NO_SCAN)
            {
                if (connection == null)
                {
                    GarbageInfor.UniqueInstance.EntryType = EntryType.NotConnectedScan;
                }
                else
                {
                    GarbageInfor.UniqueInstance.EntryType = EntryType.ConnectedScan;
                }

                if (this.HomeRadio.IsChecked == null || !this.HomeRadio.IsChecked.Value)
                {
                    this.HomeRadio.IsChecked = true;
                }
            }
            else if (action == PopupFlag.PF_MANAGE_PHOTOS)
            {
                if (this.MobileRadio.IsChecked == null || !this.MobileRadio.IsChecked.Value)
                {
                    this.MobileRadio.IsChecked = true;
                }
            }
            else if (action == PopupFlag.PF_UPDATE_APPS)
            {
                // Each updatable app goes through the updatable tab's update command, and the job
                // manager window is scheduled to appear after 2000 ms. Nothing happens if the
                // phone, its view model, the tab context or the list is missing or empty.
                IPhoneModel phone = PhoneModuleInterface.PhoneModel;
                PhoneAppManagerViewModel phoneAppManagerVM = PhoneModuleInterface.PhoneAppViewModel;
                if (phone != null && phoneAppManagerVM != null && phoneAppManagerVM.UpdatableTabContext != null)
                {
                    IList<InstalledApplication> updatables = phone.TakeInstalledUpdatableApplications();
                    if (updatables != null && updatables.Count > 0)
                    {
                        foreach (InstalledApplication app in updatables)
                        {
                            phoneAppManagerVM.UpdatableTabContext.CommandUpdate(app);
                        }

                        this.TaskShowFlotWindowDelay(2000);
                    }
                }
            }
            else if (action == PopupFlag.PF_NECESSARY_APPS)
            {
                if (this.OnlineRadio.IsChecked == null || !this.OnlineRadio.IsChecked.Value)
                {
                    this.OnlineRadio.IsChecked = true;
                }
            }
            else if (action == PopupFlag.PF_CHARGING)
            {
                if (this.MobileRadio.IsChecked == null || !this.MobileRadio.IsChecked.Value)
                {
                    this.MobileRadio.IsChecked = true;
                }
            }
            else if (action == PopupFlag.PF_MOVE_APPS)
            {
                // Unlike PF_UPDATE_APPS, this selects the phone tab first and schedules no job
                // manager window; only apps whose IsCanRemove is true are moved to the SD card.
                if (this.MobileRadio.IsChecked == null || !this.MobileRadio.IsChecked.Value)
                {
                    this.MobileRadio.IsChecked = true;
                }

                IPhoneModel phone = PhoneModuleInterface.PhoneModel;
                PhoneAppManagerViewModel phoneAppManagerVM = PhoneModuleInterface.PhoneAppViewModel;
                if (phone != null && phoneAppManagerVM != null && phoneAppManagerVM.UserTabContext != null)
                {
                    IList<InstalledApplication> clientApps = phone.TakeInstalledUserApplications();
                    if (clientApps != null && clientApps.Count > 0)
                    {
                        foreach (InstalledApplication app in clientApps)
                        {
                            if (app.IsCanRemove)
                            {
                                phoneAppManagerVM.UserTabContext.CommandMoveSDCard(app);
                            }                            
                        }
                    }
                }
            }
        }

        protected override void WhenLocalModuleToPhoneManageTabRouteEvent(string targentPart)
        {
            // Checking the phone tab loads the phone management page before its child module is
            // chosen; a part name matching none of the strings leaves the child module unchanged.
            this.MobileRadio.IsChecked = true;
            MainWindowModel.UniqueInstance.KeyForOneAutoAnimation = false;
            if (targentPart == "OtaManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.OtaManage);
            }
            else if (targentPart == "GarbageManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.GarbageManage);
            }
            else if (targentPart == "MobileManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.AppManage);
            }
            else if (targentPart == "FileManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.SdCardManage);
            }
            else if (targentPart == "PhotoManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.PictureManage);
            }
            else if (targentPart == "VideoManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.VideoManage);
            }
            else if (targentPart == "MusicManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.MusicManage);
            }
            else if (targentPart == "ContactManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.ContactManage);
            }
            else if (targentPart == "SmsManagePart")
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.SmsManage);
            }
        }

        protected override void WhenPhoneModelStorageSummaryLoadedInRegularMode(object sender, ThreeStorageEventArgs e)
        {
            // Null arguments are ignored. The per-device marker is set on the calling thread
            // before the GUI work is queued, so only the first storage summary since
            // WhenConnectionLosed last reset it leads to a storage check.
            if (e != null)
            {
                if (PopupModuleInterface.MobileIdDrivedLastPopupWnd == null)
                {
                    PopupModuleInterface.SetMobileIdDrivedLastPopupWnd();
                    this.Dispatcher.BeginInvoke(new System.Action(() => WhenPhoneModelStorageSummaryLoadedInRegularModeInGUI(e)));
                }                
            }
        }

        /// <summary>
        /// 当手机连接成功且存储信息加载成功时处理
        /// </summary>
        /// <param name="e"></param>
        private void WhenPhoneModelStorageSummaryLoadedInRegularModeInGUI(ThreeStorageEventArgs e)
        {
            // VerifyAccess throws off the UI thread; the method is reached through
            // Dispatcher.BeginInvoke.
            Application.Current.Dispatcher.VerifyAccess();

            MainWindow mainWin = Application.Current.MainWindow as MainWindow;
            StorageInfo sdcard = e.SdCard;
            StorageInfo memory = e.Memory;
            StorageInfo mergedStorage = e.MergedStorage;

            // usedPerCent actually holds the percentage of capacity still available. Merged
            // storage is checked first: 8000 available of 32000 gives 25, which is below 40, so
            // PF_STORGAGE_NOT_ENOUGH is chosen and memory is not examined. A merged capacity of
            // zero leaves the value at 0, which also selects the storage flag.
            PopupFlag flag = PopupFlag.PF_NONE;
            double usedPerCent = 0;
            if (mergedStorage.Capacity > 0)
            {
                usedPerCent = mergedStorage.Available * 100.0 / mergedStorage.Capacity;
            }

            if (usedPerCent < 40)
            {
                flag = PopupFlag.PF_STORGAGE_NOT_ENOUGH;
            }
            else
            {
                //idea check memory info
                if (memory.Capacity > 0)
                {
                    // Reached only when merged storage is at least 40 percent available; 1000
                    // available of 4000 gives 25 and PF_MEMORY_NOT_ENOUGH. With zero memory
                    // capacity, the merged value of 40 or more is kept and no flag is set.
                    usedPerCent = memory.Available * 100.0 / memory.Capacity;
                }

                if (usedPerCent < 40)
                {
                    flag = PopupFlag.PF_MEMORY_NOT_ENOUGH;
                }
            }

            //idea show window prompt
            if (flag == PopupFlag.PF_MEMORY_NOT_ENOUGH || flag == PopupFlag.PF_STORGAGE_NOT_ENOUGH)
            {
                // The statistic carries the available percentage rounded to whole numbers, so 25.4
                // becomes "Storage=25%". It is recorded even when the popup below is not shown.
                String statisExtraData = null;
                if (flag == PopupFlag.PF_STORGAGE_NOT_ENOUGH)
                {
                    statisExtraData = "Storage=" + usedPerCent.ToString("F0") + "%";
                }
                else if (flag == PopupFlag.PF_MEMORY_NOT_ENOUGH)
                {
                    statisExtraData = "Memory=" + usedPerCent.ToString("F0") + "%";
                }
                StatisticsInterface.Action(11100, 1, 0, statisExtraData, "");

                // The popup appears only when IsNotShowOnDesktop is true and
                // PrePopupWindow.NonSignalAndSet returns true; its owner is the application's main
                // window cast to MainWindow.
                if(IsNotShowOnDesktop() && PrePopupWindow.NonSignalAndSet()){
                    new PrePopupWindow(flag) {
                        AvailableStroagePercent = usedPerCent,
                        Owner = mainWin
                    }.Show();
                }
            }
        }

        /// <summary>
        /// Throws before the window has loaded; afterwards it returns null if the app frame's
        /// content is not a PageWinFormBrowser.
        /// </summary>
        private PageWinFormBrowser GetBrowserPage()
        {
            if (!this.IsLoaded)
            {
                throw new InvalidOperationException("Must call after Loaded!");
            }

            return this.browseAppFrame.Content as PageWinFormBrowser;
        }

        /// <summary>
        /// Same guard as GetBrowserPage, applied to the game frame.
        /// </summary>
        private PageWinFormBrowser GetBrowserGamePage()
        {
            if (!this.IsLoaded)
            {
                throw new InvalidOperationException("Must call after Loaded!");
            }

            return this.browseGameFrame.Content as PageWinFormBrowser;
        }

        /// <summary>
        /// Dispatches on the radio button's Tag string. The home and phone management tags show
        /// mainFrame and set its Source, while the two browser tags show their own frame and
        /// navigate it. IsPermitToExecuteWebScript is true only for the browser tags. A tag
        /// matching none of the four strings changes nothing.
        /// </summary>
        private void OnTabRadioButtonChecked(object sender, RoutedEventArgs e)
        {
            RadioButton back = sender as RadioButton;
            if (back == null)
            {
                _logger.Error("RadioButton_Checked=> bannerTabButton is null.");
                return;
            }

            string tag = back.Tag as string;

            if ("一键安装".Equals(tag))
            {
                this.browseAppFrame.Visibility = Visibility.Hidden;
                this.browseGameFrame.Visibility = Visibility.Hidden;
                this.mainFrame.Visibility = Visibility.Visible;

                DataStatisReportButtonClick("TabHome");

                // Assigning Source starts a new navigation, which OnFrameNavigating lets through.
                this.mainFrame.Source = new Uri(@"Local/Internal/PageHome.xaml", UriKind.Relative);
                this.IsPermitToExecuteWebScript = false;
            }
            else if ("应用".Equals(tag))
            {
                DataStatisReportButtonClick("TabOnlineApp");

                this.mainFrame.Visibility = Visibility.Hidden;
                this.browseGameFrame.Visibility = Visibility.Hidden;
                this.browseAppFrame.Visibility = Visibility.Visible;
                this.IsPermitToExecuteWebScript = true;

                MainWindowModel.UniqueInstance.KeyForOneAutoAnimation = false;

                // Order of precedence: a pending URL from a search or Navigate is used and then
                // cleared, so the next selection does not repeat it. Otherwise the necessary-apps
                // URL is used on the first entry when AutoNavigationNecessary is set, and the app
                // home URL after that.
                if (string.IsNullOrEmpty(_searchActionUrl))
                {
                    //判断第一次进入"应用"界面的条件是IsAutoNavigationNecessary为true并且IsAutoNavigationUrlOnce为false
                    if (OnlineStoreStaticModel.AutoNavigationNecessary && !_isAutoNavigationUrlOnce)
                    {
                        this.GetBrowserPage().NavigateTo(OnlineStoreStaticModel.CatenecessaryURL());
                        _isAutoNavigationUrlOnce = true;
                    }
                    else
                    {
                        this.GetBrowserPage().NavigateTo(OnlineStoreStaticModel.AppHomeUrl());
                    }
                }
                else
                {
                    this.GetBrowserPage().NavigateTo(_searchActionUrl);
                    _searchActionUrl = null;
                }
            }
            else if ("游戏".Equals(tag))
            {
                DataStatisReportButtonClick("TabOnlineGame");

                this.mainFrame.Visibility = Visibility.Hidden;
                this.browseAppFrame.Visibility = Visibility.Hidden;
                this.browseGameFrame.Visibility = Visibility.Visible;
                this.IsPermitToExecuteWebScript = true;

                MainWindowModel.UniqueInstance.KeyForOneAutoAnimation = false;

                // The game tab has no pending-URL handling and loads its home URL on every
                // selection.
                this.GetBrowserGamePage().NavigateTo(OnlineStoreStaticModel.GameHomeUrl());
            }
            else if ("手机管理".Equals(tag))
            {
                this.browseAppFrame.Visibility = Visibility.Hidden;
                this.browseGameFrame.Visibility = Visibility.Hidden;
                this.mainFrame.Visibility = Visibility.Visible;
                this.IsPermitToExecuteWebScript = false;

                MainWindowModel.UniqueInstance.KeyForOneAutoAnimation = false;

                DataStatisReportButtonClick("TabPhoneManager");

                // Clears the upgrade-info flag that WhenConnectionEstablished sets.
                MainWindowModel.UniqueInstance.IsShowUpgradeInfo = false;

                this.mainFrame.Source = new Uri(@"PhoneManagementCenter/PagePhoneManagermentCenter.xaml", UriKind.Relative);
            }
        }

        private void OnSysFeedbackButtonClick(object sender, RoutedEventArgs e)
        {
            DataStatisReportButtonClick("FeedbackButton");
            FeedbackDialog dialog = new FeedbackDialog();
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        private void OnSysCloseButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnSysSettingButtonClick(object sender, RoutedEventArgs e)
        {
            DataStatisReportButtonClick("SettingButton");
            SettingDialog dialog = new SettingDialog();
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
        }

        private void OnSysMinimizeButtonClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Cancels every navigation that is not a new one, so back, forward and refresh do nothing
        /// in frames wired to this handler.
        /// </summary>
        private void OnFrameNavigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.NavigationMode != NavigationMode.New)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// A null or empty keyword returns false and records nothing. The statistic pairs the text
        /// the user typed with the keyword actually searched; the two differ when a suggestion was
        /// picked. On the apps tab the search URL opens at once; on any other tab it is stored in
        /// _searchActionUrl and the apps radio is checked, so the tab handler navigates to it.
        /// </summary>
        private bool DoSearch(string keyword)
        {
            if (string.IsNullOrEmpty(keyword))
            {
                return false;
            }

            StatisticsInterface.Action(10004, 1, 0, _userInputSearchText, keyword);

            if (this.OnlineRadio.IsChecked != null && this.OnlineRadio.IsChecked.Value)
            {
                string url = OnlineStoreStaticModel.GenerateEncodedSearchUrl(keyword);
                this.GetBrowserPage().NavigateTo(url);
            }
            else
            {
                string url = OnlineStoreStaticModel.GenerateEncodedSearchUrl(keyword);

                _searchActionUrl = url;

                this.OnlineRadio.IsChecked = true;
            }

            return true;
        }

        private void OnSearchTextBoxKeyUp(object sender, KeyEventArgs e)
        {
            // Return hides the suggestion list and searches the current text. Up moves focus into
            // the list and selects its last item; for an empty list that index is -1, meaning no
            // selection.
            if (e.Key == Key.Return)
            {
                AssociationListBox.Visibility = Visibility.Collapsed;
                DoSearch(this.SearchTextBox.Text);
            }
            else if (e.Key == System.Windows.Input.Key.Up)
            {
                this.AssociationListBox.Focus();
                this.AssociationListBox.SelectedIndex = this.AssociationListBox.Items.Count - 1;
            }
        }

        private void OnSearchTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only typing while the box has focus requests suggestions and updates
            // _userInputSearchText. Text written by SuggestionListBox_SelectionChanged during
            // keyboard browsing, when the list has focus, does neither, so the list is not
            // reloaded and the typed text is kept.
            if (SearchTextBox.IsFocused)
            {
                string keyword = this.SearchTextBox.Text;
                _userInputSearchText = keyword;
                MainWindowModel.UniqueInstance.BeginLoadSuggestionList(keyword);
            }
        }

        private void OnSearchButtonClick(object sender, RoutedEventArgs e)
        {
            // The button statistic is recorded only when a search actually ran.
            if (DoSearch(this.SearchTextBox.Text))
            {
                DataStatisReportButtonClick("SearchButton");
            }
        }

        private void SuggestionListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // Copies the selected suggestion into the search box, so a later Return or Space
                // in the list searches that text.
                this.SearchTextBox.Text = e.AddedItems[0].ToString();
            }
        }

        private void SuggestionListBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return or Space searches the text last copied from the selection; Escape hides the
            // list and puts focus back in the search box.
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                AssociationListBox.Visibility = Visibility.Collapsed;

                if (DoSearch(this.SearchTextBox.Text))
                {
                    DataStatisReportButtonClick("SearchSuggestionListItemEnter");
                }
            }
            if (e.Key == Key.Escape)
            {
                AssociationListBox.Visibility = Visibility.Collapsed;
                this.SearchTextBox.Focus();
            }
        }

        private void SuggestionListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Searches the selected item itself rather than the box text; a null selection makes
            // DoSearch return false, so no statistic is recorded.
            ListBox topParent = sender as ListBox;
            string selectedItem = topParent.SelectedItem as string;

            AssociationListBox.Visibility = Visibility.Collapsed;
            if (DoSearch(selectedItem))
            {
                DataStatisReportButtonClick("SearchSuggestionListItemClick");
            }
        }

        private void SuggestionListBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // The selection moves here on key up and wraps around. With 5 items, Down from index 4
            // goes to 0 and Up from 0 goes to 4; from no selection (-1), Down gives 0 and Up gives
            // 4. The key is marked handled even when the list is empty.
            if (e.Key == Key.Down)
            {
                if (this.AssociationListBox.Items.Count > 0)
                {
                    int selectedIndex = this.AssociationListBox.SelectedIndex;
                    selectedIndex++;

                    if (selectedIndex >= this.AssociationListBox.Items.Count)
                    {
                        selectedIndex = 0;
                    }

                    this.AssociationListBox.SelectedIndex = selectedIndex;
                }

                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (this.AssociationListBox.Items.Count > 0)
                {
                    int selectedIndex = this.AssociationListBox.SelectedIndex;
                    selectedIndex--;

                    if (selectedIndex < 0)
                    {
                        selectedIndex = this.AssociationListBox.Items.Count - 1;
                    }

                    this.AssociationListBox.SelectedIndex = selectedIndex;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Marking Up and Down handled on key down stops the ListBox's own keyboard navigation, so
        /// only SuggestionListBox_PreviewKeyUp moves the selection, once per press.
        /// </summary>
        private void SuggestionListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The loaded list arrives as the event sender; a sender that is not a List&lt;string&gt;,
        /// or an empty list, clears and hides the list. Dispatcher.Invoke runs the update
        /// synchronously on the UI thread from whichever thread raised the event. The list is
        /// refilled from scratch each time, and the popup is opened only if it is closed.
        /// </summary>
        private void UniqueInstance_SuggestionListLoaded(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                List<string> suggestionList = sender as List<string>;

                if (suggestionList == null || suggestionList.Count == 0)
                {
                    this.AssociationListBox.Items.Clear();
                    AssociationListBox.Visibility = Visibility.Collapsed;
                    return;
                }

                this.AssociationListBox.Items.Clear();
                foreach (string str in suggestionList)
                {
                    this.AssociationListBox.Items.Add(str);
                }

                AssociationListBox.Visibility = Visibility.Visible;

                if (!this.searchListPopup.IsOpen)
                {
                    this.searchListPopup.IsOpen = true;
                }
            }));
        }

        private void OnTaskEntryButtonClick(object sender, RoutedEventArgs e)
        {
            DataStatisReportButtonClick("TaskManager");
            TaskShowFlotWindow();
        }

        /// <summary>
        /// Needs a Win32 handle, so nothing happens before the window source exists. A minimized or
        /// maximized window is restored to normal first. The first call creates the job manager,
        /// hooks its state notification, sets TaskManagerState to 1, shows it and calls Notify.
        /// Later calls only animate it back in when its opacity is zero.
        /// </summary>
        private void TaskShowFlotWindow()
        {
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
            {
                if (WindowState != System.Windows.WindowState.Normal)
                {
                    WindowState = System.Windows.WindowState.Normal;
                }

                if (_dialogJobManager == null)
                {
                    _dialogJobManager = new PageJobManager(this);
                    _dialogJobManager.NotifyTaskManagerStateAction += new Action(DialogJobManager_NotifyTaskManagerStateAction);
                    TaskManagerState = 1;
                    _dialogJobManager.Show();
                    _dialogJobManager.Notify();
                }
                else
                {
                    if (_dialogJobManager.Opacity == 0)
                    {
                        _dialogJobManager.AnimateShow();
                    }
                }
            }
        }

        /// <summary>
        /// Forwards job manager state changes to the apps browser page; GetBrowserPage throws if
        /// the window has not loaded.
        /// </summary>
        private void DialogJobManager_NotifyTaskManagerStateAction()
        {
            GetBrowserPage().NotifyTaskManagerStateChanged();
        }

        /// <summary>
        /// The delay comes from the first pending request; calls made while a helper exists are
        /// ignored rather than restarting the timer. Two 2000 ms requests 500 ms apart therefore
        /// show the window once, 2000 ms after the first request.
        /// </summary>
        private void TaskShowFlotWindowDelay(int milliseconds)
        {            
            if (_taskDelayShowHelper == null)
            {
                _taskDelayShowHelper = new TaskDelayShowHelper(this, milliseconds);
            }
        }

        /// <summary>
        /// One-shot timer that shows the job manager window after a delay. It must be created on
        /// the UI thread and runs at Background priority. On its first tick it shows the window
        /// only if the main window is in regular mode, then stops and clears the owner's field so a
        /// new delay can be scheduled.
        /// </summary>
        private class TaskDelayShowHelper
        {
            private MainWindow _mainWindow;
            private DispatcherTimer _delayTimer;

            public TaskDelayShowHelper(MainWindow mainWindow, int delayMilliSeconds)
            {
                System.Windows.Application.Current.Dispatcher.VerifyAccess();

                _mainWindow = mainWindow;

                _delayTimer = new DispatcherTimer(DispatcherPriority.Background, System.Windows.Application.Current.Dispatcher);
                _delayTimer.Interval = TimeSpan.FromMilliseconds(delayMilliSeconds);
                _delayTimer.Tick += new EventHandler(OnDelayTimerTick);
                _delayTimer.Start();
            }

            private void OnDelayTimerTick(object sender, EventArgs e)
            {
                if (_mainWindow.IsRegularMode())
                {
                    _mainWindow.TaskShowFlotWindow();
                }
                _delayTimer.Stop();
                _mainWindow._taskDelayShowHelper = null;
            }
        }

        /// <summary>
        /// Refreshes AppTop.txt in the install directory when it is seven or more days old. A
        /// missing file does not throw here: FileInfo reports a fixed, very old last-write time for
        /// it, so the age test still selects an update. Any exception while checking also selects
        /// one.
        /// </summary>
        private void UpdateAppTopCacheIfNeeded()
        {
            //检查是否需要更新
            string installDir = Elvidor.Directory.ModuleInterface.DirectoryService.GetInstalledPath();
            string appTopTxt = System.IO.Path.Combine(installDir, "AppTop.txt");
            System.IO.FileInfo fileInfo = null;
            bool needUpdate = false;
            try
            {
                fileInfo = new System.IO.FileInfo(appTopTxt);
                DateTime lastWriteTime = fileInfo.LastWriteTime;
                DateTime now = DateTime.Now;
                TimeSpan span = now - lastWriteTime;
                if( span.TotalDays >= 7)//上次AppTop缓存更新时间大于7天
                {
                    needUpdate = true;
                }
            }
            catch
            {
                fileInfo = null;
                needUpdate = true;
            }

            if (needUpdate)
            {
                //更新AppTop缓存
                Task.Factory.StartNew(()=>
                {
                    // The query and the file write run on a thread-pool task, so
                    // OnMainWindowLoaded returns without waiting for the web call. A null result
                    // leaves the old file as it was; otherwise the file is overwritten with one
                    // package name per line. Exceptions go to DispatchedException.RethrowInGui and
                    // are rethrown inside the task when it returns false.
                    try
                    {
                        ws.AppTopReturn result = WebServiceApi.QueryAppTop(200, 5000);
                        if (result != null)
                        {
                            System.IO.StreamWriter sw = new System.IO.StreamWriter(appTopTxt, false);
                            foreach (ws.AppTopItem item in result.AppsList)
                            {
                                sw.WriteLine(item.PackageName);
                            }
                            sw.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!DispatchedException.RethrowInGui(ex, null))
                        {
                            throw;
                        }
                    }
                });
            }

        }

        #region 更多面板
        /// <summary>
        /// Closes the hosting popup, then opens a modal dialog chosen by ItemName; any name other
        /// than the two matched strings opens the About window. Clearing the selection at the end
        /// lets the same item be clicked again, and it raises MoreListBox_SelectionChanged with no
        /// selection, which calls SetMoreItemUnselected and returns.
        /// </summary>
        private void MoreListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListView topParent = sender as ListView;
            MoreSettingItem item = (MoreSettingItem)topParent.SelectedItem;

            if (item == null)
            {
                return;
            }

            string itemName = item.ItemName;
            Popup popup = topParent.Parent as Popup;
            if (popup != null)
            {
                popup.IsOpen = false;
            }

            if (itemName == "意见反馈")
            {
                DataStatisReportButtonClick("FeedbackButton");
                FeedbackDialog dialog = new FeedbackDialog();
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                dialog.ShowDialog();
            }
            else if (itemName == "设置")
            {
                DataStatisReportButtonClick("SettingButton");
                SettingDialog dialog = new SettingDialog();
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                dialog.ShowDialog();
            }
            else
            {
                DataStatisReportButtonClick("AboutButton");
                Elvidor.View.AboutWindow dialog = new Elvidor.View.AboutWindow();
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                dialog.ShowDialog();
            }
            topParent.SelectedItem = null;
        }

        private void MoreBtn_Click(object sender, RoutedEventArgs e)
        {
            MorePopup.IsOpen = true;
        }

        /// <summary>
        /// SetMoreItemUnselected runs first so that only the newly selected item is then marked
        /// Selected; with a null selection the handler stops after that call.
        /// </summary>
        private void MoreListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainWindowModel.UniqueInstance.SetMoreItemUnselected();
            ListView topParent = sender as ListView;
            MoreSettingItem item = (MoreSettingItem)topParent.SelectedItem;

            if (item == null)
            {
                return;
            }
            item.Selected = true;
        }
        #endregion

        /// <summary>
        /// Same routing as DoSearch without statistics: on the apps tab the URL opens at once;
        /// otherwise it is stored as the pending URL, and checking the apps radio makes
        /// OnTabRadioButtonChecked open it.
        /// </summary>
        public void Navigate(String url)
        {
            if(OnlineRadio.IsChecked == true)
            {
                GetBrowserPage().NavigateTo(url);
            }
            else
            {
                _searchActionUrl = url;
                OnlineRadio.IsChecked = true;
            }
        }
    }
}
