/*
 * Starts and stops a native service, giving it a free local port and a callback, and tracks
 * running state through a shared stop flag.
 */
using System.Threading;

namespace Elvidor.Phone.Internal
{
    class OdbComponent : AdbComponent
    {

        public OdbComponent()
        {
            
        }

        public override void Start()
        {
            // Clears the stop flag only if it is set (1 to 0), before the native start.
            Interlocked.CompareExchange(ref _stopFlag, 0L, 1L);
            _port = NetHelper.GetFreePort();
            NativeMethods.OdbStart(_win32adbCallback, _port);
        }

        public override void Stop()
        {
            // Sets the flag only if it is clear (0 to 1).
            Interlocked.CompareExchange(ref _stopFlag, 1L, 0L);
            NativeMethods.OdbStop();
        }
    }
}
