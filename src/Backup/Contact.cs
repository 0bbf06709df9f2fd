using System.Collections.Generic;

namespace Elvidor.Backup
{
    /// <summary>
    /// 联系人（手机通讯录中的一条记录）。
    /// 各列表对应通讯录的各类资料，与手机协议中的段序号一一对应：
    /// 1姓名 2昵称 3号码 4邮箱 5即时通信 6地址 7组织 8网址 9分组 10备注 11纪念日。
    /// </summary>
    public class Contact
    {
        public long RecordId { get; set; }

        public long FaceIconId { get; set; }

        /// <summary>
        /// 头像图片数据，没有头像时为null
        /// </summary>
        public byte[] FaceIcon { get; set; }

        public List<ContactDataItem> Names { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> Nicknames { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> Phones { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> Emails { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> InstantMessags { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> Addresses { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> Organizations { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> WebPages { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> Groups { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> Remarks { get; } = new List<ContactDataItem>();

        public List<ContactDataItem> Birthdays { get; } = new List<ContactDataItem>();

        /// <summary>
        /// 铃声
        /// </summary>
        public string Ring { get; set; }

        public bool Favorite { get; set; }

        /// <summary>
        /// 存储位置
        /// </summary>
        public byte Storage { get; set; }

        public bool VoiceMail { get; set; }

        /// <summary>
        /// 是否已读取完整的详细信息（摘要只含姓名、号码和分组）
        /// </summary>
        public bool DetailLoaded { get; set; }
    }
}
