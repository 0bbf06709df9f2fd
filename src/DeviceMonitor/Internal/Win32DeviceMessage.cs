/*
 * Registers a window for device notifications by copying a DevBroadcastDeviceInterfaceBuffer into
 * unmanaged memory, passing it to RegisterDeviceNotification, and freeing the memory once the call
 * returns.
 */
using System;
using System.Runtime.InteropServices;

namespace Elvidor.DeviceMonitor.Internal
{
    class Win32DeviceMessage
    {
        public static void Register(IntPtr hWnd)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.DevBroadcastDeviceInterfaceBuffer)));
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(new NativeMethods.DevBroadcastDeviceInterfaceBuffer(5), ptr, false);


                NativeMethods.RegisterDeviceNotification(hWnd, ptr, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
