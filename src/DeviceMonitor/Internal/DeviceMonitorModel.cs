using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using log4net;

namespace Elvidor.DeviceMonitor.Internal
{
    /// <summary>
    /// 设备监控：主窗口收到 WM_DEVICECHANGE 时及定时在后台线程枚举 USB 设备，识别手机（复合设备及其
    /// ADB/ODB/MTP/PTP 子设备）、检测驱动，为驱动异常的 ADB/ODB 接口更新驱动，并通知手机的插入与拔出
    /// </summary>
    class DeviceMonitorModel : IDeviceMonitorModel, IDisposable
    {
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const int MonitorInterval = 10000;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private readonly ILog _logger = LogManager.GetLogger("DeviceModule");
        private readonly ManualResetEvent _exitEvent = new ManualResetEvent(false);
        private readonly AutoResetEvent _deviceChangedEvent = new AutoResetEvent(false);
        private readonly TestDriverForDevice _driverTester = new TestDriverForDevice();
        private readonly HashSet<string> _driverUpdateTried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<MobileDevice> _devices = new List<MobileDevice>();
        private volatile AnalyseSource _changeSource = AnalyseSource.AnalyseSourceUnknow;
        private Thread _thread;

        public event Action DetectingDevice;
        public event Action DetectingDeviceTimeout;
        public event Action<int, IMobileDevice> DeviceMonitorChanged;

        /// <summary>
        /// 订阅主窗口转来的设备变化消息并启动监控线程
        /// </summary>
        public void SetupEvent()
        {
            Program.Instance.MainWindowLoaded += OnMainWindowLoaded;
            Program.Instance.Win32DeviceChanged += OnWin32DeviceChanged;

            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "DeviceMonitor";
            _thread.Start();
        }

        public void Dispose()
        {
            Program.Instance.MainWindowLoaded -= OnMainWindowLoaded;
            Program.Instance.Win32DeviceChanged -= OnWin32DeviceChanged;
            _exitEvent.Set();
            if (_thread != null)
            {
                _thread.Join();
                _thread = null;
            }
            StaticFunctionTools.FreeMobileDeviceList(_devices);
            _exitEvent.Dispose();
            _deviceChangedEvent.Dispose();
        }

        private void OnMainWindowLoaded(object sender, EventArgs e)
        {
            // 主窗口登记设备接口通知
            Win32DeviceMessage.Register(new WindowInteropHelper((Window)sender).Handle);
        }

        private void OnWin32DeviceChanged(object sender, IntPtr wParam, IntPtr lParam)
        {
            int change = wParam.ToInt32();
            _changeSource = change == DBT_DEVICEARRIVAL ? AnalyseSource.AnalyseSourceDeviceArrived
                : change == DBT_DEVICEREMOVECOMPLETE ? AnalyseSource.AnalyseSourceDeviceRemove
                : AnalyseSource.AnalyseSourceUnknow;
            _deviceChangedEvent.Set();
        }

        private void Run()
        {
            AnalyseSource source = AnalyseSource.AnalyseSourceStartProgram;
            var waitHandles = new WaitHandle[] { _exitEvent, _deviceChangedEvent };
            while (true)
            {
                try
                {
                    if (WinDevice.IsDeviceInstallInProgress())
                    {
                        if (!WaitPendingInstall())
                        {
                            break;
                        }
                        source = AnalyseSource.AnalyzeSourceAfterPending;
                    }
                    Analyse(source);
                }
                catch (Exception ex)
                {
                    _logger.Error("Analyse devices failed. " + ex);
                }

                int index = WaitHandle.WaitAny(waitHandles, MonitorInterval);
                if (index == 0)
                {
                    break;
                }
                source = index == 1 ? _changeSource : AnalyseSource.AnalyseSourceMonitorTimer;
            }
        }

        /// <summary>
        /// 系统正在安装驱动：等待安装结束，超时则通知；程序退出时返回 false
        /// </summary>
        private bool WaitPendingInstall()
        {
            RaiseAction(DetectingDevice);
            int waited = 0;
            while (WinDevice.IsDeviceInstallInProgress())
            {
                if (waited >= WinDeviceBase.WAIT_EVENT_TIMEOUT)
                {
                    _logger.Info("Device install still pending after " + waited + " ms.");
                    RaiseAction(DetectingDeviceTimeout);
                    break;
                }
                if (_exitEvent.WaitOne(1000))
                {
                    return false;
                }
                waited += 1000;
            }
            return true;
        }

        private void Analyse(AnalyseSource source)
        {
            _logger.Debug("Analyse devices, source=" + source);
            List<MobileDevice> current = EnumerateMobileDevices();

            foreach (MobileDevice device in _devices)
            {
                if (!StaticFunctionTools.FindDeviceInMDList(device, current))
                {
                    _logger.Info("Device removed: " + device.InstanceId);
                    RaiseChanged(DeviceEventType.DeviceEventRemoved, device);
                }
            }
            foreach (MobileDevice device in current)
            {
                MobileDevice old = _devices.FirstOrDefault(d => StaticFunctionTools.MobileDevEqual(d, device));
                if (old == null)
                {
                    _logger.Info("Device found: " + device.InstanceId + ", usbDebug=" + device.IsTurnOnUsbDebug + ", odb=" + device.IsHasOdb + ", driver=" + device.IsDriverAvaliable);
                    RaiseChanged(source == AnalyseSource.AnalyseSourceStartProgram ? DeviceEventType.DeviceEventStartProgram : DeviceEventType.DeviceEventArrived, device);
                }
                else if (old.IsTurnOnUsbDebug != device.IsTurnOnUsbDebug || old.IsHasOdb != device.IsHasOdb || old.IsDriverAvaliable != device.IsDriverAvaliable)
                {
                    _logger.Info("Device changed: " + device.InstanceId + ", usbDebug=" + device.IsTurnOnUsbDebug + ", odb=" + device.IsHasOdb + ", driver=" + device.IsDriverAvaliable);
                    RaiseChanged(DeviceEventType.DeviceEventArrived, device);
                }
            }

            StaticFunctionTools.FreeMobileDeviceList(_devices);
            _devices = current;
        }

        /// <summary>
        /// 枚举当前的 USB 设备，按父子关系组成手机设备
        /// </summary>
        private List<MobileDevice> EnumerateMobileDevices()
        {
            var composites = new List<MobileDevice>();
            var interfaces = new List<DeviceInfo>();
            var mobiles = new List<MobileDevice>();

            IntPtr devInfoSet = NativeMethods.SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (devInfoSet == INVALID_HANDLE_VALUE)
            {
                _logger.Error("SetupDiGetClassDevs failed, error=" + Marshal.GetLastWin32Error());
                return mobiles;
            }
            try
            {
                var data = new NativeMethods.SP_DEVINFO_DATA();
                data.cbSize = Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_DATA));
                for (uint i = 0; NativeMethods.SetupDiEnumDeviceInfo(devInfoSet, i, ref data); i++)
                {
                    var device = new WinDevice(devInfoSet, data);
                    DeviceInfo info = ReadDeviceInfo(device);
                    if (info == null)
                    {
                        continue;
                    }
                    if (info.DeviceModel != DevUsbModel.ModelUnknow)
                    {
                        info.IsDriverOk = _driverTester.TestDriverStatus(data) == DevDriverStatus.DevDriverStatus_Avaliable;
                        interfaces.Add(info);
                    }
                    else if (info.CompatiableId.Contains(DeviceCompatiableType.RemovableDevice_Composite))
                    {
                        var manufacturer = new StringBuilder();
                        device.GetDeviceManufacturerString(manufacturer, (uint)WinDeviceBase.BUFFER_SIZE);
                        composites.Add(new MobileDevice
                        {
                            InstanceId = info.InstanceId,
                            CompatiableId = info.CompatiableId,
                            Brand = manufacturer.ToString(),
                            IsCompositeDevice = true
                        });
                    }
                }
            }
            finally
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(devInfoSet);
            }

            foreach (DeviceInfo info in interfaces)
            {
                MobileDevice owner = composites.FirstOrDefault(c => c.IsSubDevice(info));
                if (owner == null)
                {
                    // 非复合设备：接口本身就是手机
                    owner = new MobileDevice
                    {
                        InstanceId = info.InstanceId,
                        CompatiableId = info.CompatiableId,
                        IsCompositeDevice = false
                    };
                    composites.Add(owner);
                }
                owner.AddSubDevice(info);
                if (!info.IsDriverOk)
                {
                    TryUpdateDriver(info);
                }
            }

            foreach (MobileDevice device in composites)
            {
                if (device.GetSubDevicesCount() == 0)
                {
                    continue;
                }
                device.DevicePath = "\\\\?\\" + device.InstanceId.Replace('\\', '#') + "#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
                device.IsTurnOnUsbDebug = interfaces.Any(d => d.DeviceModel == DevUsbModel.ModelUsbAdb && device.FindDevice(d));
                device.IsHasOdb = interfaces.Any(d => d.DeviceModel == DevUsbModel.ModelUsbODB && device.FindDevice(d));
                device.IsDriverAvaliable = (device.IsTurnOnUsbDebug || device.IsHasOdb) && device.GetSubDeviceThatDriverNotOk() == null;
                if (device.IsTurnOnUsbDebug || device.IsHasOdb
                    || interfaces.Any(d => (d.DeviceModel == DevUsbModel.ModelMTP || d.DeviceModel == DevUsbModel.ModelPTP) && device.FindDevice(d)))
                {
                    mobiles.Add(device);
                }
            }
            return mobiles;
        }

        private DeviceInfo ReadDeviceInfo(WinDevice device)
        {
            var instanceId = new StringBuilder(WinDeviceBase.BUFFER_SIZE);
            if (!device.GetDeviceInstanceIdString(instanceId, instanceId.Capacity))
            {
                return null;
            }
            var compatibleIds = new StringBuilder();
            device.GetDeviceCompatibleIdString(compatibleIds, (uint)WinDeviceBase.BUFFER_SIZE);
            var hardwareIds = new StringBuilder();
            device.GetDeviceIdString(hardwareIds, (uint)WinDeviceBase.BUFFER_SIZE);
            var deviceClass = new StringBuilder();
            device.GetDeviceTypeString(deviceClass, (uint)WinDeviceBase.BUFFER_SIZE);
            string parentId = null;
            device.GetDeviceParentInstanceId(ref parentId);

            // 兼容 ID 与硬件 ID 都是以 '\0' 分隔的多个串
            string compatible = compatibleIds.ToString().ToUpperInvariant();
            return new DeviceInfo
            {
                InstanceId = instanceId.ToString(),
                CompatiableId = compatible,
                HardwareId = hardwareIds.ToString().Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
                DeviceClass = deviceClass.ToString(),
                ParentInstanceId = parentId,
                DeviceModel = Classify(compatible)
            };
        }

        private static DevUsbModel Classify(string compatibleIds)
        {
            if (compatibleIds.Contains(DeviceCompatiableType.RemovableDevice_Adb)) return DevUsbModel.ModelUsbAdb;
            if (compatibleIds.Contains(DeviceCompatiableType.RemovableDevice_ODB)) return DevUsbModel.ModelUsbODB;
            if (compatibleIds.Contains(DeviceCompatiableType.RemovableDevice_UStorage)) return DevUsbModel.ModelUStorage;
            if (compatibleIds.Contains(DeviceCompatiableType.RemovableDevice_MTP)) return DevUsbModel.ModelMTP;
            if (compatibleIds.Contains(DeviceCompatiableType.RemovableDevice_PTP)) return DevUsbModel.ModelPTP;
            if (compatibleIds.Contains(DeviceCompatiableType.RemovableDevice_UsbModem)) return DevUsbModel.ModelUsbModem;
            if (compatibleIds.Contains(DeviceCompatiableType.RemovableDevice_Binding)) return DevUsbModel.ModelBinding;
            if (compatibleIds.Contains(DeviceCompatiableType.RemovableDevice_Other)) return DevUsbModel.ModelOther;
            return DevUsbModel.ModelUnknow;
        }

        /// <summary>
        /// ADB/ODB 接口驱动异常时用安装目录下的驱动包更新（每个接口只试一次）
        /// </summary>
        private void TryUpdateDriver(DeviceInfo info)
        {
            bool isOdb = info.DeviceModel == DevUsbModel.ModelUsbODB;
            if ((!isOdb && info.DeviceModel != DevUsbModel.ModelUsbAdb) || info.HardwareId == null || !_driverUpdateTried.Add(info.InstanceId))
            {
                return;
            }
            int copyResult = WinDevice.CopyOemInfToSystem(isOdb);
            var device = new WinDevice();
            int updateResult = isOdb ? device.UpdateDriverForODBDevice(info.HardwareId) : device.UpdateDriverForAdbDevice(info.HardwareId);
            _logger.Info("Update driver for " + info.InstanceId + ": copy inf=" + copyResult + ", update=" + updateResult);
        }

        private void RaiseChanged(DeviceEventType eventType, MobileDevice device)
        {
            var handler = DeviceMonitorChanged;
            if (handler != null)
            {
                handler((int)eventType, device);
            }
        }

        private static void RaiseAction(Action handler)
        {
            if (handler != null)
            {
                handler();
            }
        }
    }
}
