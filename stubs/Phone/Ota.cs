// 替代：手机的系统升级（OTA）：OTA 客户端信息（ModuleDef.SYSTEM / REQ_QUERY_OTA_INFO）和刷入升级包（MODULE_SYS / EXEC_DD）。
// ro.build.version.ota 由 Shell.cs 的 getprop 回答。
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvidor.Phone.Internal;

namespace Elvidor.Stubs
{
    public partial class PhoneData
    {
        /// <summary>刷入过的升级包（手机上的路径，按刷入的顺序）</summary>
        public List<string> FlashedPackages = new List<string>();
    }

    public partial class PhoneStandIn
    {
        // int OTA 客户端版本、bool 允许用备份、str betaV2、str 模式、str 当前 OTA 版本、str betaV1、str 帐号
        [Command((int)ModuleDef.SYSTEM, (int)Protocal_System.REQ_QUERY_OTA_INFO)]
        private static void OtaInfo(Request r)
        {
            PhoneData d = r.Phone.Data;
            r.Reply(1, ps =>
            {
                ps.WriteInt(d.OtaAppVersion);
                ps.WriteBool(true);
                ps.WriteString("");
                ps.WriteString(d.OtaMode);
                ps.WriteString(d.OtaVersion);
                ps.WriteString("");
                ps.WriteString(d.OtaAccount);
            });
        }

        // 刷入：N 个升级包的路径，都在手机上且不空才刷，回 "OK"，否则回说明
        [Command((int)Module.MODULE_SYS, (int)SysCommand.COMMAND_SYS_EXEC_DD)]
        private static void FlashDevice(Request r)
        {
            List<string> paths = Enumerable.Range(0, r.RecordCount).Select(i => r.Payload.ReadString()).ToList();
            string missing = paths.FirstOrDefault(p =>
            {
                string local = r.Phone.MapPath(p);
                return local == null || !File.Exists(local) || new FileInfo(local).Length == 0;
            });
            if (paths.Count > 0 && missing == null)
            {
                lock (r.Phone.Data)
                    r.Phone.Data.FlashedPackages.AddRange(paths);
            }
            string result = paths.Count == 0 ? "no package" : missing == null ? "OK" : "missing " + missing;
            r.Reply(1, ps => ps.WriteString(result));
        }
    }
}
