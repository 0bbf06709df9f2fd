using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using log4net;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 联系人备份文件（contact.vcf）的读写。文件是vCard 3.0的形式，先是各分组，再是各联系人，每个一张卡片：
    /// 分组卡片只有一行 X-GROUP-RECORD:RecordId;Name;IsDefault；
    /// 联系人卡片先是 X-CONTACT-RECORD:RecordId;FaceIconId;Ring;Favorite;Storage;VoiceMail;DetailLoaded，
    /// 有头像时一行 PHOTO;ENCODING=b:(base64)，然后每条资料一行，如 X-TEL:RecordId;DataType;LabelName;DATA1;...;DATA10。
    /// 各分量按vCard转义（\\ \; \, \n），另以 \r 表示回车、\0 表示null，所以每个字段都能原样读回。
    /// 联系人所属分组（X-GROUP）记的是分组名称，还原时按名称对应到手机上的分组。
    /// </summary>
    internal class ContactCodec
    {
        private readonly ILog _logger = LogManager.GetLogger("DataBackup");

        private const string GroupRecord = "X-GROUP-RECORD";
        private const string ContactRecord = "X-CONTACT-RECORD";
        private const string PhotoProperty = "PHOTO;ENCODING=b";

        // 与 Contact 中各资料列表一一对应，顺序同 ItemLists
        private static readonly string[] ItemNames =
        {
            "X-NAME", "X-NICKNAME", "X-TEL", "X-EMAIL", "X-IM", "X-ADR", "X-ORG", "X-URL", "X-GROUP", "X-NOTE", "X-BDAY"
        };

        private const int GroupsItem = 8;

        private readonly List<ContactGroup> _groups = new List<ContactGroup>();
        private readonly List<Contact> _contacts = new List<Contact>();

        public int GroupsCount
        {
            get { return _groups.Count; }
        }

        public int ContactsCount
        {
            get { return _contacts.Count; }
        }

        public void AddGroup(ContactGroup group)
        {
            _groups.Add(group);
        }

        public void AddContact(Contact contact)
        {
            _contacts.Add(contact);
        }

        public ContactGroup GetGroup(int index)
        {
            return _groups[index];
        }

        public Contact GetContact(int index)
        {
            return _contacts[index];
        }

        public bool SaveToFile(string path)
        {
            var sb = new StringBuilder();
            foreach (var g in _groups)
            {
                sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");
                AppendLine(sb, GroupRecord, Number(g.RecordId), g.Name, Flag(g.IsDefault));
                sb.Append("END:VCARD\r\n");
            }

            foreach (var c in _contacts)
            {
                sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");
                AppendLine(sb, ContactRecord, Number(c.RecordId), Number(c.FaceIconId), c.Ring,
                    Flag(c.Favorite), Number(c.Storage), Flag(c.VoiceMail), Flag(c.DetailLoaded));
                if (c.FaceIcon != null)
                {
                    sb.Append(PhotoProperty).Append(':').Append(Convert.ToBase64String(c.FaceIcon)).Append("\r\n");
                }

                var lists = ItemLists(c);
                for (int kind = 0; kind < lists.Length; kind++)
                {
                    foreach (var item in lists[kind])
                    {
                        var values = new List<string> { Number(item.RecordId), Number(item.DataType), item.LabelName };
                        values.AddRange(item.Entires);
                        if (kind == GroupsItem)
                        {
                            values[3] = GroupNameOf(item.GroupId);
                        }
                        AppendLine(sb, ItemNames[kind], values.ToArray());
                    }
                }
                sb.Append("END:VCARD\r\n");
            }

            try
            {
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("(SaveToFile) " + path + " failed. " + ex.Message);
                return false;
            }
        }

        public bool LoadFormFile(string path)
        {
            _groups.Clear();
            _contacts.Clear();
            try
            {
                Contact contact = null;
                foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0)
                    {
                        continue;
                    }
                    var name = line.Substring(0, colon);
                    var value = line.Substring(colon + 1);

                    if (name == "BEGIN" || name == "END")
                    {
                        contact = null;
                    }
                    else if (name == GroupRecord)
                    {
                        var v = Split(value);
                        _groups.Add(new ContactGroup
                        {
                            RecordId = long.Parse(v[0], CultureInfo.InvariantCulture),
                            Name = v[1],
                            IsDefault = v[2] == "1"
                        });
                    }
                    else if (name == ContactRecord)
                    {
                        var v = Split(value);
                        contact = new Contact
                        {
                            RecordId = long.Parse(v[0], CultureInfo.InvariantCulture),
                            FaceIconId = long.Parse(v[1], CultureInfo.InvariantCulture),
                            Ring = v[2],
                            Favorite = v[3] == "1",
                            Storage = byte.Parse(v[4], CultureInfo.InvariantCulture),
                            VoiceMail = v[5] == "1",
                            DetailLoaded = v[6] == "1"
                        };
                        _contacts.Add(contact);
                    }
                    else if (name == PhotoProperty && contact != null)
                    {
                        contact.FaceIcon = Convert.FromBase64String(value);
                    }
                    else if (Array.IndexOf(ItemNames, name) >= 0 && contact != null)
                    {
                        var v = Split(value);
                        var item = new ContactDataItem(contact)
                        {
                            RecordId = long.Parse(v[0], CultureInfo.InvariantCulture),
                            DataType = byte.Parse(v[1], CultureInfo.InvariantCulture),
                            LabelName = v[2]
                        };
                        for (int i = 0; i < item.Entires.Length && i + 3 < v.Count; i++)
                        {
                            item.Entires[i] = v[i + 3];
                        }
                        ItemLists(contact)[Array.IndexOf(ItemNames, name)].Add(item);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("(LoadFormFile) " + path + " failed. " + ex.Message);
                _groups.Clear();
                _contacts.Clear();
                return false;
            }
        }

        private static List<ContactDataItem>[] ItemLists(Contact c)
        {
            return new[]
            {
                c.Names, c.Nicknames, c.Phones, c.Emails, c.InstantMessags, c.Addresses,
                c.Organizations, c.WebPages, c.Groups, c.Remarks, c.Birthdays
            };
        }

        // 分组成员记的是手机上的分组编号，换成名称；找不到对应分组时原样保留
        private string GroupNameOf(string groupId)
        {
            foreach (var g in _groups)
            {
                if (Number(g.RecordId) == groupId)
                {
                    return g.Name;
                }
            }
            return groupId;
        }

        private static string Number(long n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        private static string Flag(bool b)
        {
            return b ? "1" : "0";
        }

        private static void AppendLine(StringBuilder sb, string name, params string[] values)
        {
            sb.Append(name).Append(':');
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(';');
                }
                if (values[i] == null)
                {
                    sb.Append("\\0");
                    continue;
                }
                foreach (char ch in values[i])
                {
                    switch (ch)
                    {
                        case '\\': sb.Append("\\\\"); break;
                        case ';': sb.Append("\\;"); break;
                        case ',': sb.Append("\\,"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        default: sb.Append(ch); break;
                    }
                }
            }
            sb.Append("\r\n");
        }

        private static List<string> Split(string value)
        {
            var values = new List<string>();
            var sb = new StringBuilder();
            bool isNull = false;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == ';')
                {
                    values.Add(isNull ? null : sb.ToString());
                    sb.Clear();
                    isNull = false;
                }
                else if (ch == '\\' && i + 1 < value.Length)
                {
                    ch = value[++i];
                    if (ch == '0')
                    {
                        isNull = true;
                    }
                    else
                    {
                        sb.Append(ch == 'n' || ch == 'N' ? '\n' : ch == 'r' ? '\r' : ch);
                    }
                }
                else
                {
                    sb.Append(ch);
                }
            }
            values.Add(isNull ? null : sb.ToString());
            return values;
        }
    }
}
