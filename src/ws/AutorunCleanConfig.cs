using System.Collections.Generic;
using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 云端的自启动清理配置：1 repeated AutorunAppInfo body、2 updateTime。
    /// </summary>
    public sealed class AutorunCleanConfig : GeneratedMessage<AutorunCleanConfig, AutorunCleanConfig.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.Messages<AutorunAppInfo>(1), MessageField.String(2) };

        protected override MessageField[] Fields { get { return fields; } }

        public IList<AutorunAppInfo> BodyList { get { return GetList<AutorunAppInfo>(0); } }

        public string UpdateTime { get { return Get<string>(1); } }

        public sealed class Builder : GeneratedBuilder<AutorunCleanConfig, Builder>
        {
        }
    }
}
