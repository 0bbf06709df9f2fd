namespace Elvidor.Backup
{
    /// <summary>
    /// 短信
    /// </summary>
    public class SMS
    {
        public long MessageId { get; set; }

        /// <summary>
        /// 时间，自1970-01-01起的毫秒数
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// 是否已读
        /// </summary>
        public bool ReadStatus { get; set; }

        public SmsStatus Status { get; set; }

        public string PhoneNumber { get; set; }

        public string Content { get; set; }
    }
}
