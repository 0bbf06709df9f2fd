// Stand-in for the statistics service of the vendor's statistics SDK (not served by any registry): it records each
// item with the current user and phone, and writes the records to statistics.log in the data folder on Flush.
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Yzf.Statistics
{
    public class DeamonService : IDeamonService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DeamonService));

        private readonly string _appName;
        private readonly string _appVersion;
        private readonly string _dataPath;
        private readonly List<string> _records = new List<string>();
        private string _userId = "";
        private string _phoneInfo = "";

        public DeamonService(string appName, string appVersion, string dataPath)
        {
            _appName = appName;
            _appVersion = appVersion;
            _dataPath = dataPath;
        }

        public void AppendAction(int id, string tag, int duration, int count)
        {
            Record(string.Format("action id={0} tag={1} duration={2} count={3}", id, tag, duration, count));
        }

        public void AppendActionEx(int id, string tag, int duration, int count, string extraTag)
        {
            Record(string.Format("action id={0} tag={1} duration={2} count={3} extra={4}", id, tag, duration, count, extraTag));
        }

        public void AppendInstallAction(string package, string name, string version, string channel, string source)
        {
            Record(string.Format("install package={0} name={1} version={2} channel={3} source={4}", package, name, version, channel, source));
        }

        public void ChangePhoneInfo(string imei, string brand, string model, string osVersion, string romVersion)
        {
            lock (_records)
            {
                _phoneInfo = imei == null ? "" : string.Join("/", imei, brand, model, osVersion, romVersion);
            }
        }

        public void ChangeUserInfo(string userId)
        {
            lock (_records)
            {
                _userId = userId ?? "";
            }
        }

        internal void Flush()
        {
            string[] lines;
            lock (_records)
            {
                lines = _records.ToArray();
                _records.Clear();
            }
            if (lines.Length == 0 || string.IsNullOrEmpty(_dataPath))
            {
                return;
            }
            try
            {
                File.AppendAllLines(Path.Combine(_dataPath, "statistics.log"), lines);
            }
            catch (Exception ex)
            {
                Log.Warn("Write statistics.log failed: " + ex.Message);
            }
        }

        private void Record(string item)
        {
            lock (_records)
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2} user={3} phone={4} {5}",
                    DateTime.Now, _appName, _appVersion, _userId, _phoneInfo, item);
                _records.Add(line);
                Log.Debug(line);
            }
        }
    }
}
