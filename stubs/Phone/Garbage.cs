// 替代：手机上服务应用的垃圾清理模块（ZjbModuleType.GarbageCleanModule：扫描 QueryGarbageInfoReq、清理 CleanGarbageInfoReq）。
// 垃圾取自手机自己的数据：SD 卡上 Android/data/<包名>/cache 里已安装应用的缓存、*.tmp/*.temp 临时文件、
// 已卸载应用留下的 Android/data/<包名>、正在运行的应用（PhoneApp.Running，占用内存 PhoneApp.Memory）、开机自启的应用（PhoneApp.Autorun）、
// SD 卡上的安装包和大文件（不小于 100MB）。清理时删掉电脑选中的、确是这一类垃圾的路径（运行的应用则结束，自启的应用不再自启），
// 每清理一项回复一条记录。
// 回复的格式（PhoneConnectionBase.GarbageClean.cs）：先 {int 类型, int 状态}，再每项一条记录（状态 ReturnResult），
// 最后一条状态为 Finished 的空记录；清理时没有可清理的就只回 {类型, Finished}。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Elvidor.GarbageClean.Internal;
using Elvidor.Phone.Internal;

namespace Elvidor.Stubs
{
    public partial class PhoneApp
    {
        /// <summary>应用正在运行（垃圾清理的“运行加速”里可以结束它）</summary>
        [XmlAttribute] public bool Running;
        /// <summary>运行时占用的内存，字节</summary>
        [XmlAttribute] public long Memory;
        /// <summary>应用开机自启（垃圾清理的“自启软件”里可以禁止）</summary>
        [XmlAttribute] public bool Autorun;
    }

    public partial class PhoneStandIn
    {
        private const long kBigFileSize = 100L << 20;

        /// <summary>一项垃圾：手机上的路径（运行的应用为包名）、大小、名称、包名，安装包为 1 的标记（默认选中）。</summary>
        private sealed class GarbageItem
        {
            public string Path = "";
            public long Size;
            public string Name = "";
            public string Package = "";
            public byte Redundant;
            public Action Clean;
        }

        [Command((int)ZjbModuleType.GarbageCleanModule, (int)GarbageCleanCommandId.QueryGarbageInfoReq)]
        private static void QueryGarbage(Request r)
        {
            int type = r.Payload.ReadInt();
            List<GarbageItem> items;
            lock (r.Phone.Data)
            {
                items = r.Phone.FindGarbage(type);
            }
            r.Reply(1, ps => { ps.WriteInt(type); ps.WriteInt((int)ScanState.IsScanning); });
            items.ForEach(item => r.Reply(1, ps => WriteGarbage(ps, type, ScanState.ReturnResult, item)));
            r.Reply(1, ps => WriteGarbage(ps, type, ScanState.Finished, new GarbageItem()));
        }

        [Command((int)ZjbModuleType.GarbageCleanModule, (int)GarbageCleanCommandId.CleanGarbageInfoReq)]
        private static void CleanGarbage(Request r)
        {
            int type = r.Payload.ReadInt();
            HashSet<string> selected = new HashSet<string>((r.Payload.ReadString() ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            List<GarbageItem> cleaned;
            lock (r.Phone.Data)
            {
                cleaned = r.Phone.FindGarbage(type).Where(item => selected.Contains(item.Path)).ToList();
                cleaned.ForEach(item => item.Clean());
            }
            if (cleaned.Count == 0)
            {
                r.Reply(1, ps => { ps.WriteInt(type); ps.WriteInt((int)ScanState.Finished); });
                return;
            }
            r.Reply(1, ps => { ps.WriteInt(type); ps.WriteInt((int)ScanState.IsScanning); });
            cleaned.ForEach(item => r.Reply(1, ps => WriteGarbage(ps, type, ScanState.ReturnResult, item)));
            r.Reply(1, ps => WriteGarbage(ps, type, ScanState.Finished, new GarbageItem()));
        }

        private static void WriteGarbage(ProtocalStream ps, int type, ScanState state, GarbageItem item)
        {
            ps.WriteInt(type);
            ps.WriteInt((int)state);
            ps.WriteString(item.Path);
            if (type == (int)GarbageTypeEnum.UselessAPKsAndBigFileInfo)
                ps.WriteByte(item.Redundant);
            ps.WriteLong(item.Size);
            if (type == (int)GarbageTypeEnum.TemporaryFiles)
                return;
            ps.WriteString(item.Name);
            ps.WriteBuffer(null);
            ps.WriteString(item.Package);
            if (type == (int)GarbageTypeEnum.AutorunAppInfo)
                ps.WriteInt(0);
            if (type == (int)GarbageTypeEnum.VirusInfo)
            {
                ps.WriteInt(0);
                ps.WriteString("");
                ps.WriteString("");
            }
        }

        /// <summary>
        /// 手机上这一类的垃圾（调用者持有 Data 的锁）；手机上没有的类型（病毒）为空。
        /// </summary>
        private List<GarbageItem> FindGarbage(int type)
        {
            string appData = Path.Combine(SdCardFolder, "Android", "data");
            List<string> files = System.IO.Directory.GetFiles(SdCardFolder, "*", SearchOption.AllDirectories).ToList();
            List<GarbageItem> items = new List<GarbageItem>();
            switch ((GarbageTypeEnum)type)
            {
                case GarbageTypeEnum.CacheFiles:
                    foreach (PhoneApp app in Data.Apps)
                    {
                        string cache = Path.Combine(appData, app.Package, "cache");
                        if (SizeOf(cache) > 0)
                            items.Add(new GarbageItem { Path = SdCardPath(cache), Size = SizeOf(cache), Name = app.Label, Package = app.Package, Clean = () => System.IO.Directory.Delete(cache, true) });
                    }
                    break;
                case GarbageTypeEnum.TemporaryFiles:
                    foreach (string file in files.Where(f => f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".temp", StringComparison.OrdinalIgnoreCase)))
                        items.Add(new GarbageItem { Path = SdCardPath(file), Size = SizeOf(file), Clean = () => File.Delete(file) });
                    break;
                case GarbageTypeEnum.UninstallRemainFiles:
                    if (!System.IO.Directory.Exists(appData))
                        break;
                    foreach (string dir in System.IO.Directory.GetDirectories(appData).Where(d => Data.FindApp(Path.GetFileName(d)) == null))
                        items.Add(new GarbageItem { Path = SdCardPath(dir), Size = SizeOf(dir), Name = Path.GetFileName(dir), Package = Path.GetFileName(dir), Clean = () => System.IO.Directory.Delete(dir, true) });
                    break;
                case GarbageTypeEnum.RunningProgramInfo:
                    foreach (PhoneApp app in Data.Apps.Where(a => a.Running && a.Package != ServicePackage))
                        items.Add(new GarbageItem { Path = app.Package, Size = app.Memory, Name = app.Label, Package = app.Package, Clean = () => app.Running = false });
                    break;
                case GarbageTypeEnum.AutorunAppInfo:
                    foreach (PhoneApp app in Data.Apps.Where(a => a.Autorun))
                        items.Add(new GarbageItem { Path = app.Package, Size = app.Memory, Name = app.Label, Package = app.Package, Clean = () => app.Autorun = false });
                    break;
                case GarbageTypeEnum.UselessAPKsAndBigFileInfo:
                    foreach (string file in files)
                    {
                        bool apk = file.EndsWith(".apk", StringComparison.OrdinalIgnoreCase);
                        if (!apk && SizeOf(file) < kBigFileSize)
                            continue;
                        PhoneApp app = apk ? ReadApk(file) : null;
                        items.Add(new GarbageItem
                        {
                            Path = SdCardPath(file), Size = SizeOf(file), Redundant = (byte)(apk ? 1 : 0),
                            Name = app != null ? app.Label : Path.GetFileName(file), Package = app != null ? app.Package : "",
                            Clean = () => File.Delete(file),
                        });
                    }
                    break;
            }
            return items;
        }

        /// <summary>
        /// SD 卡文件夹里的本地路径在手机上的路径（/sdcard/…）。
        /// </summary>
        private string SdCardPath(string local)
        {
            return "/sdcard" + local.Substring(SdCardFolder.Length).Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
