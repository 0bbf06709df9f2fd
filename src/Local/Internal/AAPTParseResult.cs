using System.Threading;

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// AAPTService的一次解析请求及其结果，解析线程填写结果后置完成事件
    /// </summary>
    class AAPTParseResult : IParseResult
    {
        private readonly ManualResetEvent _completed = new ManualResetEvent(false);

        public AAPTParseResult(string filePath, AAPTParserFlags flags)
        {
            FilePath = filePath;
            Flags = flags;
            ErrorCode = ParserErrorCode.ParseErrUnknown;
            VersionName = "";
            InstallLocation = APKInstallLocation.Auto;
        }

        public string FilePath { get; private set; }

        public AAPTParserFlags Flags { get; private set; }

        public bool Wait()
        {
            _completed.WaitOne();
            return IsSucceed;
        }

        public bool IsSucceed
        {
            get
            {
                _completed.WaitOne();
                return ErrorCode == ParserErrorCode.ParseErrSucceed;
            }
        }

        public bool IsFullParse
        {
            get { return (Flags & AAPTParserFlags.IconData) != 0; }
        }

        public ParserErrorCode ErrorCode { get; set; }

        public string PackageName { get; set; }

        public string DisplayName { get; set; }

        public int VersionCode { get; set; }

        public string VersionName { get; set; }

        public int FileSizeInKb { get; set; }

        public byte[] IconData { get; set; }

        public int SdkLevel { get; set; }

        public APKInstallLocation InstallLocation { get; set; }

        public void Complete()
        {
            _completed.Set();
        }

        public void Dispose()
        {
            _completed.Close();
        }
    }
}
