using System;
using System.Diagnostics;
using log4net;
using Elvidor.Statis;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 桥接模块打不开设备时（AdbDeviceModel.OpenFailed），是别的手机助手的adb服务占住了设备的USB接口。
    /// Run()结束ThirdProcessHelper所知的竞品进程（tadb、tbadb、PPAdbServer等），让桥接模块能接管设备。
    /// </summary>
    static class AdbProcessKiller
    {
        private static readonly ILog _logger = LogManager.GetLogger("ConnectionModule");

        public static void Run()
        {
            int self = Process.GetCurrentProcess().Id;
            ThirdProcessHelper helper = new ThirdProcessHelper();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.Id == self || string.IsNullOrEmpty(helper.IsCompetingProcess(process.ProcessName)))
                            continue;
                        process.Kill();
                        process.WaitForExit(3000);
                        _logger.Info("Killed competing process " + process.ProcessName + " (" + process.Id + ").");
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Cannot kill process " + process.Id + ". " + e.Message);
                    }
                }
            }
        }
    }
}
