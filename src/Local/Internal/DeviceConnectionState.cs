/*
 * Lists the connection states a device can be in: absent, without USB debugging, checking,
 * authorizing or connecting, succeeded, failed, or driver damaged.
 */
using System;
using DWORD = System.UInt32;


namespace Elvidor.Local.Internal
{
    public enum DeviceConnectionState
    {
        /// <summary>
        /// First member, so zero; the default value reads as no device present.
        /// </summary>
        DeviceNotPresent,           // eDevState_Absence
        DeviceWithoutUsbDebug,      // eDevState_NoDebug
        DeviceConnectUnLanbetec,        // eDevState_Unknow2
        DeviceChecking,             // eDevState_Checking
        DeviceAuthorize,            // eDevState_Authorize
        DeviceConnecting,           // eDevState_Connecting
        DeviceOdbConnecting,        // eDevState_ODBing
        DeviceConnectFailed,        // eDevState_Failed
        DeviceConnectSucceed,       // eDevState_OK
        DeviceDriverDamaged         // eDevState_DiverProblem
    }
}
