/*
 * Static holder for the phone module's shared objects: the connection manager, the mobile model,
 * the security check model and a lazily created app manager view model. Initialize creates them,
 * starting the event socket before the connection manager. Setup must follow to wire model
 * handlers, connection events and application lifecycle events. The adb, odb, Wi-Fi and
 * window-close services start once, after the delayed main-window event. On exit, the module reads
 * the updatable-app count, disposes the models, closes the open connection and stops the services.
 * If a connection was open, it then stores that count in the user profile and updates the desktop
 * and My Computer icons.
 */
using System;
using Elvidor.Config;
using Elvidor.Directory;
using Elvidor.Phone.Internal;
using Elvidor.Sockets;
using Elvidor.Util;
using Elvidor.WinShell;

namespace Elvidor.Phone
{
    /// <summary>
    /// Module interface.
    /// </summary>
    internal class PhoneModuleInterface
    {
        /// <summary>
        /// Each object is created only while its field is null, so repeated calls do not replace
        /// existing instances.
        /// </summary>
        public static void Initialize()
        {
            //HACK: Event socket start ASAP to ensure event channel connected before ADB process started.
            if (null == s_connectionManager)
            {
                EventSocket.Initialize();
                s_connectionManager = new ConnectionManager();
            }

            if (null == s_phoneModel)
            {
                s_phoneModel = new MobileModel();
            }

            if (null == s_securityCheckModel)
            {
                s_securityCheckModel = new PhoneInfoSecurityCheckModel();
            }

            // NOTE: start usb connection waiting as early as possible.
            // Sometimes user connected the usb cable before program startup,
            // it should handle this situation.
            if (null == s_connectionManager)
            {
                s_connectionManager = new ConnectionManager();
            }
        }

        /// <summary>
        /// Requires Initialize first, because s_phoneModel and s_connectionManager are used without
        /// null checks. A second call would subscribe each handler twice.
        /// </summary>
        public static void Setup()
        {
            s_phoneModel.SetupEventHandler();
            s_connectionManager.ConnectionEstablished += OnConnectionEstablished;
            s_connectionManager.ConnectionLosed += OnConnectionLosed;
            Program.Instance.MainWindowLoaded += new EventHandler(OnMainWindowLoaded);
            Program.Instance.MainWindowLoadedDelaySeconds += new EventHandler(OnMainWindowLoadedDelaySeconds);
            Program.Instance.WpfApplicationExit += new EventHandler(OnWpfApplicationExit);
        }

        /// <summary>
        /// The current connection is written under the lock because the exit handler reads and
        /// closes it under the same lock.
        /// </summary>
        private static void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            lock (_lockS_CurrentConnection)
            {
                s_currentConnection = device.CurrentConnection;
            }
        }

        private static void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            lock (_lockS_CurrentConnection)
            {
                s_currentConnection = null;
            }
        }

        /// <summary>
        /// s_isAdbOdbStarted makes the services start once, and no start happens while the program
        /// is halting. The exit handler stops the services only if this flag is set.
        /// </summary>
        private static void OnMainWindowLoadedDelaySeconds(object sender, EventArgs e)
        {
            if (s_isAdbOdbStarted)
            {
                return;
            }

            if (Program.Instance.IsHalting)
            {
                return;
            }

            s_connectionManager.StartOdbAdbService();
            s_connectionManager.StartWifiService();
            s_connectionManager.StartWindowCloseMonitor();

            s_isAdbOdbStarted = true;

            ShortcutUtil.RestoreDesktopShortcut();
            CommonUtil.UpdateMyComputerIcon(Elvidor.Directory.ModuleInterface.DirectoryService.GetDefaultMycomputerIcon());
        }

        private static void OnMainWindowLoaded(object sender, EventArgs e)
        {
        }

        private static void OnWpfApplicationExit(object sender, EventArgs e)
        {
            // -1 marks a count that is unknown.
            int counter = -1;
            lock (_lockS_CurrentConnection)
            {
                // With a live connection and view model, the current updatable count is read from
                // the tab; otherwise the static fallback on TabUpdatableViewModel is used.
                if (s_currentConnection != null && s_viewModel != null)
                {
                    counter = s_viewModel.UpdatableTabContext.UpdatableCounter;
                }
                else
                {
                    counter = TabUpdatableViewModel.CounterToUpdateDesktopIcon;
                }
            }

            // The count must be read before this dispose, because disposing the view model nulls
            // its tab contexts.
            if (s_viewModel != null)
            {
                s_viewModel.Dispose();
                s_viewModel = null;
            }

            if (s_phoneModel != null)
            {
                s_phoneModel.Dispose();
                s_phoneModel = null;
            }

            if (s_securityCheckModel != null)
            {
                s_securityCheckModel.Dispose();
            }

            // normalClosed becomes true only if a connection was still open, and that connection
            // is closed and cleared under the lock.
            bool normalClosed = false;
            lock (_lockS_CurrentConnection)
            {
                if (s_currentConnection != null)
                {
                    normalClosed = true;
                    PhoneConnectionBase usbConn = (PhoneConnectionBase)s_currentConnection;
                    string serial = usbConn.Serial;
                    usbConn.Close();
                    s_currentConnection = null;
                }
            }

            // The event socket is cleaned up whenever a connection manager exists, but its
            // services are stopped only if they were started.
            if (null != s_connectionManager)
            {
                EventSocket.Cleanup();
                if (s_isAdbOdbStarted)
                {
                    s_connectionManager.StopOdbAdbService();
                    s_connectionManager.StopWifiService();
                    s_connectionManager.StopWindowCloseMonitor();
                }
                s_connectionManager = null;
            }

            // The profile and icons are updated only when the application closed with a phone
            // connected.
            if (!normalClosed)
            {
                return;
            }

            UserProfile profile = ConfigService.UserProfile;
            int needUpdateCount = 0;
            // Negative counts, including -1, are stored as 0.
            if (counter > 0)
            {
                needUpdateCount = counter;
            }
            profile.SetNeedUpdateCount(needUpdateCount);

            // When the user ignores update reminders, the default icons are restored whatever the
            // count.
            bool ignoreUpdateRemind = profile.GetIgnoreUpdateRemind();
            if (ignoreUpdateRemind)
            {
                ShortcutUtil.RestoreDesktopShortcut();
                CommonUtil.UpdateMyComputerIcon(Elvidor.Directory.ModuleInterface.DirectoryService.GetDefaultMycomputerIcon());
                return;
            }

            // A count above 0 produces badged icons (for example 3 pending updates); 0 restores
            // the defaults; -1 leaves the icons as they are.
            if (counter != -1)
            {
                if (counter > 0)
                {
                    string iconPath = IconBuilder.BuildLogo(counter);
                    // An empty path from IconBuilder means no icon was built, so the shortcut is
                    // left unchanged.
                    if (!string.IsNullOrEmpty(iconPath))
                    {
                        ShortcutUtil.ChangeDesktopShortcut(iconPath, counter);
                    }

                    string mycpIconPath = IconBuilder.BuildMyComputerLogo(counter);
                    if (!string.IsNullOrEmpty(mycpIconPath))
                    {
                        CommonUtil.UpdateMyComputerIcon(mycpIconPath);
                    }
                }
                else
                {
                    ShortcutUtil.RestoreDesktopShortcut();
                    CommonUtil.UpdateMyComputerIcon(Elvidor.Directory.ModuleInterface.DirectoryService.GetDefaultMycomputerIcon());
                }
            }
        }

        /// <summary>
        /// Returns null before Initialize or after the exit handler has cleared the connection
        /// manager.
        /// </summary>
        public static IPhoneConnection GetOpenedConnection()
        {
            if (null != s_connectionManager)
            {
                return s_connectionManager.GetCurrentConnection();
            }

            return null;
        }

        public static IConnectionManager ConnectionManager
        {
            get { return s_connectionManager; }
        }

        public static IPhoneModel PhoneModel
        {
            get { return s_phoneModel; }
        }

        public static PhoneInfoSecurityCheckModel SecurityCheckModel
        {
            get { return s_securityCheckModel; }
        }

        /// <summary>
        /// Created on first access from the shared MobileModel and kept, so the page and the exit
        /// handler see the same instance.
        /// </summary>
        public static PhoneAppManagerViewModel PhoneAppViewModel
        {
            get
            {
                if (null == s_viewModel)
                {
                    MobileModel ui = s_phoneModel as MobileModel;
                    s_viewModel = new PhoneAppManagerViewModel(ui);
                }
                return s_viewModel;
            }
        }

        private static IPhoneConnection s_currentConnection = null;
        private static MobileModel s_phoneModel = null;
        private static PhoneAppManagerViewModel s_viewModel = null;
        private static PhoneInfoSecurityCheckModel s_securityCheckModel = null;

        /// <summary>
        /// volatile because the flag is written in the delayed startup handler and read again in
        /// the exit handler.
        /// </summary>
        private static volatile bool s_isAdbOdbStarted = false;
        private static ConnectionManager s_connectionManager = null;

        /// <summary>
        /// Guards s_currentConnection between the connection events and the exit handler.
        /// </summary>
        private static object _lockS_CurrentConnection = new object();
    }
}
