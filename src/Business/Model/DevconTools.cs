using System;
using System.Diagnostics;
using System.IO;
using static Elvidor.Directory.ModuleInterface;

namespace Elvidor.Business.Model
{
    internal class DevconTools
    {
        /// <summary>
        /// 拨插USB设备进行重启
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public static bool StartDevconProcess(string instanceId)
        {
            bool result = false;
            // Quotes are removed from the ID so it cannot end the quoted argument early. A null ID
            // becomes an empty argument.
            string removeArg = "remove @\"" + (instanceId ?? string.Empty).Replace("\"", string.Empty) + "\"";
            result = ExecuteDevconProcess(removeArg);
            if (!result)
            {
                return false;
            }

            string scanArg = "rescan";
            // Rescan runs only if the remove step returned true.
            result = ExecuteDevconProcess(scanArg);
            if (!result)
            {
                return false;
            }

            return true;
            
        }


        private static bool ExecuteDevconProcess(string arguments)
        {
            var installedPath = DirectoryService.GetInstalledPath();
            var execFilename = Path.Combine(installedPath, "DconTool.exe");
            // A missing tool returns false without starting anything.
            if (!File.Exists(execFilename))
            {
                return false;
            }

            try
            {
                Process proc = new Process();
                proc.StartInfo = new ProcessStartInfo(execFilename);
                proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(execFilename);
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                // Blocks with no timeout. The exit code is not read, so true means only that the
                // process started and exited.
                proc.WaitForExit();
                proc.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

    }
}
