namespace Elvidor.Backup
{
    /// <summary>
    /// 联系人分组
    /// </summary>
    public class ContactGroup
    {
        public long RecordId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// 是否是手机自带的默认分组
        /// </summary>
        public bool IsDefault { get; set; }
    }
}
