using System;
using System.Collections.Generic;
using System.Globalization;
using log4net;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 短信备份文件（msg.csv）的读写，每条短信一行
    /// </summary>
    internal class SmsCodec
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SmsCodec));

        private static readonly string[] Header = { "MessageId", "Timestamp", "ReadStatus", "Status", "PhoneNumber", "Content" };

        private readonly List<SMS> _smses = new List<SMS>();

        public int SmsesCount
        {
            get { return _smses.Count; }
        }

        public void AddSms(SMS sms)
        {
            _smses.Add(sms);
        }

        public SMS GetSms(int index)
        {
            return _smses[index];
        }

        public bool SaveToFile(string path)
        {
            var rows = new List<string[]>();
            foreach (var sms in _smses)
            {
                rows.Add(new[]
                {
                    sms.MessageId.ToString(CultureInfo.InvariantCulture),
                    sms.Timestamp.ToString(CultureInfo.InvariantCulture),
                    sms.ReadStatus ? "1" : "0",
                    ((byte)sms.Status).ToString(CultureInfo.InvariantCulture),
                    sms.PhoneNumber,
                    sms.Content
                });
            }

            try
            {
                CsvFile.Write(path, Header, rows);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("(SaveToFile) " + path + " failed. " + ex.Message);
                return false;
            }
        }

        public bool LoadFormFile(string path)
        {
            _smses.Clear();
            try
            {
                foreach (var fields in CsvFile.Read(path, Header))
                {
                    _smses.Add(new SMS
                    {
                        MessageId = long.Parse(fields[0], CultureInfo.InvariantCulture),
                        Timestamp = long.Parse(fields[1], CultureInfo.InvariantCulture),
                        ReadStatus = fields[2] == "1",
                        Status = (SmsStatus)byte.Parse(fields[3], CultureInfo.InvariantCulture),
                        PhoneNumber = fields[4],
                        Content = fields[5]
                    });
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("(LoadFormFile) " + path + " failed. " + ex.Message);
                _smses.Clear();
                return false;
            }
        }
    }
}
