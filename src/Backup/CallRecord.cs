namespace Elvidor.Backup
{
    /// <summary>
    /// 通话记录
    /// </summary>
    public class CallRecord
    {
        public long RecordId { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// 通话时间，自1970-01-01起的毫秒数
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// 通话时长（秒）
        /// </summary>
        public int Duration { get; set; }

        public CallType Type { get; set; }

        /// <summary>
        /// 联系人名称
        /// </summary>
        public string ContractName { get; set; }

        /// <summary>
        /// 号码类型
        /// </summary>
        public CallLabel NumberType { get; set; }

        /// <summary>
        /// 自定义号码类型的名称
        /// </summary>
        public string NumberLabel { get; set; }

        /// <summary>
        /// 号码归属地
        /// </summary>
        public string NumberFrom { get; set; }
    }
}
