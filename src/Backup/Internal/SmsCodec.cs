using System.Globalization;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 短信备份文件（msg.csv）的读写，每条短信一行
    /// </summary>
    internal class SmsCodec : CsvCodec<SMS>
    {
        public SmsCodec()
            : base(new[] { "MessageId", "Timestamp", "ReadStatus", "Status", "PhoneNumber", "Content" })
        {
        }

        public int SmsesCount
        {
            get { return Records.Count; }
        }

        public void AddSms(SMS sms)
        {
            Records.Add(sms);
        }

        public SMS GetSms(int index)
        {
            return Records[index];
        }

        protected override string[] ToFields(SMS sms)
        {
            return new[]
            {
                sms.MessageId.ToString(CultureInfo.InvariantCulture),
                sms.Timestamp.ToString(CultureInfo.InvariantCulture),
                sms.ReadStatus ? "1" : "0",
                ((byte)sms.Status).ToString(CultureInfo.InvariantCulture),
                sms.PhoneNumber,
                sms.Content
            };
        }

        protected override SMS FromFields(string[] fields)
        {
            return new SMS
            {
                MessageId = long.Parse(fields[0], CultureInfo.InvariantCulture),
                Timestamp = long.Parse(fields[1], CultureInfo.InvariantCulture),
                ReadStatus = fields[2] == "1",
                Status = (SmsStatus)byte.Parse(fields[3], CultureInfo.InvariantCulture),
                PhoneNumber = fields[4],
                Content = fields[5]
            };
        }
    }
}
