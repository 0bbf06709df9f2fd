using System;

#pragma warning disable 1591

namespace Elvidor.Phone
{
    /// <summary>
    /// UI 和 Connection模块关系：
    /// UI 设计为通过IConnectionManager接口与Connection模块交互，
    /// Connection模块实现IConnectionManager接口。 
    /// 
    /// </summary>
    public interface IConnectionManager
    {
        event Action<ConnectionDeviceAbstract> ConnectBegin;  // 连接开始
        event Action<ConnectionDeviceAbstract> ConnectFailed; // 连接失败
        event Action<ConnectionDeviceAbstract> ConnectionEstablished; // 连接正常
        event Action<ConnectionDeviceAbstract> ConnectionLosed; // 连接中断
        event Action<ConnectionDeviceAbstract> ConnectAbandon; // 连接放弃（目前放弃的设备主要是WIFI设备）
        /// <summary>
        /// Raised with no device argument, unlike the other connection events.
        /// </summary>
        event Action ConnectUnLanbetecDevice; // 非OPPO手机连接
              
        void StartOdbAdbService(); // 启动手机USB连接服务
        void StopOdbAdbService();  // 停止手机USB连接服务

        void StartWifiService();   // 启动手机WIFI连接服务
        void StopWifiService();    // 停止手机WIFI连接服务

        IPhoneConnection GetCurrentConnection(); // 获取当前手机连接abstraction接口

        /// <summary>
        /// Returns the device itself, which is distinct from the connection object that
        /// GetCurrentConnection returns.
        /// </summary>
        ConnectionDeviceAbstract GetConnectedDevice(); // 获取已连接手机设备
    }
}
