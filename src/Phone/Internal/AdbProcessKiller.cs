using System;
using System.Diagnostics;
using log4net;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// When the bridge cannot open a device (AdbDeviceModel.OpenFailed), another ADB server
    /// (adb.exe, or one of other phone assistants: tadb, tbadb, PPAdbServer...) holds its USB interface.
    /// Run() ends those processes so that the bridge can take the device.
    /// </summary>
    static class AdbProcessKiller
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AdbProcessKiller));

        public static void Run()
        {
            int self = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.Id == self || process.ProcessName.IndexOf("adb", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        process.Kill();
                        process.WaitForExit(3000);
                        Log.Info("Killed competing adb process " + process.ProcessName + " (" + process.Id + ").");
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Cannot kill process " + process.Id + ". " + e.Message);
                    }
                }
            }
        }
    }
}
