using System;
using System.Linq;
using System.Windows;
using Elvidor;
using System.Windows.Interop;
using Elvidor.IPC;
using Elvidor.Controls;
using Elvidor.Config;
using Elvidor.JobCenter;
using System.Windows.Threading;
using Elvidor.Phone;
using Elvidor.Local;
using Elvidor.Statis;
using Elvidor.PopupWnd;

namespace Elvidor.MainWindowImpl
{
    /// <summary>
    /// Base window for the main window. It decides silent versus regular mode from the command
    /// line, and wires IPC, the tray icon, the shadow and module events to virtual hooks that
    /// subclasses override.
    /// </summary>
    public class MainWindowTraits : Window
    {
        //----------------------------------
        // MainWindow Mutiple instance related
        //----------------------------------
        protected const int RegularWidth = 998;
        protected const int RegularHeight = 690;

        /// <summary>
        /// Only a true value is kept. While this is false, IsRegularMode reads the command line
        /// again on every call.
        /// </summary>
        private bool _isRegularModeCached = false;
        private bool _isWndProcHooked = false;
        private bool _isSingleProcessWindowAssigned = false;

        private IPCServer _ipcServer = null;

        //----------------------------------
        // MainWindow UserControls related
        //----------------------------------
        private bool _isMainWindowImplUIComponentsInitialized = false;

        public bool IsClosing { get; protected set; }

        protected string OpenSourceOrignal { get; private set; }
        protected string OpenSourceRegular { get; private set; }

        //----------------------------------
        // MainWindow NotifyIcon handle
        //----------------------------------
        private bool isFromNotifyIconExit = false;


        //----------------------------------
        // MainWindow event routine
        //----------------------------------
        private bool _isLocalModuleToPhoneManageTabRouteEventRegistered = false;
        private bool _isConnectionEventsRegistered = false;
        private bool _isJobModuleEventRegistered = false;
        private bool _isStorageLoadedInRegularModeRegistered = false;

        //----------------------------------
        // Delayed event
        //----------------------------------
        private DispatcherTimer _delayLoadedTriggerTimer = null;

        //----------------------------------
        // Datastatis value
        //----------------------------------
        private System.DateTime _useDurationStartTime = System.DateTime.MinValue;

        public MainWindowTraits()
        {
            // Read once here. OpenSourceRegular stays null in silent mode until
            // SwitchToRegularModel copies this value over.
            this.OpenSourceOrignal = CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource);

            this.IsClosing = false;
            if (this.IsRegularMode())
            {
                this.OpenSourceRegular = this.OpenSourceOrignal;
            }
            else
            {
                this.OpenSourceRegular = null;
            }
        }

        /// <summary>
        /// Is running as silent mode or regular mode (windows in desktop)
        /// </summary>
        public bool IsRegularMode()
        {
            // Once SetRegularMode has run, this returns true however the process was started.
            if (_isRegularModeCached)
            {
                return true;
            }

            string openSource = CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource);
            // These three open sources start silently. Any other value, including a missing
            // option, means regular mode.
            if (openSource == CommandLineConstants.KeyMainOpenSource_StartFromNDayNoScan ||
                openSource == CommandLineConstants.KeyMainOpenSource_StartFromUsbPlugin ||
                openSource == CommandLineConstants.KeyMainOpenSource_SilentStartAfterSetup)
            {
                _isRegularModeCached = false;
            }
            else
            {
                _isRegularModeCached = true;
            }
            return _isRegularModeCached;
        }

        /// <summary>
        /// Set the window running status to RegularMode
        /// </summary>
        private void SetRegularMode()
        {
            _isRegularModeCached = true;
        }


        /// <summary>
        /// WndProc method is highest message process logic, for MainWindow we need to glance at message WM_CLOSE or WM_QUERYENDSESSION
        /// 
        /// If OperatingSystem is shutting down or user want to exit client, that's good chance to close sessions inside client.
        /// For example, uninstall app or install file transfer

        /// Notes:
        /// https://msdn.microsoft.com/en-us/library/ms738592.aspx

        /// WM_CLOSE message appear in response to the following methods and events:
        /// 1. Task Manager example
        /// 2. End Task button on the Applications tab
        /// 3. Close menu item on the File menu
        /// 4. Close menu item on the window's System menu
        /// 5. ALT+F4 combination
        /// 6. Close box in the caption - This also means that as you drag the window's close box, you get a WM_CLOSE message
        /// 7. icon in the upper-left corner - This is the system menu, which mentioned above
        /// 
        /// If your application needs to display a message box at WM_CLOSE when a user presses or releases the CTRL, 
        /// SHIFT, or ALT keys, you can set the MessageBox flags to MB_DEFBUTTON3. Doing so will display the 
        /// message box with two buttons, so that the user can choose either Yes, No, or Cancel
        /// 
        /// When your application receives a WM_CLOSE message, it is good practice to let the system perform 
        /// operations in the DefWindowProc function, which are the same as those for a Close command on a 
        /// window's System menu. To do this, always pass the message to the DefWindowProc function.
        /// 
        /// The DefWindowProc function destroys the window by calling the DestroyWindow function. 
        /// DestroyWindow sends a WM_DESTROY message to the window, which removes the window from the 
        /// screen.
        /// 
        /// The DefWindowProc function will also destroy a window's menu, flush the thread message queue, 
        /// destroy the timers, remove the clipboard viewer, and discard all properties belong to the window
        /// 
        /// </summary>
        protected virtual IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returning zero with handled left false lets every message go on to default handling.
            // Overrides set handled only for messages they consume.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Needs the native handle, so call this only after the window's source has been
        /// initialized. Before that the handle is zero and there is no HwndSource to hook. Each
        /// call adds another hook.
        /// </summary>
        protected void HookWndProc()
        {
            IntPtr mainWnd = new WindowInteropHelper(this).Handle;
            HwndSource fromHwnd = HwndSource.FromHwnd(mainWnd);
            fromHwnd.AddHook(WndProc);

            _isWndProcHooked = true;
        }

        /// <summary>
        /// Same handle precondition as HookWndProc.
        /// </summary>
        protected void AssignSingleProcessWindowHandle()
        {
            IntPtr mainWnd = new WindowInteropHelper(this).Handle;
            Program.Instance.SingleProcess.SetCurrentProcessWindow(mainWnd);

            _isSingleProcessWindowAssigned = true;
        }

        //-----------------------------------------
        // IPC
        //-----------------------------------------

        protected virtual void WhenIPCApkUtilEventRequest(string command)
        {

        }

        private void OnIPCApkUtilEventHandler(object sender, IPCApkUtilEventArgs e)
        {
            string command = e.Data;
            WhenIPCApkUtilEventRequest(command);
        }

        protected virtual void WhenIPCUserOpenProcessRequest(string commandLine)
        {

        }

        private void OnIPCOpenSameProcessHandler(object sender, IPCOpenSameProcessEventArgs e)
        {
            string commandLine = e.CommandArguments;
            this.WhenIPCUserOpenProcessRequest(commandLine);
        }

        /// <summary>
        /// Handlers are attached before Start, so requests arriving right after start reach the
        /// hooks. A second call while a server exists is ignored.
        /// </summary>
        protected void StartIPCServer()
        {
            if (_ipcServer == null)
            {
                _ipcServer = new IPCServer();
                _ipcServer.IPCApkUtilEvent += OnIPCApkUtilEventHandler;
                _ipcServer.IPCOpenProcessEvent += OnIPCOpenSameProcessHandler;
                _ipcServer.Start();
            }
        }

        /// <summary>
        /// The field is cleared so a later StartIPCServer builds a new server instead of reusing a
        /// stopped one.
        /// </summary>
        protected void StopIPCServer()
        {
            if (_ipcServer != null)
            {
                _ipcServer.IPCApkUtilEvent -= OnIPCApkUtilEventHandler;
                _ipcServer.IPCOpenProcessEvent -= OnIPCOpenSameProcessHandler;
                _ipcServer.Stop();
                _ipcServer = null;
            }
        }

        //-----------------------------------------
        // Components Lifecycle
        //-----------------------------------------

        /// <summary>
        /// Register system tray notify icon
        /// </summary>
        protected virtual void PostMainWindowImplUIComponentsInitialized()
        {

        }

        /// <summary>
        /// Before MainWindowImplUIComponents unlitializing, clear MainWindow's event routers
        /// </summary>
        protected virtual void PreMainWindowImplUIComponentsUnitializing()
        {

        }

        /// <summary>
        /// Show the mainwindow, and register event callback for customized-UserControl inside MainWindow's UI
        /// </summary>
        protected void InitializeMainWindowImplUIComponents()
        {
            // Start of the span reported by DataStatisReportUseDuration.
            _useDurationStartTime = System.DateTime.Now;

            // Both Attach calls return early if already attached to this window, so running this
            // again creates no second tray icon or shadow.
            WindowsNotifyIcon.Attach(this, OnNotifyIconDobuleClicked, OnNotifyIconExitClicked);
            WindowShadow.Attach(this);

            ConnectFailedTipDialog.SetupWindowService();

            // Runs after the tray icon and shadow exist, so overrides can use them.
            this.PostMainWindowImplUIComponentsInitialized();

            this.ShowInTaskbar = true;

            WindowShadow.Show(true);

            this.RegisterLocalModuleToPhoneManageTabRouteEvent();
            this.RegisterStorageLoadedInRegularMode();

            // Center window
            this.Left = (System.Windows.SystemParameters.PrimaryScreenWidth - this.Width) / 2;
            // Uses the current Width and Height, so callers set the size first. A 998 x 690 window
            // on a 1920 x 1080 primary screen gets Left 461 and Top 195.
            this.Top = (System.Windows.SystemParameters.PrimaryScreenHeight - this.Height) / 2;

            _isMainWindowImplUIComponentsInitialized = true;
        }

        /// <summary>
        /// Unregister event callback for components detached from MainWindow
        /// </summary>
        protected void DestroyMainWindowImplUIComponents()
        {
            // Undoes InitializeMainWindowImplUIComponents in roughly reverse order. Event routes
            // go first, then the subclass hook, then the dialog service, and the tray icon and
            // shadow last.
            this.UnRegisterStorageLoadedInRegularMode();
            this.UnRegisterLocalModuleToPhoneManageTabRouteEvent();

            this.PreMainWindowImplUIComponentsUnitializing();

            ConnectFailedTipDialog.UnloadWindowService();

            WindowsNotifyIcon.Detach();
            WindowShadow.Detach();

            _isMainWindowImplUIComponentsInitialized = false;
        }


        //-----------------------------------------
        // Close related
        //-----------------------------------------

        /// <summary>
        /// Prompt if user if sure to close the client, 
        /// true - close the client, or else keep operation
        /// </summary>
        protected bool CloseConfirmedWithUser()
        {
            // Returns true only when the window should really close. False means the close is
            // cancelled, either by the user or because the window went to the tray instead.
            var up = ConfigService.UserProfile;

            if (isFromNotifyIconExit)
            {
                // The tray Exit path skips the prompt and the hide-to-tray choice, but still gets
                // the pending-job check below. The flag is reset so a later close from the caption
                // is prompted again.
                isFromNotifyIconExit = false; // clear state
            }
            else
            {
                bool directlyClose = up.GetDirectlyClose();
                bool closePrompt = up.GetClosePrompt();
                if (closePrompt)
                {
                    CloseTipDialog closeDialog = new CloseTipDialog();
                    closeDialog.Owner = this;
                    closeDialog.ShowDialog();

                    // A dialog closed without a choice leaves DialogResult null, which counts as
                    // cancel.
                    bool result = ((closeDialog.DialogResult == null) ? false : (bool)(closeDialog.DialogResult));
                    if (!result)
                    {
                        return false;
                    }

                    // Read again after the dialog closes, so the value current at that moment
                    // decides between hiding and closing.
                    directlyClose = up.GetDirectlyClose();
                    if (!directlyClose)
                    {
                        this.HideToNotification();
                        return false;
                    }
                }
                else if (!directlyClose)
                {
                    this.HideToNotification();
                    return false;
                }
            }
            var model = JobModuleInterface.QuickViewModel;
            int pendingJobCount = model.PendingJobCount;
            // With jobs pending, only an explicit true result from the dialog closes the client.
            // No, or dismissing the dialog, keeps it running.
            if (pendingJobCount > 0)
            {
                PromptWhenClientClosed dialog = new PromptWhenClientClosed();
                dialog.Owner = this;
                dialog.Counter = pendingJobCount;
                dialog.ShowDialog();
                if (dialog.DialogResult != null)
                {
                    if (dialog.DialogResult.Value == true)
                    {
                        return true;
                    }
                }
                return false;
            }

            return true;
        }


        //-----------------------------------------
        // IPC
        //-----------------------------------------

        protected virtual void DoPopupRequestAction(PopupFlag action)
        {

        }

        /// <summary>
        /// This method is called from external event process, like IPC message
        /// </summary>
        public void SwitchToRegularModel(PopupFlag action)
        {
            // Requests arriving while the window is closing are dropped.
            if (this.IsClosing)
            {
                return;
            }

            if (!this.IsRegularMode())
            {
                // jump to regular mode
                this.OpenSourceRegular = this.OpenSourceOrignal;
                this.SetRegularMode();

                // Size is set before initialization because the centering there uses Width and
                // Height.
                this.Width = MainWindowTraits.RegularWidth;
                this.Height = MainWindowTraits.RegularHeight;

                this.InitializeMainWindowImplUIComponents();
                this.Show();
                // Left and Top were moved after the shadow was first shown during initialization,
                // so this call realigns the shadow with the centered window.
                WindowShadow.Show(true);

                // Also restarts the use-duration clock.
                this.DataStatisReportRegluarStartup();
            }
            else
            {
                // Already regular: a minimized window is only restored, a hidden one comes back
                // from the tray, and a visible one is just activated below.
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                else if (this.Visibility == Visibility.Hidden)
                {
                    this.RestoreFromNotification();
                }
            }
            this.Activate();

            // PopupFlag.None asks for no extra action after the window is shown.
            if (action != PopupFlag.None)
            {
                DoPopupRequestAction(action);
            }
        }

        protected bool IsNotShowOnDesktop()
        {
            // True when the window is minimized, Hidden or Collapsed.
            return (this.WindowState == WindowState.Minimized || !(this.Visibility == Visibility.Visible));
        }

        /// <summary>
        /// Shows the tray icon with a 3000 ms balloon so the user can find the hidden client.
        /// </summary>
        protected void HideToNotification()
        {
            WindowShadow.Show(false);
            this.Visibility = Visibility.Hidden;
            this.ShowInTaskbar = false;
            WindowsNotifyIcon.ShowNotifyIcon(true, 3000);
        }

        protected void RestoreFromNotification()
        {
            this.Visibility = Visibility.Visible;
            WindowShadow.Show(true);
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
            Activate();
        }

        private void OnNotifyIconDobuleClicked()
        {
            RestoreFromNotification();
        }

        private void OnNotifyIconExitClicked()
        {
            // Read and cleared by CloseConfirmedWithUser to skip the close prompt.
            isFromNotifyIconExit = true; // send closing message to MainWindow without foreground ui
            Close();
        }

        /// <summary>
        /// When phone module notify target tab route event
        /// </summary>
        /// <param name="targentPart"></param>
        protected virtual void WhenLocalModuleToPhoneManageTabRouteEvent(string targentPart)
        {

        }

        protected void RegisterLocalModuleToPhoneManageTabRouteEvent()
        {
            // Only LocalModel2 exposes this route. Any other model type, or none, leaves the route
            // unregistered and the flag false.
            var model = LocalModuleInterface.LocalModel as Elvidor.Local.Internal.LocalModel2;
            if (model != null)
            {
                model.ToPhoneManageTabRoute += WhenLocalModuleToPhoneManageTabRouteEvent;

                _isLocalModuleToPhoneManageTabRouteEventRegistered = true;
            }
        }

        protected void UnRegisterLocalModuleToPhoneManageTabRouteEvent()
        {
            var model = LocalModuleInterface.LocalModel as Elvidor.Local.Internal.LocalModel2;
            if (model != null)
            {
                model.ToPhoneManageTabRoute -= WhenLocalModuleToPhoneManageTabRouteEvent;

                _isLocalModuleToPhoneManageTabRouteEventRegistered = false;
            }
        }

        protected virtual void WhenConnectionEstablished(ConnectionDeviceAbstract device)
        {
        }
        protected virtual void WhenConnectionLosed(ConnectionDeviceAbstract device)
        {
        }

        /// <summary>
        /// Skipped when no manager exists yet. Pair each call with one UnRegisterConnectionEvents,
        /// because a second call subscribes the handlers again.
        /// </summary>
        protected void RegisterConnectionEvents()
        {
            var manager = PhoneModuleInterface.ConnectionManager;
            if (manager != null)
            {
                manager.ConnectionEstablished += WhenConnectionEstablished;
                manager.ConnectionLosed += WhenConnectionLosed;

                _isConnectionEventsRegistered = true;
            }
        }

        protected void UnRegisterConnectionEvents()
        {
            var manager = PhoneModuleInterface.ConnectionManager;
            if (manager != null)
            {
                manager.ConnectionEstablished -= WhenConnectionEstablished;
                manager.ConnectionLosed -= WhenConnectionLosed;

                _isConnectionEventsRegistered = false;
            }
        }

        protected virtual void WhenAppJobScheduledByApkUtil(object sender, EventArgs e)
        {
        }

        protected void RegisterJobModuleEvents()
        {
            var model = JobModuleInterface.JobSubject;
            if (model != null)
            {
                model.AppJobScheduledByApkUtil += WhenAppJobScheduledByApkUtil;

                _isJobModuleEventRegistered = true;
            }
        }

        protected void UnRegisterJobModuleEvents()
        {
            var model = JobModuleInterface.JobSubject;
            if (model != null)
            {
                model.AppJobScheduledByApkUtil -= WhenAppJobScheduledByApkUtil;

                _isJobModuleEventRegistered = false;
            }
        }

        protected virtual void WhenPhoneModelStorageSummaryLoadedInRegularMode(object sender, ThreeStorageEventArgs e)
        {
        }

        protected void RegisterStorageLoadedInRegularMode()
        {
            var model = PhoneModuleInterface.PhoneModel;
            if (model != null)
            {
                model.StorageSummaryLoaded += this.WhenPhoneModelStorageSummaryLoadedInRegularMode;
                _isStorageLoadedInRegularModeRegistered = true;
            }
        }

        protected void UnRegisterStorageLoadedInRegularMode()
        {
            var model = PhoneModuleInterface.PhoneModel;
            if (model != null)
            {
                model.StorageSummaryLoaded -= this.WhenPhoneModelStorageSummaryLoadedInRegularMode;
                _isStorageLoadedInRegularModeRegistered = false;
            }
        }

        /// <summary>
        /// interval is in milliseconds. Zero or a negative value raises the delayed-loaded
        /// notification at once and synchronously, with no timer.
        /// </summary>
        protected void StartDelayTimerForPhoneModule(int interval)
        {
            if (interval <= 0)
            {
                Program.Instance.RaiseMainWindowLoadedDelaySeconds(this as MainWindow);
                return;
            }
            _delayLoadedTriggerTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(interval), DispatcherPriority.Normal, DelaySecondsTimerCallback, Application.Current.Dispatcher);
            _delayLoadedTriggerTimer.Start();
        }

        private void DelaySecondsTimerCallback(object sender, EventArgs args)
        {
            // Stopped first so the notification fires only once per timer.
            _delayLoadedTriggerTimer.Stop();

            // Performance 前端显示出来后，延迟加载业务线程开始工作

            Program.Instance.RaiseMainWindowLoadedDelaySeconds(this as MainWindow);
        }

        //-----------------------------------------
        // Datastatis Report
        //-----------------------------------------
        protected void DataStatisReportButtonClick(string buttonName)
        {
            Elvidor.Statis.ModuleInterface.Action(14001, 1, 0, buttonName, "");
        }

        protected void DataStatisReportUseDuration()
        {
            System.TimeSpan delta = System.DateTime.Now - _useDurationStartTime;
            // Minutes are truncated: 90 seconds gives 1.5 and reports 1, while anything under a
            // minute reports 0. Expects the start time set by initialization or by regular
            // startup.
            if (delta.TotalMinutes > 0)
            {
                Elvidor.Statis.ModuleInterface.Action(10002, 0, (int)(delta.TotalMinutes), "", null);
            }
        }

        protected void DataStatisReportRegluarStartup()
        {
            string openSource = CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource);
            // Resets the clock that DataStatisReportUseDuration measures from.
            _useDurationStartTime = System.DateTime.Now;
            Elvidor.Statis.ModuleInterface.Action(
                10001,
                1,
                0,
                openSource,
                ""
            );

            // Sends queued items right away so the startup event goes out with them.
            Elvidor.Statis.ModuleInterface.SendQueuedItems();
        }

        protected void DataStatisReportCompetingProducts()
        {
            CompetingProductsCollection collection = new CompetingProductsCollection();
            collection.StatCompetingProducts();
        }
    }
}
