// 替代：手机服务应用的个人信息模块（联系人 3、分组 4、短信 5、通话记录 7），在手机的内存数据（PhoneData）上真正增删改查。
// 联系人记录由手机自己按程序收发的排列读写（ReadContact/WriteContact）；号码归属地查手机自带的号段表（AreaCodes）。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Elvidor.Backup;
using Elvidor.Phone.Internal;

namespace Elvidor.Stubs
{
    public partial class PhoneContact
    {
        /// <summary>名、姓（StructuredName 的 DATA2、DATA3）；没有时由 Name 拆分</summary>
        [XmlAttribute] public string GivenName;
        [XmlAttribute] public string FamilyName;
    }

    public partial class PhoneStandIn
    {
        private const int DetailBatch = 50;
        private const int DataColumns = 10;

        /// <summary>
        /// 号段（手机号前 7 位）和区号对应的城市，以及服务号码
        /// </summary>
        private static readonly Dictionary<string, string> AreaCodes = new Dictionary<string, string>
        {
            { "1380013", "北京" }, { "1391234", "北京" }, { "1390000", "北京" }, { "1350210", "上海" }, { "1380020", "广州" },
            { "1592345", "深圳" }, { "1860571", "杭州" }, { "1890028", "成都" },
            { "010", "北京" }, { "021", "上海" }, { "020", "广州" }, { "0755", "深圳" }, { "0571", "杭州" }, { "028", "成都" },
            { "10086", "中国移动" }, { "10010", "中国联通" }, { "10000", "中国电信" },
        };

        #region 联系人

        [Command(3, 0x22)]
        private static void LoadContactList(Request r)
        {
            lock (r.Phone.Data)
            {
                List<PhoneContact> contacts = r.Phone.Data.Contacts;
                r.Reply(contacts.Count, ps => contacts.ForEach(p =>
                {
                    Contact c = ToContact(p);
                    ps.WriteLong(c.RecordId);
                    WriteItems(ps, 1, c.Names);
                    WriteItems(ps, 3, c.Phones);
                    WriteItems(ps, 9, c.Groups);
                    ps.WriteByte(c.Favorite ? (byte)1 : (byte)0);
                    ps.WriteByte(c.Storage);
                }));
            }
        }

        [Command(3, 0x23)]
        private static void LoadContactDetail(Request r)
        {
            long id = r.Payload.ReadLong();
            lock (r.Phone.Data)
            {
                PhoneContact p = r.Phone.Data.Contacts.Find(c => c.Id == id);
                if (p == null)
                    r.Reply(0);
                else
                    r.Reply(1, ps => WriteContact(ps, ToContact(p)));
            }
        }

        /// <summary>
        /// 先回一个空的应答，再分批回完整的联系人，最后一个空包结束
        /// </summary>
        [Command(3, 70)]
        private static void LoadContactDetailList(Request r)
        {
            List<Contact> contacts;
            lock (r.Phone.Data)
            {
                contacts = r.Phone.Data.Contacts.Select(ToContact).ToList();
            }
            r.Reply(0);
            for (int i = 0; i < contacts.Count; i += DetailBatch)
            {
                List<Contact> batch = contacts.Skip(i).Take(DetailBatch).ToList();
                r.Reply(batch.Count, ps => batch.ForEach(c => WriteContact(ps, c)));
            }
            r.Reply(0);
        }

        [Command(3, 2)]
        private static void CreateContacts(Request r)
        {
            List<Contact> contacts = ReadContacts(r);
            lock (r.Phone.Data)
            {
                foreach (Contact c in contacts)
                {
                    PhoneContact p = new PhoneContact { Id = r.Phone.Data.NewId() };
                    FromContact(c, p);
                    r.Phone.Data.Contacts.Add(p);
                    c.RecordId = p.Id;
                }
                r.Reply(contacts.Count, ps => contacts.ForEach(c => WriteContact(ps, ToContact(r.Phone.Data.Contacts.Find(p => p.Id == c.RecordId)))));
            }
        }

        /// <summary>
        /// 删除：回送删掉的联系人，找不到的编号为 0
        /// </summary>
        [Command(3, 3)]
        private static void DeleteContacts(Request r)
        {
            List<Contact> contacts = ReadContacts(r);
            lock (r.Phone.Data)
            {
                foreach (Contact c in contacts)
                {
                    if (r.Phone.Data.Contacts.RemoveAll(p => p.Id == c.RecordId) == 0)
                        c.RecordId = 0;
                }
            }
            r.Reply(contacts.Count, ps => contacts.ForEach(c => WriteContact(ps, c)));
        }

        /// <summary>
        /// 修改：回送改后的联系人，找不到的编号为 0
        /// </summary>
        [Command(3, 4)]
        private static void UpdateContacts(Request r)
        {
            List<Contact> contacts = ReadContacts(r);
            lock (r.Phone.Data)
            {
                List<Contact> updated = contacts.Select(c =>
                {
                    PhoneContact p = r.Phone.Data.Contacts.Find(x => x.Id == c.RecordId);
                    if (p == null)
                    {
                        c.RecordId = 0;
                        return c;
                    }
                    FromContact(c, p);
                    return ToContact(p);
                }).ToList();
                r.Reply(updated.Count, ps => updated.ForEach(c => WriteContact(ps, c)));
            }
        }

        /// <summary>
        /// 号码归属地：只回送查得到的号码
        /// </summary>
        [Command(3, 87)]
        private static void QueryNumberAttribution(Request r)
        {
            var found = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < r.RecordCount; i++)
            {
                string number = r.Payload.ReadString();
                string area = FindArea(number);
                if (area != null)
                    found.Add(new KeyValuePair<string, string>(number, area));
            }
            r.Reply(found.Count, ps => found.ForEach(f =>
            {
                ps.WriteString(f.Key);
                ps.WriteString(f.Value);
            }));
        }

        private static string FindArea(string number)
        {
            if (string.IsNullOrEmpty(number))
                return null;
            string n = number.Replace(" ", "").Replace("-", "");
            if (n.StartsWith("+86"))
                n = n.Substring(3);
            else if (n.StartsWith("0086"))
                n = n.Substring(4);
            string area;
            if (n.Length == 11 && n[0] == '1')
                return AreaCodes.TryGetValue(n.Substring(0, 7), out area) ? area : null;
            // 座机区号 3 或 4 位，或整个服务号码
            foreach (int length in new[] { n.Length, 4, 3 })
            {
                if (length <= n.Length && AreaCodes.TryGetValue(n.Substring(0, length), out area))
                    return area;
            }
            return null;
        }

        private static List<Contact> ReadContacts(Request r)
        {
            var contacts = new List<Contact>();
            for (int i = 0; i < r.RecordCount; i++)
                contacts.Add(ReadContact(r.Payload));
            return contacts;
        }

        /// <summary>
        /// 完整的联系人记录：编号，头像(12)，资料列表 1..9，铃声、收藏、存储位置、语音信箱，资料列表 10、11
        /// </summary>
        private static Contact ReadContact(ProtocalStream ps)
        {
            Contact c = new Contact { RecordId = ps.ReadLong() };
            if (ps.ReadByte() != 12)
                throw new InvalidOperationException("bad contact record");
            if (ps.ReadInt() > 0)
            {
                c.FaceIconId = ps.ReadLong();
                c.FaceIcon = ps.ReadBuffer();
            }
            List<ContactDataItem>[] lists = DataLists(c);
            for (int kind = 1; kind <= lists.Length; kind++)
            {
                if (kind == 10)
                {
                    c.Ring = ps.ReadString();
                    c.Favorite = ps.ReadByte() == 1;
                    c.Storage = ps.ReadByte();
                    c.VoiceMail = ps.ReadByte() == 1;
                }
                if (ps.ReadByte() != kind)
                    throw new InvalidOperationException("bad contact record");
                for (int count = ps.ReadInt(); count > 0; count--)
                {
                    ContactDataItem item = new ContactDataItem(c) { RecordId = ps.ReadLong() };
                    ps.ReadLong();  // 所属联系人的编号
                    item.DataType = ps.ReadByte();
                    item.LabelName = ps.ReadString();
                    for (int i = 0; i < DataColumns; i++)
                        item.Entires[i] = ps.ReadString();
                    lists[kind - 1].Add(item);
                }
            }
            return c;
        }

        private static void WriteContact(ProtocalStream ps, Contact c)
        {
            ps.WriteLong(c.RecordId);
            ps.WriteByte(12);
            ps.WriteInt(c.FaceIcon == null ? 0 : 1);
            if (c.FaceIcon != null)
            {
                ps.WriteLong(c.FaceIconId);
                ps.WriteBuffer(c.FaceIcon);
            }
            List<ContactDataItem>[] lists = DataLists(c);
            for (int kind = 1; kind <= lists.Length; kind++)
            {
                if (kind == 10)
                {
                    ps.WriteString(c.Ring);
                    ps.WriteByte(c.Favorite ? (byte)1 : (byte)0);
                    ps.WriteByte(c.Storage);
                    ps.WriteByte(c.VoiceMail ? (byte)1 : (byte)0);
                }
                WriteItems(ps, (byte)kind, lists[kind - 1]);
            }
        }

        /// <summary>
        /// 资料列表按种类号 1..11：名称、昵称、号码、邮箱、即时通信、地址、组织、网页、分组、备注、纪念日
        /// </summary>
        private static List<ContactDataItem>[] DataLists(Contact c)
        {
            return new[] { c.Names, c.Nicknames, c.Phones, c.Emails, c.InstantMessags, c.Addresses, c.Organizations, c.WebPages, c.Groups, c.Remarks, c.Birthdays };
        }

        // 一条资料：编号、所属联系人编号、类型、自定义类型名、DATA1..DATA10
        private static void WriteItems(ProtocalStream ps, byte kind, List<ContactDataItem> items)
        {
            ps.WriteByte(kind);
            ps.WriteInt(items.Count);
            items.ForEach(item =>
            {
                ps.WriteLong(item.RecordId);
                ps.WriteLong(item.Parent.RecordId);
                ps.WriteByte(item.DataType);
                ps.WriteString(item.LabelName);
                for (int i = 0; i < DataColumns; i++)
                    ps.WriteString(item.Entires[i]);
            });
        }

        private static bool IsCjk(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(ch => ch >= 0x4e00 && ch <= 0x9fff);
        }

        /// <summary>
        /// 手机上的联系人转为协议记录：姓名（显示名、名、姓）、号码、邮箱、分组
        /// </summary>
        private static Contact ToContact(PhoneContact p)
        {
            Contact c = new Contact { RecordId = p.Id, Favorite = p.Favorite };
            string given = p.GivenName, family = p.FamilyName;
            if (given == null && family == null && !string.IsNullOrEmpty(p.Name))
            {
                // 中文名首字为姓；西文名“名 姓”
                int space = p.Name.LastIndexOf(' ');
                if (IsCjk(p.Name) && p.Name.Length > 1)
                {
                    family = p.Name.Substring(0, 1);
                    given = p.Name.Substring(1);
                }
                else if (space > 0)
                {
                    given = p.Name.Substring(0, space);
                    family = p.Name.Substring(space + 1);
                }
                else
                {
                    given = p.Name;
                }
            }
            ContactDataItem name = Item(c, 1, 0, p.Name);
            name.NameFirstName = given;
            name.Entires[2] = family;
            c.Names.Add(name);
            for (int i = 0; i < p.Phones.Count; i++)
                c.Phones.Add(Item(c, 3, i, p.Phones[i]));
            for (int i = 0; i < p.Emails.Count; i++)
                c.Emails.Add(Item(c, 4, i, p.Emails[i]));
            for (int i = 0; i < p.Groups.Count; i++)
                c.Groups.Add(Item(c, 9, i, p.Groups[i].ToString()));
            return c;
        }

        private static ContactDataItem Item(Contact c, int kind, int index, string data1)
        {
            ContactDataItem item = new ContactDataItem(c) { RecordId = c.RecordId * 1000 + kind * 100 + index, DataType = 2 };
            item.Entires[0] = data1;
            return item;
        }

        /// <summary>
        /// 协议记录写入手机上的联系人；没有显示名时由姓名各部分拼出（如手机的通讯录所做）
        /// </summary>
        private static void FromContact(Contact c, PhoneContact p)
        {
            ContactDataItem name = c.Names.FirstOrDefault();
            p.GivenName = name == null ? null : name.NameFirstName;
            p.FamilyName = name == null ? null : name.NameLastName;
            p.Name = name == null ? "" : name.Entires[0];
            if (string.IsNullOrEmpty(p.Name) && name != null)
            {
                string[] parts = { name.NameLastName, name.NameMiddleName, name.NameFirstName };
                p.Name = IsCjk(string.Concat(parts))
                    ? string.Concat(parts) + name.NameSuffixName
                    : string.Join(" ", new[] { name.NameFirstName, name.NameMiddleName, name.NameLastName, name.NameSuffixName }.Where(s => !string.IsNullOrEmpty(s)));
            }
            p.Phones = c.Phones.Select(d => d.PhoneNumber).Where(n => !string.IsNullOrEmpty(n)).ToList();
            p.Emails = c.Emails.Select(d => d.Entires[0]).Where(m => !string.IsNullOrEmpty(m)).ToList();
            long group;
            p.Groups = c.Groups.Where(d => long.TryParse(d.GroupId, out group)).Select(d => long.Parse(d.GroupId)).ToList();
            p.Favorite = c.Favorite;
        }

        #endregion

        #region 分组

        [Command(4, 1)]
        private static void LoadGroups(Request r)
        {
            lock (r.Phone.Data)
            {
                List<PhoneGroup> groups = r.Phone.Data.Groups;
                r.Reply(groups.Count, ps => groups.ForEach(g =>
                {
                    ps.WriteLong(g.Id);
                    ps.WriteBuffer(null);
                    ps.WriteString(g.Name);
                    ps.WriteString(null);
                    ps.WriteString(null);
                    ps.WriteBool(g.IsDefault);
                }));
            }
        }

        /// <summary>
        /// 新建分组；同名分组已有时返回已有的那个
        /// </summary>
        [Command(4, 2)]
        private static void CreateGroup(Request r)
        {
            r.Payload.ReadLong();
            r.Payload.ReadBuffer();
            string name = r.Payload.ReadString();
            r.Payload.ReadString();
            r.Payload.ReadString();
            bool isDefault = r.Payload.ReadBool();
            if (string.IsNullOrEmpty(name))
            {
                r.Reply(0);
                return;
            }
            PhoneGroup group;
            lock (r.Phone.Data)
            {
                group = r.Phone.Data.Groups.Find(g => g.Name == name);
                if (group == null)
                {
                    group = new PhoneGroup { Id = r.Phone.Data.NewId(), Name = name, IsDefault = isDefault };
                    r.Phone.Data.Groups.Add(group);
                }
            }
            r.Reply(1, ps =>
            {
                ps.WriteLong(group.Id);
                ps.WriteBuffer(null);
                ps.WriteString(group.Name);
                ps.WriteString(null);
                ps.WriteString(null);
            });
        }

        #endregion

        #region 短信

        [Command(5, 1)]
        private static void LoadMessages(Request r)
        {
            lock (r.Phone.Data)
            {
                List<PhoneSms> messages = r.Phone.Data.Messages;
                r.Reply(messages.Count, ps => messages.ForEach(m => WriteSms(ps, m, 1)));
            }
        }

        /// <summary>
        /// 写入短信（还原）：每条得到新的编号
        /// </summary>
        [Command(5, 2)]
        private static void CreateMessages(Request r)
        {
            List<PhoneSms> created = new List<PhoneSms>();
            for (int i = 0; i < r.RecordCount; i++)
            {
                byte sim;
                created.Add(ReadSms(r.Payload, out sim));
            }
            lock (r.Phone.Data)
            {
                created.ForEach(m =>
                {
                    m.Id = r.Phone.Data.NewId();
                    r.Phone.Data.Messages.Add(m);
                });
            }
            r.Reply(created.Count, ps => created.ForEach(m => WriteSms(ps, m, 1)));
        }

        /// <summary>
        /// 删除短信：回送删掉的那些，有找不到的则记录数少于请求
        /// </summary>
        [Command(5, 3)]
        private static void DeleteMessages(Request r)
        {
            List<PhoneSms> deleted = new List<PhoneSms>();
            lock (r.Phone.Data)
            {
                for (int i = 0; i < r.RecordCount; i++)
                {
                    byte sim;
                    long id = ReadSms(r.Payload, out sim).Id;
                    PhoneSms m = r.Phone.Data.Messages.Find(x => x.Id == id);
                    if (m != null)
                    {
                        r.Phone.Data.Messages.Remove(m);
                        deleted.Add(m);
                    }
                }
            }
            r.Reply(deleted.Count, ps => deleted.ForEach(m => WriteSms(ps, m, 1)));
        }

        /// <summary>
        /// 发送短信：没有可用的 SIM 卡、号码或内容为空时发送失败（不回记录）；
        /// 发出的短信记入手机，状态为本机发出
        /// </summary>
        [Command(5, 7)]
        private static void SendMessage(Request r)
        {
            byte sim;
            PhoneSms m = ReadSms(r.Payload, out sim);
            lock (r.Phone.Data)
            {
                // SimSendType：0 默认卡、2 卡一、3 卡二，4 未知
                bool simReady = !string.Equals(r.Phone.Data.SimStatus, "FAILED", StringComparison.OrdinalIgnoreCase) && sim != 4;
                if (!simReady || string.IsNullOrEmpty(m.Number) || string.IsNullOrEmpty(m.Content))
                {
                    r.Reply(0);
                    return;
                }
                m.Id = r.Phone.Data.NewId();
                m.Status = (byte)SmsStatus.SMS_INIT;
                m.Read = true;
                r.Phone.Data.Messages.Add(m);
            }
            r.Reply(1, ps => WriteSms(ps, m, sim));
        }

        private static PhoneSms ReadSms(ProtocalStream ps, out byte sim)
        {
            PhoneSms m = new PhoneSms();
            m.Id = ps.ReadLong();
            m.Time = ps.ReadLong();
            m.Read = ps.ReadBool();
            m.Status = ps.ReadByte();
            sim = ps.ReadByte();
            ps.ReadBool();
            m.Number = ps.ReadString();
            m.Content = ps.ReadString();
            return m;
        }

        private static void WriteSms(ProtocalStream ps, PhoneSms m, byte sim)
        {
            ps.WriteLong(m.Id);
            ps.WriteLong(m.Time);
            ps.WriteBool(m.Read);
            ps.WriteByte(m.Status);
            ps.WriteByte(sim);
            ps.WriteBool(false);
            ps.WriteString(m.Number);
            ps.WriteString(m.Content);
        }

        #endregion

        #region 通话记录

        [Command(7, 34)]
        private static void LoadCallRecords(Request r)
        {
            lock (r.Phone.Data)
            {
                List<PhoneCall> calls = r.Phone.Data.Calls;
                r.Reply(calls.Count, ps => calls.ForEach(call => WriteCall(ps, call)));
            }
        }

        /// <summary>
        /// 写入通话记录（还原）：每条得到新的编号
        /// </summary>
        [Command(7, 2)]
        private static void CreateCallRecords(Request r)
        {
            List<PhoneCall> created = new List<PhoneCall>();
            for (int i = 0; i < r.RecordCount; i++)
            {
                ProtocalStream ps = r.Payload;
                PhoneCall call = new PhoneCall();
                ps.ReadLong();
                call.Number = ps.ReadString();
                call.Time = ps.ReadLong();
                call.Duration = ps.ReadInt();
                call.Type = ps.ReadByte();
                call.Name = ps.ReadString();
                ps.ReadByte();
                ps.ReadString();
                ps.ReadString();
                created.Add(call);
            }
            lock (r.Phone.Data)
            {
                created.ForEach(call =>
                {
                    call.Id = r.Phone.Data.NewId();
                    r.Phone.Data.Calls.Add(call);
                });
            }
            r.Reply(created.Count, ps => created.ForEach(call => WriteCall(ps, call)));
        }

        private static void WriteCall(ProtocalStream ps, PhoneCall call)
        {
            ps.WriteLong(call.Id);
            ps.WriteString(call.Number);
            ps.WriteLong(call.Time);
            ps.WriteInt(call.Duration);
            ps.WriteByte(call.Type);
            ps.WriteString(call.Name);
            ps.WriteByte(0);
            ps.WriteString("");
            ps.WriteString(FindArea(call.Number) ?? "");
        }

        #endregion
    }
}
