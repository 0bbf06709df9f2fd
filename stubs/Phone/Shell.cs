// 替代：手机上的 shell（adb shell 和服务应用的 shell 模块 59 执行的命令）。
// 只有电脑发出的那些命令：getprop、pm、am start、ls -l、rm、mkdir、mv、cp、screencap。
// 输出的行尾为 "\r\n"，与 adb 在 Windows 上给出的一样；成功的 rm/mkdir/mv/cp 没有输出。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvidor.Stubs
{
    public partial class PhoneStandIn
    {
        private const string ServiceActivity = ServicePackage + "/" + ServicePackage + ".apk.server.usb.USBActivity";

        /// <summary>
        /// 服务应用在运行（am start 启动了它，或者它通过 Wi-Fi 连上了电脑）。
        /// </summary>
        public bool ServiceRunning { get; set; }

        /// <summary>
        /// 执行一行 shell 命令，返回它的输出。
        /// </summary>
        public string RunShell(string commandLine)
        {
            List<string> args = SplitShellArguments(commandLine);
            if (args.Count == 0)
                return "";
            string name = args[0];
            if (name.StartsWith("/system/bin/"))
                name = name.Substring("/system/bin/".Length);
            List<string> options = args.Skip(1).Where(a => a.StartsWith("-")).ToList();
            List<string> operands = args.Skip(1).Where(a => !a.StartsWith("-")).ToList();
            switch (name)
            {
                case "getprop":
                    return Line(GetProperty(operands.FirstOrDefault()));
                case "pm":
                    return Pm(args.Skip(1).ToList());
                case "am":
                    return AmStart(args);
                case "ls":
                    return ListFiles(operands.FirstOrDefault() ?? "/");
                case "rm":
                    return operands.Select(p => Remove(p, options.Any(o => o.Contains("r")))).FirstOrDefault(r => r != "") ?? "";
                case "mkdir":
                    return operands.Select(p => MakeDirectory(p, options.Contains("-p"))).FirstOrDefault(r => r != "") ?? "";
                case "mv":
                    return operands.Count == 2 ? Move(operands[0], operands[1]) : Line("Usage: mv <source...> <destination>");
                case "cp":
                    return operands.Count == 2 ? Copy(operands[0], operands[1], options.Any(o => o.Contains("r") || o.Contains("R"))) : Line("Usage: cp [-r] <source> <destination>");
                case "screencap":
                    return ScreenCap(operands.FirstOrDefault());
                default:
                    return Line("/system/bin/sh: " + name + ": not found");
            }
        }

        public string GetProperty(string name)
        {
            switch (name)
            {
                case "ro.product.brand": return Data.Brand;
                case "ro.product.model": return Data.Model;
                case "ro.build.version.ota": return Data.OtaVersion;
                case "ro.build.version.release": return Data.AndroidVersion;
                case "ro.build.version.sdk": return "19";
                case "ro.serialno": return Data.Imei;
                default: return "";
            }
        }

        private string AmStart(List<string> args)
        {
            int n = args.IndexOf("-n");
            string component = n > 0 && n + 1 < args.Count ? args[n + 1] : "";
            if (args.Count < 2 || args[1] != "start")
                return Line("Error: unknown command");
            lock (Data)
            {
                if (component != ServiceActivity || Data.FindApp(ServicePackage) == null)
                    return Line("Error: Activity class {" + component + "} does not exist.");
                ServiceRunning = true;
            }
            return Line("Starting: Intent { act=" + (args.SkipWhile(a => a != "-a").Skip(1).FirstOrDefault() ?? "") + " cmp=" + component + " }");
        }

        private string ListFiles(string path)
        {
            string local = MapPath(path);
            if (local == null)
                return Line("opendir failed, Permission denied");
            if (File.Exists(local))
                return Line(LsLine(new FileInfo(local)));
            if (!System.IO.Directory.Exists(local))
                return Line(path + ": No such file or directory");
            var output = new StringBuilder();
            foreach (FileSystemInfo entry in new DirectoryInfo(local).GetFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal))
                output.Append(Line(LsLine(entry)));
            return output.ToString();
        }

        // 与 Android 的 toolbox ls -l 一样：权限、所有者、组、大小（目录没有）、日期、时间、名字
        private static string LsLine(FileSystemInfo entry)
        {
            bool directory = entry is DirectoryInfo;
            return string.Format("{0} root     sdcard_rw {1,8} {2:yyyy-MM-dd HH:mm} {3}",
                directory ? "drwxrwx---" : "-rw-rw----", directory ? "" : ((FileInfo)entry).Length.ToString(), entry.LastWriteTime, entry.Name);
        }

        private string Remove(string path, bool recursive)
        {
            string local = MapPath(path);
            if (local != null && File.Exists(local))
                File.Delete(local);
            else if (local != null && System.IO.Directory.Exists(local) && recursive)
                System.IO.Directory.Delete(local, true);
            else if (local != null && System.IO.Directory.Exists(local))
                return Line("rm failed for " + path + ", Is a directory");
            else
                return Line("rm failed for " + path + ", No such file or directory");
            return "";
        }

        private string MakeDirectory(string path, bool parents)
        {
            string local = MapPath(path);
            if (local == null)
                return Line("mkdir failed for " + path + ", Permission denied");
            if (System.IO.Directory.Exists(local) && !parents)
                return Line("mkdir failed for " + path + ", File exists");
            if (!parents && !System.IO.Directory.Exists(Path.GetDirectoryName(local)))
                return Line("mkdir failed for " + path + ", No such file or directory");
            System.IO.Directory.CreateDirectory(local);
            return "";
        }

        private string Move(string from, string to)
        {
            string source = MapPath(from), target = MapPath(to);
            if (source == null || target == null || (!File.Exists(source) && !System.IO.Directory.Exists(source)))
                return Line("failed on '" + from + "' - No such file or directory");
            if (System.IO.Directory.Exists(target))
                target = Path.Combine(target, Path.GetFileName(source));
            if (File.Exists(source))
            {
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(source, target);
            }
            else
                System.IO.Directory.Move(source, target);
            return "";
        }

        private string Copy(string from, string to, bool recursive)
        {
            string source = MapPath(from), target = MapPath(to);
            if (source == null || target == null || (!File.Exists(source) && !System.IO.Directory.Exists(source)))
                return Line("cp: " + from + ": No such file or directory");
            if (System.IO.Directory.Exists(source) && !recursive)
                return Line("cp: " + from + ": Is a directory");
            if (System.IO.Directory.Exists(target))
                target = Path.Combine(target, Path.GetFileName(source));
            if (SizeOf(source) > FreeSpace(target))
                return Line("cp: " + to + ": No space left on device");
            CopyEntry(source, target);
            return "";
        }

        internal static void CopyEntry(string source, string target)
        {
            if (File.Exists(source))
            {
                File.Copy(source, target, true);
                return;
            }
            System.IO.Directory.CreateDirectory(target);
            foreach (string entry in System.IO.Directory.GetFileSystemEntries(source))
                CopyEntry(entry, Path.Combine(target, Path.GetFileName(entry)));
        }

        private string ScreenCap(string path)
        {
            string local = MapPath(path);
            if (local == null || !System.IO.Directory.Exists(Path.GetDirectoryName(local)))
                return Line("Error opening file: " + path + " (No such file or directory)");
            string[] size = Data.ScreenResolution.Split('x');
            File.WriteAllBytes(local, PlainPng(int.Parse(size[0]), int.Parse(size[1]), 0x202830));
            return "";
        }

        internal static string Line(string text)
        {
            return text + "\r\n";
        }

        /// <summary>
        /// 按 sh 的规则拆分参数：单引号里原样，双引号和反斜杠转义。
        /// </summary>
        internal static List<string> SplitShellArguments(string commandLine)
        {
            var args = new List<string>();
            var current = new StringBuilder();
            bool inWord = false;
            for (int i = 0; i < commandLine.Length; i++)
            {
                char c = commandLine[i];
                if (c == '\'')
                {
                    int end = commandLine.IndexOf('\'', i + 1);
                    if (end < 0)
                        end = commandLine.Length;
                    current.Append(commandLine, i + 1, Math.Max(0, end - i - 1));
                    i = end;
                    inWord = true;
                }
                else if (c == '"')
                {
                    for (i++; i < commandLine.Length && commandLine[i] != '"'; i++)
                        current.Append(commandLine[i] == '\\' && i + 1 < commandLine.Length ? commandLine[++i] : commandLine[i]);
                    inWord = true;
                }
                else if (c == '\\' && i + 1 < commandLine.Length)
                {
                    current.Append(commandLine[++i]);
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (inWord)
                        args.Add(current.ToString());
                    current.Clear();
                    inWord = false;
                }
                else
                {
                    current.Append(c);
                    inWord = true;
                }
            }
            if (inWord)
                args.Add(current.ToString());
            return args;
        }
    }
}
