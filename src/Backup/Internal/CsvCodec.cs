using System;
using System.Collections.Generic;
using log4net;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 一种记录的CSV备份文件的读写（短信、通话记录），每条记录一行
    /// </summary>
    internal abstract class CsvCodec<T>
    {
        private readonly ILog _logger = LogManager.GetLogger("DataBackup");
        private readonly string[] _header;
        private readonly List<T> _records = new List<T>();

        protected CsvCodec(string[] header)
        {
            _header = header;
        }

        protected List<T> Records
        {
            get { return _records; }
        }

        protected abstract string[] ToFields(T record);

        protected abstract T FromFields(string[] fields);

        public bool SaveToFile(string path)
        {
            var rows = new List<string[]>();
            foreach (var record in _records)
            {
                rows.Add(ToFields(record));
            }

            try
            {
                CsvFile.Write(path, _header, rows);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("(SaveToFile) " + path + " failed. " + ex.Message);
                return false;
            }
        }

        public bool LoadFormFile(string path)
        {
            _records.Clear();
            try
            {
                foreach (var fields in CsvFile.Read(path, _header))
                {
                    _records.Add(FromFields(fields));
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("(LoadFormFile) " + path + " failed. " + ex.Message);
                _records.Clear();
                return false;
            }
        }
    }
}
