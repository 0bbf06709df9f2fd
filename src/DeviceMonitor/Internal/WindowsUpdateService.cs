using System.Diagnostics;
using Elvidor.Util;

namespace Elvidor.DeviceMonitor.Internal
{
    /// <summary>
    /// 操作System.Process类来启动或关闭windows update服务，
    /// 当在manifest文件中请求了系统管理员的权限时，该效果才有意义
    /// </summary>
    class WindowsUpdateService
    {
        /// <summary>
        /// 启动"wuauserv"服务
        /// </summary>
        public static void StartWUService()
        {
            //开启始终开启服务    
            string command = "";
            //1.查询系统更新服务此时有没有开启：
            //  如果没有开启则：切换到删除注册表并持续执行删除驱动
            //  如果成功开启了windows update服务，则正常安装驱动。    
            bool bRes = CommonUtil.IsWindwowsUpdateSatrted();
            // Nothing is done if the service already runs, and its start type is then left as it
            // is. Otherwise it is set to auto-start first, then started now; sc needs the space
            // after "start=".
            if (bRes == false)//windows更新服务没有开启
            {               
                // 执行的命令行
                
                command = "sc config wuauserv start= auto";
                // 执行命令1
                ExceuteCommand(command);
                
                //启动system update服务
                command = "sc start wuauserv";                
                ExceuteCommand(command);
            }
        }

        /// <summary>
        /// 禁用"wuauserv"服务
        /// </summary>
        static void DisableWUService()
        {
            string command = "";
           
            command = "sc config wuauserv start= disabled";
            // 执行命令1
            ExceuteCommand(command);

            command = "sc stop wuauserv";
            // 执行命令2
            ExceuteCommand(command);
        }

        /// <summary>
        /// 执行DOS命令
        /// </summary>
        /// <param name="dosCommand">dos命令</param>
        static void ExceuteCommand(string dosCommand)
        {
            // Null or empty commands are skipped without starting a process.
            if (dosCommand == null || dosCommand == "")
            {
                return; 
            }

            // Every failure to launch or wait is swallowed, so the caller never learns whether the
            // command worked or what it returned.
            try
            {
                // 初始化ProcessStartInfo类的新实例。
                Process myPro = new Process();
                ProcessStartInfo myProInfo = new ProcessStartInfo();

                // 获取或设置要启动的应用程序或文档的名称。 cmd.exe
                myProInfo.FileName = "cmd.exe";

                // 获取或设置启动进程时要使用的一组命令行参数。
                //  参数: string  要使用的命令行参数,  "/c"  执行完命令后中断
                myProInfo.Arguments = "/c" + dosCommand;

                // 获取或设置指示是否使用操作系统 shell 来启动该进程的值。
                myProInfo.UseShellExecute = false;

                // 获取或设置一个值，该值指示进程的输入是否应从 StandardInput 流中读取。
                myProInfo.RedirectStandardInput = false;

                //   获取或设置一个值，该值指示应用程序的文本输出是否写入 Process.StandardOutput 流。
                myProInfo.RedirectStandardOutput = true;

                // 获取或设置一个值，该值指示在启动进程时是否应在新窗口中启动该进程。
                myProInfo.CreateNoWindow = true;

                // 设置或获取起始进程的属性
                myPro.StartInfo = myProInfo;

                // 启动进程 执行命令
                myPro.Start();

                // Process资源的独占存取  读取操作结果时 不能结束 DOS 命令窗口
                myPro.WaitForExit();

                // 资源回收
                myPro.Close();
            }
            catch
            {
            }
        }
    }
}
