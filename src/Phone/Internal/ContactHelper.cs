/*
 * Converts a Contact to and from a sectioned binary record on a ProtocalStream. The record starts
 * with a long record id and continues with sections that each begin with a type tag byte and an
 * int count, with every list entry handed to ContactDataItemHelper. ReadCompleteFrom and WriteTo
 * use the same section order, so a change to one must be made to the other. ReadSimpleFrom reads a
 * shorter layout holding only names, phones, groups and two flag bytes. Both readers return false
 * as soon as a tag does not match, leaving the stream inside the record and the contact partly
 * filled.
 */
using System;
using System.Linq;
using System.Text;
using Elvidor.Backup;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 联系人信息帮助类
    /// 
    /// !!!!!!注意: 请勿直接使用, 需要通过Contact类调用!!!!!!!!!
    /// </summary>
    class ContactHelper
    {                
        /// <summary>
        /// Reads the short layout: record id, names (tag 1), phones (tag 3), groups (tag 9), then
        /// favorite and storage bytes. Items are appended to whatever Names, Phones and Groups
        /// already hold, since nothing is cleared first. Output from WriteTo cannot be read here,
        /// because its first tag after the id is 12.
        /// </summary>
        public static bool ReadSimpleFrom(Contact ct, ProtocalStream ps)
        {
            int count = 0;
            byte type = 0;

            //成员服务ID
            ct.RecordId = ps.ReadLong();
            //联系人名称数量
            type = ps.ReadByte();
            count = ps.ReadInt();
            // The count is read before the tag is checked, so a mismatch leaves both the tag and
            // the count consumed.
            if (type != 1) return false;
            for (int i = 0; i < count; ++i)
            {
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Names.Add(di);
            }
            //联系人手机或者座机号码
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 3) return false;
            for (int i = 0; i < count; ++i)
            {
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Phones.Add(di);
            }
            //联系人分组列表
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 9) return false;
            for (int i = 0; i < count; ++i)
            {
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Groups.Add(di);
            }
            //收藏 存储位置
            ct.Favorite = 1 == ps.ReadByte();
            ct.Storage = ps.ReadByte();
            return true;
        }

        /// <summary>
        /// Reads the full layout written by WriteTo, clearing each list just before its section so
        /// the contact ends up holding only this record's entries. On an early false return, lists
        /// from sections already passed have been replaced, later lists still hold their old data,
        /// and DetailLoaded is left as it was.
        /// </summary>
        public static bool ReadCompleteFrom(Contact ct, ProtocalStream ps)
        {
            //中间变量          
            int i = 0;
            int count = 0;
            byte type = 0;
            ct.RecordId = ps.ReadLong();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 12) return false;
           
            //联系人头像数据
            if(count > 0){
                // A count above zero means one icon id and one buffer follow, matching the 1 or 0
                // that WriteTo writes; with zero, FaceIconId and FaceIcon keep their previous
                // values.
                ct.FaceIconId = ps.ReadLong();
                ct.FaceIcon = ps.ReadBuffer();
            }
            //联系人名称
            ct.Names.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            // Every later section follows the same pattern: clear the list, read tag and count,
            // reject a wrong tag, then read count items.
            if (type != 1) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);                
                ct.Names.Add(di);                
            }

            //联系人昵称
            ct.Nicknames.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 2) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Nicknames.Add(di);                
            }

            //联系人手机或者座机号码
            ct.Phones.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            // Phones is the only section whose items are changed after they are read.
            if (type != 3) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);

                //去掉特殊字符
                try
                {
                    byte[] tempBytes = new byte[di.PhoneNumber.Length];
                    tempBytes = System.Text.Encoding.Default.GetBytes(di.PhoneNumber);
                    System.Text.Encoding.Convert(System.Text.Encoding.ASCII, System.Text.Encoding.UTF8, tempBytes);
                    string phoneFromUtf8 = System.Text.Encoding.UTF8.GetString(tempBytes);
                    // Only '+' and digits survive the cleanup; for example "+86 (10) 1234-5678"
                    // becomes "+861012345678".
                    string strCanInclude = "+0123456789"; //可接受的字符集
                    int len = phoneFromUtf8.Length;
                    for (int j = 0; j < len; j++)
                    {
                        string pChar = phoneFromUtf8.Substring(j,1);
                        if (!strCanInclude.Contains(pChar))
                        {
                            // Replace turns every occurrence of this one character into one space,
                            // so the string keeps length len and later indexes stay valid; the
                            // spaces are then dropped in one pass.
                            phoneFromUtf8 = phoneFromUtf8.Replace(pChar, " ");
                        }
                    }
                    //再来次去空格
                    phoneFromUtf8 = phoneFromUtf8.Replace(" ", "");                  
                    di.PhoneNumber = phoneFromUtf8;
                }
                catch (Exception)
                {
                    //nothing to do
                }
                finally
                {
                  // The item is added in finally, so if the cleanup throws, the phone is still
                  // kept with its number as read.
                  ct.Phones.Add(di);
                }
            }

            //联系人Email地址
            ct.Emails.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 4) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Emails.Add(di);
            }

            //联系人即时通信系统
            ct.InstantMessags.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 5) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.InstantMessags.Add(di);
            }

            //联系人地址信息列表
            ct.Addresses.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 6) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Addresses.Add(di);
            }

            //联系人组织关系列表
            ct.Organizations.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 7) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Organizations.Add(di);
            }

            //联系人网页链接列表
            ct.WebPages.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 8) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.WebPages.Add(di);
            }

            //联系人分组列表
            ct.Groups.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 9) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Groups.Add(di);
            }

            //联系人额外信息:铃声,收藏,存储位置,语音信箱
            ct.Ring = ps.ReadString();
            // Four untagged scalars sit between the groups and remarks sections: the ring string,
            // then the favorite, storage and voicemail bytes, where only the value 1 means true.
            ct.Favorite = 1 == ps.ReadByte();
            ct.Storage = ps.ReadByte();
            ct.VoiceMail = 1 == ps.ReadByte();            

            //其他字段
            ct.Remarks.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 10) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Remarks.Add(di);
            }

            //个人纪念日
            ct.Birthdays.Clear();
            type = ps.ReadByte();
            count = ps.ReadInt();
            if (type != 11) return false;
            for (i = 0; i < count; ++i)
            {//读取列表
                ContactDataItem di = new ContactDataItem(ct);
                ContactDataItemHelper.ReadFrom(di, ps);
                ct.Birthdays.Add(di);
            }

            // Set last, so it becomes true only after the birthdays section (tag 11) was read with
            // a matching tag.
            ct.DetailLoaded = true;
            return true;
        }

        /// <summary>
        /// Writes the full layout ReadCompleteFrom expects: tag 12, tags 1 to 9, the four untagged
        /// scalars, then tags 10 and 11. Each item is written with its Parent's RecordId as the
        /// owner id.
        /// </summary>
        public static void WriteTo(Contact ct, ProtocalStream ps)
        {
            int count = 0;
            int i = 0;

            ps.WriteLong(ct.RecordId);
            ps.WriteByte(12);
            // A null FaceIcon writes count 0 and nothing more, so FaceIconId is not written when
            // there is no icon buffer.
            if (ct.FaceIcon != null)
            {
                ps.WriteInt(1);
                ps.WriteLong(ct.FaceIconId);
                ps.WriteBuffer(ct.FaceIcon);
            }
            else
            {
                ps.WriteInt(0);
            }

            //联系人名称
            count = ct.Names.Count;
            // The reader uses this count to know how many items to consume before the next tag.
            ps.WriteByte(1);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Names[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人昵称
            count = ct.Nicknames.Count;
            ps.WriteByte(2);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Nicknames[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人手机或者座机号码
            count = ct.Phones.Count;
            ps.WriteByte(3);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Phones[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人Email地址
            count = ct.Emails.Count;
            ps.WriteByte(4);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Emails[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人即时通信系统
            count = ct.InstantMessags.Count;
            ps.WriteByte(5);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.InstantMessags[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人地址信息列表
            count = ct.Addresses.Count;
            ps.WriteByte(6);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Addresses[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人组织关系列表
            count = ct.Organizations.Count;
            ps.WriteByte(7);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Organizations[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人网页链接列表
            count = ct.WebPages.Count;
            ps.WriteByte(8);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.WebPages[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人分组列表
            count = ct.Groups.Count;
            ps.WriteByte(9);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Groups[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //联系人额外信息:铃声,收藏,存储位置,语音信箱
            ps.WriteString(ct.Ring);
            // Booleans are written as 1 or 0, and the reader treats only 1 as true.
            ps.WriteByte(ct.Favorite ? (byte)1 : (byte)0);
            ps.WriteByte(ct.Storage);
            ps.WriteByte(ct.VoiceMail ? (byte)1 : (byte)0);
            //其他字段
            count = ct.Remarks.Count;
            ps.WriteByte(10);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Remarks[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }

            //个人纪念日
            count = ct.Birthdays.Count;
            ps.WriteByte(11);
            ps.WriteInt(count);
            for (i = 0; i < count; ++i)
            {
                ContactDataItem di = ct.Birthdays[i];
                ContactDataItemHelper.WriteTo(di, ps);
            }
        }
    }
}
