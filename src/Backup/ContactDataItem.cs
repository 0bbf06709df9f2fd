namespace Elvidor.Backup
{
    /// <summary>
    /// 联系人的一条资料（一个姓名、一个号码、一个分组……）。
    /// Entires 依次是 Android ContactsContract.Data 的 DATA1..DATA10 列；个数固定，
    /// 不在手机协议中传递，手机端按同样的个数收发。
    /// DataType 是该类资料的类型（如号码的手机/住宅/单位），LabelName 是自定义类型的名称。
    /// </summary>
    public class ContactDataItem
    {
        private const int EntryCount = 10;

        public ContactDataItem(Contact parent)
        {
            Parent = parent;
            Entires = new string[EntryCount];
        }

        public Contact Parent { get; }

        public long RecordId { get; set; }

        public byte DataType { get; set; }

        public string LabelName { get; set; }

        public string[] Entires { get; }

        /// <summary>
        /// 号码（Phone.NUMBER = DATA1）
        /// </summary>
        public string PhoneNumber
        {
            get { return Entires[0]; }
            set { Entires[0] = value; }
        }

        /// <summary>
        /// 名（StructuredName.GIVEN_NAME = DATA2）
        /// </summary>
        public string NameFirstName
        {
            get { return Entires[1]; }
            set { Entires[1] = value; }
        }

        /// <summary>
        /// 姓（StructuredName.FAMILY_NAME = DATA3）
        /// </summary>
        public string NameLastName
        {
            get { return Entires[2]; }
        }

        /// <summary>
        /// 中间名（StructuredName.MIDDLE_NAME = DATA5）
        /// </summary>
        public string NameMiddleName
        {
            get { return Entires[4]; }
        }

        /// <summary>
        /// 后缀（StructuredName.SUFFIX = DATA6）
        /// </summary>
        public string NameSuffixName
        {
            get { return Entires[5]; }
        }

        /// <summary>
        /// 所属分组的编号（GroupMembership.GROUP_ROW_ID = DATA1）；备份文件中存的是分组名称
        /// </summary>
        public string GroupId
        {
            get { return Entires[0]; }
            set { Entires[0] = value; }
        }
    }
}
