// 替代：手机的包管理（pm）：shell 的 pm list packages / install / uninstall，
// 服务应用的 PM 模块（已安装应用、应用详情、安装、卸载）和 SMI_PACKAGE 的移到 SD 卡。
// 安装包的包名和版本从安装包里读：aapt dump badging 的输出；占位的安装包（如程序旁边的 lanbetec.apk）
// 本身就是这样的文本（"package: name='…' versionCode='…' versionName='…'"）。
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Elvidor.Phone.Internal;

namespace Elvidor.Stubs
{
    public partial class PhoneStandIn
    {
        private const int kLocationInternal = 1;
        private const int kLocationExternal = 2;

        /// <summary>
        /// pm 的一行结果："Success"，或 "Failure [INSTALL_FAILED_…]"。
        /// </summary>
        public string Install(string apkPath, bool replace, int location)
        {
            string local = MapPath(apkPath);
            if (local == null || !File.Exists(local))
                return "Failure [INSTALL_FAILED_INVALID_URI]";
            PhoneApp app = ReadApk(local);
            if (app == null)
                return "Failure [INSTALL_FAILED_INVALID_APK]";
            lock (Data)
            {
                PhoneApp old = Data.FindApp(app.Package);
                if (old != null && !replace)
                    return "Failure [INSTALL_FAILED_ALREADY_EXISTS]";
                if (old != null && old.System)
                    return "Failure [INSTALL_FAILED_UPDATE_INCOMPATIBLE]";
                app.SdCard = location == kLocationExternal;
                app.ApkPath = (app.SdCard ? "/mnt/asec/" : "/data/app/") + app.Package + "-1.apk";
                app.InstallTime = DateTime.Now;
                string target = MapPath(app.ApkPath);
                if (new FileInfo(local).Length > FreeSpace(target))
                    return "Failure [INSTALL_FAILED_INSUFFICIENT_STORAGE]";
                if (old != null)
                    RemoveApp(old);
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(local, target, true);
                Data.Apps.Add(app);
            }
            return "Success";
        }

        public string Uninstall(string package)
        {
            lock (Data)
            {
                PhoneApp app = Data.FindApp(package);
                if (app == null || app.System)
                    return "Failure [DELETE_FAILED_INTERNAL_ERROR]";
                RemoveApp(app);
                if (package == ServicePackage)
                    ServiceRunning = false;
            }
            return "Success";
        }

        private void RemoveApp(PhoneApp app)
        {
            Data.Apps.Remove(app);
            string apk = MapPath(app.ApkPath);
            if (apk != null && File.Exists(apk))
                File.Delete(apk);
        }

        /// <summary>
        /// 安装包里的包名、版本和名称；不是安装包时为 null。
        /// </summary>
        public static PhoneApp ReadApk(string localPath)
        {
            byte[] head = new byte[8];
            using (FileStream file = File.OpenRead(localPath))
                file.Read(head, 0, head.Length);
            string badging = Encoding.ASCII.GetString(head) == "package:" ? File.ReadAllText(localPath, Encoding.UTF8) : Aapt(localPath);
            Match package = Regex.Match(badging ?? "", @"^package: name='([^']+)' versionCode='(\d*)' versionName='([^']*)'", RegexOptions.Multiline);
            if (!package.Success)
                return null;
            Match label = Regex.Match(badging, @"^application-label:'([^']*)'", RegexOptions.Multiline);
            return new PhoneApp
            {
                Package = package.Groups[1].Value,
                VersionCode = package.Groups[2].Value == "" ? 0 : int.Parse(package.Groups[2].Value),
                VersionName = package.Groups[3].Value,
                Label = label.Success ? label.Groups[1].Value : package.Groups[1].Value,
            };
        }

        internal static string Badging(PhoneApp app)
        {
            return string.Format("package: name='{0}' versionCode='{1}' versionName='{2}'\napplication-label:'{3}'\n",
                app.Package, app.VersionCode, app.VersionName, app.Label);
        }

        private static string Aapt(string localPath)
        {
            try
            {
                var info = new ProcessStartInfo("aapt", "dump badging \"" + localPath + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                using (Process aapt = Process.Start(info))
                {
                    string output = aapt.StandardOutput.ReadToEnd();
                    aapt.WaitForExit();
                    return aapt.ExitCode == 0 ? output : null;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return null;  // 没有 aapt
            }
        }

        // pm list packages | pm install [-r] [-f|-s] <path> | pm uninstall <package>
        private string Pm(System.Collections.Generic.List<string> args)
        {
            string verb = args.FirstOrDefault();
            string operand = args.Skip(1).LastOrDefault(a => !a.StartsWith("-"));
            if (verb == "list" && args.Skip(1).FirstOrDefault() == "packages")
            {
                lock (Data)
                    return string.Concat(Data.Apps.Select(a => Line("package:" + a.Package)));
            }
            if (verb == "install" && operand != null)
                return Line(Install(operand, args.Contains("-r"), args.Contains("-s") ? kLocationExternal : kLocationInternal));
            if (verb == "uninstall" && operand != null)
                return Line(Uninstall(operand));
            return Line("Error: unknown command '" + string.Join(" ", args) + "'");
        }

        // 应用记录（AppRec）：名称、图标、包名、版本名、版本号、内置（0 用户 1 系统）、安装时间、大小、安装包路径、来源、
        // 存储（1 内存 2 SD 卡）、最近使用时间、能否卸载
        private void WriteApp(ProtocalStream ps, PhoneApp app)
        {
            string apk = MapPath(app.ApkPath);
            ps.WriteString(app.Label);
            ps.WriteBuffer(PlainPng(48, 48, app.Package.GetHashCode() & 0xFFFFFF));
            ps.WriteString(app.Package);
            ps.WriteString(app.VersionName);
            ps.WriteInt(app.VersionCode);
            ps.WriteByte(app.System ? (byte)1 : (byte)0);
            ps.WriteDateTime(app.InstallTime);
            ps.WriteInt(apk != null && File.Exists(apk) ? (int)new FileInfo(apk).Length : 0);
            ps.WriteString(app.ApkPath);
            ps.WriteString(app.Source);
            ps.WriteInt(app.SdCard ? 2 : 1);
            ps.WriteLong(app.LastUsedTime);
            ps.WriteInt(app.System ? 0 : 1);
        }

        [Command((int)Module.MODULE_PM, (int)PmCommand.COMMAND_PM_INSTALLED_PACKAGES)]
        private static void InstalledPackages(Request r)
        {
            lock (r.Phone.Data)
            {
                var apps = r.Phone.Data.Apps.ToList();
                r.Reply(apps.Count, ps => apps.ForEach(a => r.Phone.WriteApp(ps, a)));
            }
        }

        [Command((int)Module.MODULE_PM, (int)PmCommand.COMMAND_PM_INSTALLED_PACKAGE_DETAIL)]
        private static void PackageDetail(Request r)
        {
            lock (r.Phone.Data)
            {
                PhoneApp app = r.Phone.Data.FindApp(r.Payload.ReadString());
                if (app == null)
                    r.Reply(0);
                else
                    r.Reply(1, ps => r.Phone.WriteApp(ps, app));
            }
        }

        // 安装：路径、位置（0 自动、1 内存、2 SD 卡）；回 int 结果（1 = 成功）、str 说明
        [Command((int)Module.MODULE_PM, (int)PmCommand.COMMAND_PM_INSTALL)]
        private static void InstallPackage(Request r)
        {
            string path = r.Payload.ReadString();
            int location = r.Payload.ReadInt();
            string result = r.Phone.Install(path, true, location);
            r.Reply(1, ps =>
            {
                ps.WriteInt(result == "Success" ? 1 : 0);
                ps.WriteString(result);
            });
        }

        [Command((int)Module.MODULE_PM, (int)PmCommand.COMMAND_PM_UNINSTALL)]
        private static void UninstallPackage(Request r)
        {
            string result = r.Phone.Uninstall(r.Payload.ReadString());
            r.Reply(1, ps =>
            {
                ps.WriteInt(result == "Success" ? 1 : 0);
                ps.WriteString(result);
            });
        }

        // 移到 SD 卡：包名、移动方式；回 int 状态（0 = 已移动）
        [Command((int)SocketModuleId.SMI_PACKAGE, (int)SocketPackageCommandId.SPCI_MOVE_PACKAGE)]
        private static void MovePackage(Request r)
        {
            string package = r.Payload.ReadString();
            SocketPackageMoveError status = 0;
            lock (r.Phone.Data)
            {
                PhoneApp app = r.Phone.Data.FindApp(package);
                string apk = app == null ? null : r.Phone.MapPath(app.ApkPath);
                string target = app == null ? null : r.Phone.MapPath("/mnt/asec/" + app.Package + "-1.apk");
                if (app == null || app.System || apk == null || !File.Exists(apk))
                    status = SocketPackageMoveError.SPME_FAILED;
                else if (app.SdCard)
                    status = SocketPackageMoveError.SPME_EXSIT;
                else if (new FileInfo(apk).Length > r.Phone.Data.SdCardCapacity - SizeOf(r.Phone.SdCardFolder))
                    status = SocketPackageMoveError.SPME_SPACE_INSUFFICIENT;
                else
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Move(apk, target);
                    app.ApkPath = "/mnt/asec/" + app.Package + "-1.apk";
                    app.SdCard = true;
                }
            }
            r.Reply(1, ps => ps.WriteInt((int)status));
        }
    }
}
