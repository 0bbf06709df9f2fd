using System;
using System.Collections.Generic;
using System.Globalization;
using log4net;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 通话记录备份文件（CallRecord.csv）的读写，每条记录一行
    /// </summary>
    internal class CallRecordCodec
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CallRecordCodec));

        private static readonly string[] Header =
        {
            "RecordId", "PhoneNumber", "Timestamp", "Duration", "Type", "ContractName", "NumberType", "NumberLabel", "NumberFrom"
        };

        private readonly List<CallRecord> _records = new List<CallRecord>();

        public int CallRecordsCount
        {
            get { return _records.Count; }
        }

        public void AddCallRecord(CallRecord record)
        {
            _records.Add(record);
        }

        public CallRecord GetCallRecord(int index)
        {
            return _records[index];
        }

        public bool SaveToFile(string path)
        {
            var rows = new List<string[]>();
            foreach (var record in _records)
            {
                rows.Add(new[]
                {
                    record.RecordId.ToString(CultureInfo.InvariantCulture),
                    record.PhoneNumber,
                    record.Timestamp.ToString(CultureInfo.InvariantCulture),
                    record.Duration.ToString(CultureInfo.InvariantCulture),
                    ((byte)record.Type).ToString(CultureInfo.InvariantCulture),
                    record.ContractName,
                    ((byte)record.NumberType).ToString(CultureInfo.InvariantCulture),
                    record.NumberLabel,
                    record.NumberFrom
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
            _records.Clear();
            try
            {
                foreach (var fields in CsvFile.Read(path, Header))
                {
                    _records.Add(new CallRecord
                    {
                        RecordId = long.Parse(fields[0], CultureInfo.InvariantCulture),
                        PhoneNumber = fields[1],
                        Timestamp = long.Parse(fields[2], CultureInfo.InvariantCulture),
                        Duration = int.Parse(fields[3], CultureInfo.InvariantCulture),
                        Type = (CallType)byte.Parse(fields[4], CultureInfo.InvariantCulture),
                        ContractName = fields[5],
                        NumberType = (CallLabel)byte.Parse(fields[6], CultureInfo.InvariantCulture),
                        NumberLabel = fields[7],
                        NumberFrom = fields[8]
                    });
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("(LoadFormFile) " + path + " failed. " + ex.Message);
                _records.Clear();
                return false;
            }
        }
    }
}
