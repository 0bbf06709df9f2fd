/*
 * Tracks phone devices reported by two native device components and a Wi-Fi service, picks one
 * device at a time to connect, and turns connection state changes into public events.
 * StartOdbAdbService must run first: it starts both components, whose notifications feed
 * _connectionDeviceManager, and then a 1.5-second timer that opens a connection whenever nothing
 * is connected or connecting. The Raise methods forward device state to subscribers of the events.
 * StopOdbAdbService undoes that start and must follow it, since it dereferences the timer and both
 * components.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

using log4net;
using System.Net.Sockets;

namespace Elvidor.Phone.Internal
{
    public class ConnectionManager : IConnectionManager
    {
        private ConnectionDeviceManager _connectionDeviceManager;
        private AdbComponent _adbCom;
        private OdbComponent _odbCom;
        private readonly OdbDeviceHelper _odbDeviceHelper;
        private readonly Elvidor.Statis.UnLanbetecDeviceStatis _unLanbetecDeviceStatis;
        public event Action<ConnectionDeviceAbstract> ConnectBegin;
        public event Action<ConnectionDeviceAbstract> ConnectFailed;
        public event Action<ConnectionDeviceAbstract> ConnectionEstablished;
        public event Action<ConnectionDeviceAbstract> ConnectionLosed;
        public event Action<ConnectionDeviceAbstract> ConnectAbandon;
        public event Action ConnectUnLanbetecDevice;
        internal AdbComponent GetAdbComponent() { return _adbCom; }
        internal AdbComponent GetOdbComponent() { return _odbCom; }

        /// <summary>
        /// Guards _killerDelegate so that at most one background AdbProcessKiller.Run is in flight
        /// at a time.
        /// </summary>
        private readonly object _lockKiller = new object();

        public void StartOdbAdbService()
        {
            // The handler is attached before Start, so no notification raised from Start onward is
            // missed.
            _odbCom = new OdbComponent();
            _odbCom.DeviceNotify += OdbNotify;

            try
            {
                _odbCom.Start();
            }
            catch (DllNotFoundException)
            {
                // A DllNotFoundException means a native library behind the component is absent;
                // the process shows an error and exits, so the ADB component and the timer are
                // never created.
                ExitForMissingCoreComponent();
                return;
            }

            _adbCom = new AdbComponent();
            _adbCom.DeviceNotify += Win32AdbNotify;

            try
            {
               _adbCom.Start();
            }
            catch (DllNotFoundException)
            {
                ExitForMissingCoreComponent();
                return;
            }
           
            // The callback stops this timer on entry and restarts it on exit, so the next 1500 ms
            // interval is counted from the end of each tick's work.
            _connectingDisptachTimer = new System.Timers.Timer(1500);
            _connectingDisptachTimer.Elapsed += OnConnectingDispatcherTimerCallback;
            _connectingDisptachTimer.Start();
        }

        // 提示框单独成方法：StartOdbAdbService 本身不碰 WPF 类型，没有 WPF 时也能运行
        private static void ExitForMissingCoreComponent()
        {
            MessageBox.Show("程序无法继续运行：OPPO手机助手丢失核心组件。请重新安装程序。", "OPPO手机助手", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 255 ends the process once the user dismisses the message box.
            Environment.Exit(255);
        }

        public void StopOdbAdbService()
        {
            _connectingDisptachTimer.Stop();
            // Nulling the volatile field lets a callback already running see null at its end and
            // skip restarting the timer.
            _connectingDisptachTimer = null;

            _adbCom.Stop();
            _adbCom.DeviceNotify -= Win32AdbNotify;
            _adbCom = null;
            _odbCom.Stop();
            _odbCom.DeviceNotify -= OdbNotify;
            _odbCom = null;
        }
        public void StartWifiService()
        {
            WifiServicer.Instance.WifiStart();
            WifiServicer.Instance.WifiNotify += OnWifiNotify;
        }
        public void StopWifiService()
        {
            WifiServicer.Instance.WifiStop();
            WifiServicer.Instance.WifiNotify -= OnWifiNotify;
        }

        public IPhoneConnection GetCurrentConnection()
        {
            // Returns null when no device is connected, otherwise that device's CurrentConnection.
            ConnectionDeviceAbstract device = _connectionDeviceManager.GetConnectedDevice();
            if (device == null)
            {
                return null;
            }
            return device.CurrentConnection;
        }

        public ConnectionDeviceAbstract GetConnectedDevice()
        {
            ConnectionDeviceAbstract device = _connectionDeviceManager.GetConnectedDevice();
            if (device == null)
            {
                return null;
            }
            return device;
        }

        public void RaiseConnectingStarted(ConnectionDeviceAbstract device)
        {
            // Each event is copied to a local before the null check, so a handler removed on
            // another thread between check and call cannot cause a null invocation.
            Action<ConnectionDeviceAbstract> callbackFunc = ConnectBegin;
            if (callbackFunc != null)
            {
                callbackFunc(device);
            }
        }
        /// <summary>
        /// Maps the device's final state to one event: ConnectFailed, ConnectAbandon for
        /// ConnectCanceled, ConnectionEstablished for Connected; any other state raises nothing.
        /// </summary>
        public void RaiseConnectingCompleted(ConnectionDeviceAbstract device)
        {
            if (device.ConnectionState == ConnectionState.ConnectFailed)
            {
                Action<ConnectionDeviceAbstract> callbackFunc = ConnectFailed;
                if (callbackFunc != null)
                {
                    callbackFunc(device);
                }
            }
            else if (device.ConnectionState == ConnectionState.ConnectCanceled)
            {
                Action<ConnectionDeviceAbstract> callbackFunc = ConnectAbandon;
                if (callbackFunc != null)
                {
                    callbackFunc(device);
                }
            }
            else if (device.ConnectionState == ConnectionState.Connected)
            {
                Action<ConnectionDeviceAbstract> callbackFunc = ConnectionEstablished;
                if (callbackFunc != null)
                {
                    callbackFunc(device);
                }
            }
        }

        public void RaiseConnectionBroken(ConnectionDeviceAbstract device)
        {
            Action<ConnectionDeviceAbstract> callbackFunc = ConnectionLosed;
            if (callbackFunc != null)
            {
                callbackFunc(device);
            }
        }

        public ConnectionManager()
        {
            // Only helpers and the logger are built here; no component or timer exists until
            // StartOdbAdbService.
            _connectionDeviceManager = new ConnectionDeviceManager(this);
            _odbDeviceHelper = new OdbDeviceHelper();
            _unLanbetecDeviceStatis = new Statis.UnLanbetecDeviceStatis();
            _logger = Elvidor.Log.ModuleInterface.GetLogger("ConnectionModule");
        }

        public ILog Logger { get { return _logger; } }

        public void StartWindowCloseMonitor()
        {
            Program.Instance.MainWindowClosed += On_Program_MainWindowClosed;
        }

        public void StopWindowCloseMonitor()
        {
            Program.Instance.MainWindowClosed -= On_Program_MainWindowClosed;
        }

        /// <summary>
        /// Closing the main window cancels an attempt in progress; an already connected device is
        /// left alone.
        /// </summary>
        private void On_Program_MainWindowClosed(object sender, EventArgs e)
        {
            ConnectionDeviceAbstract device = _connectionDeviceManager.GetConnectingDevice();
            if (device != null)
            {
                device.CancelConnecting();
            }
        }

        private readonly ILog _logger;
        /// <summary>
        /// Volatile because StopOdbAdbService clears it on one thread while the Elapsed callback
        /// reads it on a pool thread.
        /// </summary>
        private volatile System.Timers.Timer _connectingDisptachTimer;
        private Action _killerDelegate;
        private void OnConnectingDispatcherTimerCallback(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_connectingDisptachTimer == null)
            {
                return;
            }

            _connectingDisptachTimer.Stop();

            // Attempts are serialized: a new one starts only when no device is connected and none
            // is connecting, with GetConnectableDevice supplying the candidate.
            if (_connectionDeviceManager.GetConnectedDevice() == null &&
                _connectionDeviceManager.GetConnectingDevice() == null)
            {
                ConnectionDeviceAbstract device = _connectionDeviceManager.GetConnectableDevice();
                if (device != null)
                {
                    // A device waiting for ADB authorization is not opened; the user is prompted
                    // instead.
                    if (device.DeviceState == ConnDeviceState.AdbAuthRequest)
                    {
                        ShowAdbAuthWindow();
                    }
                    else
                    {
                        if (device.OpenConnection())
                        {
                            // RemoteClosed is hooked only after a successful open and reports the
                            // loss through ConnectionLosed.
                            device.CurrentConnection.RemoteClosed += CurrentConnection_RemoteClosed;
                        }
                    }
                }
            }
            // Restarts only if StopOdbAdbService has not cleared the field during this tick.
            if (_connectingDisptachTimer != null)
            {
                _connectingDisptachTimer.Start();
            }
        }

        // 授权提示单独成方法：定时器的回调本身不碰 WPF 类型，没有 WPF 时也能运行
        private static void ShowAdbAuthWindow()
        {
            if (Application.Current != null)
            {
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    // Dispatcher.Invoke is synchronous, so the timer thread waits here until the
                    // dialog closes and no further tick runs meanwhile.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                        // The dialog appears only when the application's main window is a
                        // MainWindow in regular mode.
                        if (mainWindow != null && mainWindow.IsRegularMode())
                        {
                            AdbAuthWindow.ShowModelDailog();
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Logs the closed serial, using "&lt;NULL&gt;" for a null one, and raises ConnectionLosed,
        /// the same event RaiseConnectionBroken uses.
        /// </summary>
        void CurrentConnection_RemoteClosed(ConnectionDeviceAbstract obj)
        {
            string serial = (obj.Serial != null) ? obj.Serial : "<NULL>" ;
            _logger.InfoFormat("ConnectionManager, connection remote closed.Serial:{0}",serial);

            Action<ConnectionDeviceAbstract> callbackFunc = ConnectionLosed;
            if (callbackFunc != null)
            {
                callbackFunc(obj);
            }
        }
        
        private void Win32AdbNotify(string serialnumber, AdbDeviceModel deviceModel)
        {
            // IndexOf gives -1 when "vid_22d9" is absent and 0 when the serial starts with it;
            // both take the statistics branch, e.g. "usb\vid_22d9..." gives 4 and goes to the
            // device branch.
            if (serialnumber.ToLower().IndexOf("vid_22d9") <= 0)
            {
                // oppo手机通过Adb电脑返回的Serial字串信Vid_22d9字串，否则就不是oppo设备，进行非oppo设备统计。
                bool needEmitEvent = _unLanbetecDeviceStatis.StatUnLanbetecDevice(serialnumber, deviceModel);
                // StatUnLanbetecDevice decides whether this serial warrants an event; handlers
                // then run on a pool thread through BeginInvoke, so this notification does not
                // wait for them.
                if (needEmitEvent)
                {
                    Action callbackFunc = null;
                    callbackFunc = () =>
                    {
                        try
                        {
                            Action localFunc = ConnectUnLanbetecDevice;
                            if (localFunc != null)
                            {
                                localFunc();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A handler exception goes to RethrowInGui and is rethrown on the pool
                            // thread only when that returns false.
                            if (!DispatchedException.RethrowInGui(ex))
                            {
                                throw;
                            }
                        }
                    };

                    callbackFunc.BeginInvoke(null, null);
                    _logger.Info("Win32AdbNotify: there is a un-lanbetec device connect."
                        + "DeviceModel:" + deviceModel 
                        + " serial=" + serialnumber);
                }
            }
            else
            {
                // Serials that NeedToFilter flags stop here whatever their state and never reach
                // _connectionDeviceManager; only an online report is recorded, with false, and
                // logged.
                if (_odbDeviceHelper.NeedToFilter(serialnumber))
                {
                    if (AdbDeviceModel.Device == deviceModel)
                    {
                        _odbDeviceHelper.StatOdbDeviceConnect(serialnumber, false);
                        _logger.Info("Filter ADB serialnum that belong to ODB device." +
                            "DeviceModel:" + deviceModel +
                            " Serial:" + serialnumber);
                    }
                    return;
                }

                if (AdbDeviceModel.Device == deviceModel)
                {
                    _connectionDeviceManager.AppendForAdbOnline(serialnumber);
                }
                else if (AdbDeviceModel.Offline == deviceModel)
                {
                    // An attempt in progress for this serial is cancelled before the device is
                    // removed.
                    DoOfflineForOdbAdbDevice(serialnumber);
                    _connectionDeviceManager.RemoveForAdbOffline(serialnumber);
                }
                else if (AdbDeviceModel.OpenFailed == deviceModel)
                {
                    // An OpenFailed report changes no device list; it may only start the
                    // background process kill.
                    DoOpenFailedForAdbDevice(serialnumber);
                }
                else if (AdbDeviceModel.AuthRequest == deviceModel)
                {
                    _connectionDeviceManager.AppendForAdbAuthRequest(serialnumber);
                }
            }
        }

        /// <summary>
        /// Only online and offline reports are handled; online records the connect with true,
        /// against the false recorded for filtered ADB serials, and other states are ignored.
        /// </summary>
        private void OdbNotify(string serialnumber, AdbDeviceModel deviceModel)
        {
            if (AdbDeviceModel.Device == deviceModel)
            {
                _connectionDeviceManager.AppendForOdbOnline(serialnumber);
                _odbDeviceHelper.StatOdbDeviceConnect(serialnumber, true);
            }
            else if (AdbDeviceModel.Offline == deviceModel)
            {
                DoOfflineForOdbAdbDevice(serialnumber);
                _connectionDeviceManager.RemoveForOdbOffline(serialnumber);
            }
        }

        private void OnWifiNotify(object sender, WifiEventArgs e)
        {
            // Every Wi-Fi notification appends a device with its serial, brand, model, address and
            // port; nothing here removes Wi-Fi devices.
            _connectionDeviceManager.AppendWifi(e.Serial, e.Brand, e.Model, e.IpAddr, e.Port);
        }

        private void DoOfflineForOdbAdbDevice(string serial)
        {
            ConnectionDeviceAbstract connectingDevice = _connectionDeviceManager.GetConnectingDevice();
            // Cancels only when the device currently connecting has this serial; a connected
            // device is not touched.
            if (connectingDevice != null && connectingDevice.Serial == serial)
            {
                connectingDevice.CancelConnecting();
            }
        }

        private void DoOpenFailedForAdbDevice(string serial)
        {
            // The kill runs only when the program is not halting, no connected device is an
            // AdbConnectionDeviceBase and no device is connecting; a connected device of another
            // kind does not block it.
            if(Program.Instance.IsHalting)
            {
                return;
            }

            ConnectionDeviceAbstract device1 = _connectionDeviceManager.GetConnectedDevice();
            if (device1 != null && device1 is AdbConnectionDeviceBase)
            {
                return;
            }

            ConnectionDeviceAbstract device2 = _connectionDeviceManager.GetConnectingDevice();
            if (device2 != null)
            {
                return;
            }
            
            lock (_lockKiller)
            {
                // A non-null delegate means a run is still in flight, so repeated OpenFailed
                // reports during it start nothing new.
                if (_killerDelegate == null)
                {
                    _logger.Debug("AdbProcessKiller.Run BeginInvoke");
                    _killerDelegate = new Action(AdbProcessKiller.Run);
                    _killerDelegate.BeginInvoke(OnAsyncKillProcessComplete, null);
                }
            }
        }

        private void OnAsyncKillProcessComplete(IAsyncResult ar)
        {
            // EndInvoke completes the asynchronous call; the field is then cleared under the lock
            // so a later OpenFailed report can start another run.
            _killerDelegate.EndInvoke(ar);

            lock (_lockKiller)
            {
                _killerDelegate = null;
            }
            _logger.Debug("AdbProcessKiller.Run EndInvoke");
        }
    }    
}
