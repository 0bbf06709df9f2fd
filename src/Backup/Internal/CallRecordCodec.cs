using System.Globalization;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 通话记录备份文件（CallRecord.csv）的读写，每条记录一行
    /// </summary>
    internal class CallRecordCodec : CsvCodec<CallRecord>
    {
        public CallRecordCodec()
            : base(new[]
            {
                "RecordId", "PhoneNumber", "Timestamp", "Duration", "Type", "ContractName", "NumberType", "NumberLabel", "NumberFrom"
            })
        {
        }

        public int CallRecordsCount
        {
            get { return Records.Count; }
        }

        public void AddCallRecord(CallRecord record)
        {
            Records.Add(record);
        }

        public CallRecord GetCallRecord(int index)
        {
            return Records[index];
        }

        protected override string[] ToFields(CallRecord record)
        {
            return new[]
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
            };
        }

        protected override CallRecord FromFields(string[] fields)
        {
            return new CallRecord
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
            };
        }
    }
}
