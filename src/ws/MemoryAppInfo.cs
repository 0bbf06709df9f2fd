using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 内存清理配置中的一个应用：1 packageName、2 int32 operationType（手机导入清理配置时
    /// 每个应用所需的内容）。
    /// </summary>
    public sealed class MemoryAppInfo : GeneratedMessage<MemoryAppInfo, MemoryAppInfo.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.String(1), MessageField.Int32(2) };

        protected override MessageField[] Fields { get { return fields; } }

        public string PackageName { get { return Get<string>(0); } }

        public int OperationType { get { return Get<int>(1); } }

        public sealed class Builder : GeneratedBuilder<MemoryAppInfo, Builder>
        {
        }
    }
}
