using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// One app of the autorun clean config: 1 packageName, 2 int32 operationType (what the phone's clean-config
    /// import takes per app).
    /// </summary>
    public sealed class AutorunAppInfo : GeneratedMessage<AutorunAppInfo, AutorunAppInfo.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.String(1), MessageField.Int32(2) };

        protected override MessageField[] Fields { get { return fields; } }

        public string PackageName { get { return Get<string>(0); } }

        public int OperationType { get { return Get<int>(1); } }

        public sealed class Builder : GeneratedBuilder<AutorunAppInfo, Builder>
        {
        }
    }
}
