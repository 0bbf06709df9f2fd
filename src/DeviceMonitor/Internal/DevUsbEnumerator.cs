using log4net;
using Microsoft.Win32.SafeHandles;

namespace Elvidor.DeviceMonitor.Internal
{
    /// <summary>
    /// The underlying type is uint. DeviceEventNone, value zero, marks that no valid event is
    /// present.
    /// </summary>
    public enum DeviceEventType : uint
    {
        DeviceEventNone,                    // invalid event type
        DeviceEventArrived,                 // device has been connected to the computer.
        DeviceEventRemoved,                 // device has been removed from the computer.
        DeviceEventStartProgram,             // means monitor module just start.
    }

    /// <summary>
    /// Also uint-backed. It records which trigger started an analysis, and zero means the source is
    /// unknown.
    /// </summary>
    public enum AnalyseSource : uint
    {
        AnalyseSourceUnknow,
        AnalyseSourceStartProgram,      // eAnalyseSource_AppStart
        AnalyseSourceDeviceArrived,     // eAnalyseSource_DevArrive
        AnalyseSourceDeviceRemove,      // eAnalyseSource_DevRemove
        AnalyseSourceMonitorTimer,      // eAnalyseSource_MonitorTimer
        AnalyzeSourceAfterPending       // eAnalyseSource_AfterPending
    }

    /// <summary>
    /// Values are set explicitly, so reordering members leaves their numbers unchanged.
    /// </summary>
    public enum DevDriverStatus
    {
        DevDriverStatus_Unkonw = 0,
        DevDriverStatus_Avaliable = 1,                  // DriverAvaliable
        DevDriverStatus_Loading = 2,                    // DriverLoading
        DevDriverStatus_Problem = 3,                    // DriverProblem
        DevDriverStatus_Bad = 4,                        // DriverBad
    }

    /// <summary>
    /// 设备USB模式
    /// </summary>
    public enum DevUsbModel
    {
        /// <summary>
        /// ModelUnknow is zero, the default. The later members count up from one in declaration
        /// order, so inserting one renumbers the rest.
        /// </summary>
        ModelUnknow = 0,     // eDevMod_Unknown
        ModelUsbAdb,        // eDevMod_DevAdb
        ModelUsbODB,        // modelODB
        ModelUStorage,      // eDevMod_DevStorage
        ModelMTP,           // eDevMod_DevMTP  
        ModelPTP,           // eDevMod_DevPTP
        ModelUsbModem,      // eDevMode_DevModem
        ModelBinding,       // eDevMode_DevBinding Bluetooth device
        ModelOther,         // eDevMode_DevOther         
    }
}
