/*
 * Holds one static DeviceMonitorModel for the application. Initialize must run before Setup, which
 * starts the model's events and hooks application exit. On exit the model is disposed, the field
 * is nulled and the handler is removed, so DeviceMonitorModelSubject yields null before Initialize
 * and after exit.
 */
using System;
using Elvidor.DeviceMonitor.Internal;

namespace Elvidor.DeviceMonitor
{
    /// <summary>
    /// 手机发现模块的接口
    /// </summary>
    class ModuleInterface
    {
        /// <summary>
        /// 实现设备监控服务
        /// </summary>
        static DeviceMonitorModel s_deviceMonitorModel;

        /// <summary>
        /// 初始化
        /// </summary>
        public static void Initialize()
        {
            s_deviceMonitorModel = new DeviceMonitorModel();
        }

        /// <summary>
        /// 开始后台检测
        /// </summary>
        public static void Setup()
        {
            s_deviceMonitorModel.SetupEvent();

            Program.Instance.WpfApplicationExit += new EventHandler(OnWpfApplicationExit);
        }

        static void OnWpfApplicationExit(object sender, EventArgs e)
        {
            s_deviceMonitorModel.Dispose();
            s_deviceMonitorModel = null;

            // A new delegate for the same static method compares equal, so this removes the
            // handler added in Setup.
            Program.Instance.WpfApplicationExit -= new EventHandler(OnWpfApplicationExit);
        }


        /// <summary>
        /// 获取被观察者
        /// </summary>
        public static IDeviceMonitorModel DeviceMonitorModelSubject
        {
            get { return s_deviceMonitorModel;}
        }

        
    }
}
