/*
 * Runs the WPF application's startup and shutdown. On startup it installs a dispatcher exception
 * handler, initializes resources, records version strings from the assembly, forces software
 * rendering and starts the statistics services. When the command line marks the launch as coming
 * from the installer, it makes sure the HKCU\Software\LANBETEC\MisaVan\Settings key chain exists,
 * creating any missing level. It then tries to get the MisaVanService Windows service running,
 * falling back to starting its executable directly, and finally raises the program's startup
 * event. On exit it shuts down the HTTP manager before raising the exit event.
 */
using System.Reflection;
using System;
using System.IO;
using log4net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Yzf.Http;
using Elvidor.Util;
using System.ServiceProcess;
using System.Diagnostics;

namespace Elvidor
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        #region public property

        /// <summary>
        /// Assigned in OnStartup, so it is null until then; EnsureWinServiceStartup runs after that
        /// assignment and can log through it.
        /// </summary>
        private ILog _logger = null;
        private string _appVersionFull = null;
        private string _appVersionDisplay = null;

        public string AppVersionFull
        {
            get { return this._appVersionFull; }
        }

        public string AppVersionDisplay
        {
            get { return this._appVersionDisplay; }
        }

        #endregion

        protected override void OnStartup(StartupEventArgs e)
        {
            // Subscribed before any other startup step, so the handler is in place for everything
            // that follows.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;

            ResourceConsts.Initialize(this);

            Assembly asm = Assembly.GetExecutingAssembly();
            AssemblyName asmName = asm.GetName();

            this._appVersionFull = string.Format("{0}.{1}.{2}.{3}", asmName.Version.Major, asmName.Version.Minor, asmName.Version.Build, asmName.Version.Revision);
            this._appVersionDisplay = string.Format("{0}.{1}.{2}", asmName.Version.Major, asmName.Version.Minor, asmName.Version.Build);

            // 解决客户端UI组件打开时偶发
            // '无法粉碎包含 255231 个指针的按钮画笔。()' 资源名称: resource at index 0. 问题,
            // 解决方法来自网络。
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            this._logger = log4net.LogManager.GetLogger("App");
            _logger.Info("==================>FirstInstanceRun called.");

            Statis.ModuleInterface.StartupStatisServices();

            // Only the two installer launch values enter the registry block; an absent option or
            // any other value skips it.
            string source = CommandLine.Current.GetOptionValue(CommandLineConstants.KeyMainOpenSource);
            if (source == CommandLineConstants.KeyMainOpenSource_StartAfterSetup ||
                source == CommandLineConstants.KeyMainOpenSource_SilentStartAfterSetup)
            {
                //当从安装程序传来的静默安装完成时的启动命令时，在此确保注册表中有OPPO配置节，因为接下来目录模块和机型知识库会
                //直接将配置写入注册表，nsis卸载程序里有按这个顺序写配置的目录名，如果跳过这里创建OPPO节下的子节的操作，会
                //导致相关代码无法将配置写到OPPO\LanbetecAssistant下面。
                var rootKey = Elvidor.Util.CommonUtil.RegOpenCurrentUser();
                // Each level from Software down to Settings is either opened or created in turn; a
                // null result at any level throws ZjbFatalException, which ends OnStartup before
                // the service check and the startup event.
                var softRegKey = Elvidor.Util.CommonUtil.RegOpenSubKey(rootKey, "Software");
                if (softRegKey == null)
                {
                    throw new ZjbFatalException("Open HKCU\\Software failed.", null);
                }
                else
                {
                    Microsoft.Win32.RegistryKey LANBETECRegKey = null;
                    // The key is created only when the existence test fails, so keys and values
                    // already there are kept.
                    if (!Elvidor.Util.CommonUtil.TestHasSubRegKey(softRegKey, "LANBETEC"))
                    {
                        LANBETECRegKey = softRegKey.CreateSubKey("LANBETEC");
                    }
                    else
                    {
                        LANBETECRegKey = Elvidor.Util.CommonUtil.RegOpenSubKey(softRegKey, "LANBETEC");
                    }

                    if (LANBETECRegKey == null)
                    {
                        throw new ZjbFatalException("Open HKCU\\Software\\LANBETEC failed.", null);
                    }
                    else
                    {
                        Microsoft.Win32.RegistryKey MisaVanRegKey = null;
                        if (!Elvidor.Util.CommonUtil.TestHasSubRegKey(LANBETECRegKey, "MisaVan"))
                        {
                            MisaVanRegKey = LANBETECRegKey.CreateSubKey("MisaVan");
                        }
                        else
                        {
                            MisaVanRegKey = Elvidor.Util.CommonUtil.RegOpenSubKey(LANBETECRegKey, "MisaVan");
                        }

                        if (MisaVanRegKey == null)
                        {
                            throw new ZjbFatalException("Open HKCU\\Software\\LANBETEC\\MisaVan failed.", null);
                        }
                        else
                        {
                            Microsoft.Win32.RegistryKey settingsRegKey = null;
                            if (!Elvidor.Util.CommonUtil.TestHasSubRegKey(MisaVanRegKey, "Settings"))
                            {
                                settingsRegKey = MisaVanRegKey.CreateSubKey("Settings");
                            }
                            else
                            {
                                settingsRegKey = Elvidor.Util.CommonUtil.RegOpenSubKey(MisaVanRegKey, "Settings");
                            }

                            if (settingsRegKey == null)
                            {
                                throw new ZjbFatalException("Open HKCU\\Software\\LANBETEC\\MisaVan failed.", null);
                            }

                            // The keys are only needed so that they exist, so each one is disposed
                            // right away, innermost first.
                            settingsRegKey.Dispose();
                        }

                        MisaVanRegKey.Dispose();
                    }

                    LANBETECRegKey.Dispose();
                }

                softRegKey.Dispose();
                rootKey.Dispose();
            }

            this.EnsureWinServiceStartup();

            //最后触发程序完成启动的事件
            Program.Instance.RaiseApplicationStartup(this);
        }

        /// <summary>
        /// Passes every unhandled dispatcher exception to DispatchedException and marks it handled,
        /// so WPF keeps the application running instead of shutting it down.
        /// </summary>
        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            DispatchedException.HandleException(e.Exception);
            e.Handled = true;
        }

        private void EnsureWinServiceStartup()
        {
            // The outer catch swallows anything the inner handlers don't catch, so a service
            // problem never stops application startup.
            try
            {
                var device_ctrl = new ServiceController("MisaVanService");
                try
                {
                    // The service is started only when it is not already running; reading Status
                    // or calling Start throws InvalidOperationException when the service cannot be
                    // found or started, which leads to the fallback below.
                    if (!device_ctrl.Status.Equals(ServiceControllerStatus.Running))
                    {
                        device_ctrl.Start();
                    }
                }
                catch (InvalidOperationException)
                {
                    // The fallback runs MisaVanService.exe from the installed directory with the
                    // "-o" argument, with no shell and no window.
                    var installedPath = Directory.ModuleInterface.DirectoryService.GetInstalledPath();
                    var exePath = System.IO.Path.Combine(installedPath, "MisaVanService.exe");
                    try
                    {
                        Process process = new Process();
                        process.StartInfo = new ProcessStartInfo(exePath);
                        process.StartInfo.Arguments = "-o";
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();
                        // Close frees this Process object's resources without waiting for the
                        // started executable or ending it.
                        process.Close();
                    }
                    catch (Exception ex)
                    {
                        // Logs the inner exception's message when there is one, otherwise the
                        // exception's own message.
                        _logger.Error("Open MisaVanService Exception Message: "
                            + (ex.InnerException ?? ex).Message);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Open MisaVanService Exception Message: "
                        + (ex.InnerException ?? ex).Message);
                }
                finally
                {
                    if (device_ctrl != null)
                    {
                        // Runs whether the start succeeded, fell back or failed, so the
                        // controller's handle is always released.
                        device_ctrl.Close();
                    }
                }
            }
            catch
            {
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // 关闭http服务
            var http = Configurator.GetManager();
            // The HTTP manager is shut down before the exit event is raised.
            http.Shutdown();

            //最后触发程序完成关闭的事件
            Program.Instance.RaiseApplicationExit(this);
        }
    }
}
