/*
 * Runs a background thread that polls once a second for a top-level window whose title exactly
 * matches one of two fixed titles and, when one is found, posts it a close message. Start creates
 * the thread and blocks until the thread signals it is running. Join signals the exit event and
 * waits for the thread; Dispose joins before releasing both events. A null thread field means no
 * poller is running.
 */
using System;
using System.Linq;
using System.Threading;
using Elvidor;
using log4net;

namespace Elvidor.DeviceMonitor.Internal
{
    public class WinXpDeviceHelper
    {
        /// <summary>
        /// FindWindow matches titles exactly; the second title is tried only when the first finds
        /// nothing.
        /// </summary>
        private static readonly string NewDeviceWindowName1 = "发现新的硬件向导";
        private static readonly string NewDeviceWindowName2 = "找到新的硬件向导";
        /// <summary>
        /// This is the Windows close message, posted so the poller does not wait on the dialog.
        /// </summary>
        private static readonly uint WmClose = 0x10;

        private AutoResetEvent _exitEvent;
        private AutoResetEvent _threadRunningEvent;
        private Thread _thread;
        private ILog _logger;

        public WinXpDeviceHelper(ILog log)
        {
            _exitEvent = new AutoResetEvent(false);
            _threadRunningEvent = new AutoResetEvent(false);
            _thread = null;
            _logger = log;
        }

        public void Dispose()
        {
            Join();

            _exitEvent.Dispose();
            _threadRunningEvent.Dispose();
        }

        public void Join()
        {
            if (_thread != null)
            {
                // The event is auto-reset, so this one Set wakes the loop's wait, and the loop
                // then exits.
                _exitEvent.Set();
                _thread.Join();
                _thread = null;
            }
        }

        public void Start()
        {
            _logger.Info("WinXpDeviceHelper=> Start WinXpDeviceHelper thread(WinXp).");
            if (_thread == null)
            {
                _thread = new Thread(Run);
                _thread.IsBackground = true;
                _thread.Name = "WinXpDeviceHelper";
                _thread.Start();

                // Start returns only after Run has begun.
                _threadRunningEvent.WaitOne();
            }
        }

        private void Run()
        {
            _threadRunningEvent.Set();
            while (true)
            {
                // This wait is both the one-second poll delay and the exit check; true means Join
                // signalled.
                bool ret = _exitEvent.WaitOne(1000);
                if (ret == true)
                {
                    break;
                }

                IntPtr handle = IntPtr.Zero;
                handle = NativeMethods.FindWindow(null, NewDeviceWindowName1);
                if (handle == IntPtr.Zero)
                {
                    handle = NativeMethods.FindWindow(null, NewDeviceWindowName2);
                }

                if (handle != IntPtr.Zero)
                {
                    _logger.Info("WinXpDeviceHelper=> Find a new device dialog.");
                    System.Runtime.InteropServices.HandleRef hWndRef = new System.Runtime.InteropServices.HandleRef(null, handle);
                    // Each pass closes at most one window, so a second matching dialog is handled
                    // on a later pass.
                    bool success = NativeMethods.PostMessage(hWndRef, WmClose, IntPtr.Zero, IntPtr.Zero);
                    if (success == false)
                    {
                        _logger.Error("WinXpDeviceHelper=> Close the device dialog failed.");
                    }
                    else
                    {
                        _logger.Info("WinXpDeviceHelper=> Close device dialog succeed.");
                    }
                }
            }
        }
    }
}
