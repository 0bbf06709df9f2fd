/*
 * Declares the event handler delegates for IPC APK-utility events and same-process-open events.
 */
using ws;
using IMobileDevice = Elvidor.DeviceMonitor.IMobileDevice;

namespace Elvidor.IPC
{
    public delegate void IPCApkUtilEventHandler(object sender, IPCApkUtilEventArgs e);
    public delegate void IPCOpenProcessEventHandler(object sender, IPCOpenSameProcessEventArgs e);
}
