// 替代：手机上的数据（属性、已安装应用、联系人、分组、短信、通话记录、SD 卡文件）。
// 由 seed.xml 初始化，只在内存里改；SD 卡文件在 PhoneStandIn.SdCardFolder。
// 其他文件可以用 partial class 给这些类型加字段（XmlSerializer 一并读取 seed.xml 里对应的元素/属性）。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Elvidor.Stubs
{
    [XmlRoot("Phone")]
    public partial class PhoneData
    {
        private long _lastId = 1000;

        [XmlAttribute] public string Serial = @"\\?\usb#vid_22d9&pid_2769&mi_01#7&2f5c1a3&0&0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        [XmlAttribute] public string Brand = "LANBETEC";
        [XmlAttribute] public string Model = "LBT-R7";
        [XmlAttribute] public string OtaVersion = "LBT-R7_11_A.01_200101";
        [XmlAttribute] public string AndroidVersion = "4.4.4";
        [XmlAttribute] public string ScreenResolution = "1080x1920";
        [XmlAttribute] public string Imei = "860000000000001";
        [XmlAttribute] public string FireVersion = "R7_11_A.01";
        [XmlAttribute] public string SimStatus = "OK";
        [XmlAttribute] public bool SinglePartition;
        [XmlAttribute] public string Cpu = "MSM8939";
        [XmlAttribute] public string Memory = "2GB";
        [XmlAttribute] public string Battery = "80";
        [XmlAttribute] public string ColorOS = "2.1";
        [XmlAttribute] public string Baseband = "MPSS.DPM.1.0";
        [XmlAttribute] public string Kernel = "3.10.49";
        /// <summary>SD 卡在手机上的路径（SysQuerySdcardStorageInfo 报告的挂载路径）</summary>
        [XmlAttribute] public string SdCardPath = "/storage/sdcard0";
        [XmlAttribute] public long SdCardCapacity = 8L << 30;
        [XmlAttribute] public long MemoryCapacity = 4L << 30;
        /// <summary>手机 OTA 客户端的版本和状态（SysQueryOtaInfo）</summary>
        [XmlAttribute] public int OtaAppVersion = 3;
        [XmlAttribute] public string OtaMode = "normal";
        [XmlAttribute] public string OtaAccount = "";

        public List<PhoneApp> Apps = new List<PhoneApp>();
        public List<PhoneGroup> Groups = new List<PhoneGroup>();
        public List<PhoneContact> Contacts = new List<PhoneContact>();
        public List<PhoneSms> Messages = new List<PhoneSms>();
        public List<PhoneCall> Calls = new List<PhoneCall>();
        /// <summary>SD 卡上的初始文件</summary>
        public List<SeedFile> Files = new List<SeedFile>();

        /// <summary>
        /// 新记录的编号（联系人、短信、照片 ……），调用者持有 Data 的锁。
        /// </summary>
        public long NewId()
        {
            return ++_lastId;
        }

        public PhoneApp FindApp(string package)
        {
            return Apps.Find(a => a.Package == package);
        }

        /// <summary>
        /// dataFolder/seed.xml，没有时用 PhoneStandIn.exe 旁边的 seed.xml。
        /// </summary>
        public static PhoneData Load(string dataFolder)
        {
            string path = Path.Combine(dataFolder, "seed.xml");
            if (!File.Exists(path))
                path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(PhoneData).Assembly.CodeBase).LocalPath), "seed.xml");
            using (FileStream stream = File.OpenRead(path))
            {
                PhoneData data = (PhoneData)new XmlSerializer(typeof(PhoneData)).Deserialize(stream);
                foreach (long id in data.Groups.Select(g => g.Id).Concat(data.Contacts.Select(c => c.Id))
                    .Concat(data.Messages.Select(m => m.Id)).Concat(data.Calls.Select(c => c.Id)))
                    data._lastId = Math.Max(data._lastId, id);
                return data;
            }
        }
    }

    public partial class PhoneApp
    {
        [XmlAttribute] public string Package;
        [XmlAttribute] public string Label;
        [XmlAttribute] public string VersionName;
        [XmlAttribute] public int VersionCode;
        [XmlAttribute] public bool System;
        /// <summary>装在 SD 卡上（pm install -s、移到 SD 卡）</summary>
        [XmlAttribute] public bool SdCard;
        [XmlAttribute] public DateTime InstallTime = new DateTime(2020, 1, 1);
        [XmlAttribute] public long LastUsedTime;
        [XmlAttribute] public string Source = "";
        /// <summary>安装包在手机上的路径，安装时写入</summary>
        [XmlAttribute] public string ApkPath;
    }

    public partial class PhoneGroup
    {
        [XmlAttribute] public long Id;
        [XmlAttribute] public string Name;
        [XmlAttribute] public bool IsDefault;
    }

    public partial class PhoneContact
    {
        [XmlAttribute] public long Id;
        [XmlAttribute] public string Name;
        [XmlAttribute] public bool Favorite;
        [XmlElement("Phone")] public List<string> Phones = new List<string>();
        [XmlElement("Email")] public List<string> Emails = new List<string>();
        [XmlElement("Group")] public List<long> Groups = new List<long>();
    }

    public partial class PhoneSms
    {
        [XmlAttribute] public long Id;
        /// <summary>毫秒，自 1970 UTC</summary>
        [XmlAttribute] public long Time;
        [XmlAttribute] public bool Read;
        /// <summary>SmsStatus 的值</summary>
        [XmlAttribute] public byte Status;
        [XmlAttribute] public string Number;
        [XmlText] public string Content;
    }

    public partial class PhoneCall
    {
        [XmlAttribute] public long Id;
        [XmlAttribute] public string Number;
        /// <summary>毫秒，自 1970 UTC</summary>
        [XmlAttribute] public long Time;
        [XmlAttribute] public int Duration;
        /// <summary>CallType 的值</summary>
        [XmlAttribute] public byte Type;
        [XmlAttribute] public string Name;
    }

    /// <summary>
    /// SD 卡上的一个初始文件（Path 相对 SD 卡）：Text 的内容、Png 宽x高的纯色图片（Color），或 Size 个字节。
    /// </summary>
    public class SeedFile
    {
        [XmlAttribute] public string Path;
        [XmlAttribute] public string Text;
        [XmlAttribute] public string Png;
        [XmlAttribute] public string Color = "3366CC";
        [XmlAttribute] public int Size;
    }
}
