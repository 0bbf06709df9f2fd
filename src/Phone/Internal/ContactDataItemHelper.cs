/*
 * Reads and writes one contact data item as a record id, an owner record id, a data type byte, a
 * label string, then one string per slot of Entires. The reader fills Entires at whatever length
 * the array already has.
 */
using Elvidor.Backup;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 联系人联系方式帮助类
    /// 
    /// !!!!!!注意: 请勿直接使用, 需要通过ContactDataItem类调用!!!!!!!!!
    /// </summary>
    class ContactDataItemHelper
    {
        public static void ReadFrom(ContactDataItem di, ProtocalStream ps)
        {
            di.RecordId = ps.ReadLong();
            // The owner id is read and dropped, so the item's parent stays whatever the caller set
            // before reading.
            ps.ReadLong();
            di.DataType = ps.ReadByte();
            di.LabelName = ps.ReadString();
            for (int i = 0; i < di.Entires.Length; i++)
            {
                di.Entires[i] = ps.ReadString();
            }
        }

        public static void WriteTo(ContactDataItem di, ProtocalStream ps)
        {
            ps.WriteLong(di.RecordId);
            ps.WriteLong(di.Parent.RecordId);
            ps.WriteByte(di.DataType);
            ps.WriteString(di.LabelName);
            for (int i = 0; i < di.Entires.Length; i++)
            {
                ps.WriteString(di.Entires[i]);
            }
        }
    }
}
