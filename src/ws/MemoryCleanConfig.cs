using System.Collections.Generic;
using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 云端的内存清理配置：1 repeated MemoryAppInfo body、2 updateTime。
    /// </summary>
    public sealed class MemoryCleanConfig : GeneratedMessage<MemoryCleanConfig, MemoryCleanConfig.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.Messages<MemoryAppInfo>(1), MessageField.String(2) };

        protected override MessageField[] Fields { get { return fields; } }

        public IList<MemoryAppInfo> BodyList { get { return GetList<MemoryAppInfo>(0); } }

        public string UpdateTime { get { return Get<string>(1); } }

        public sealed class Builder : GeneratedBuilder<MemoryCleanConfig, Builder>
        {
        }
    }
}
