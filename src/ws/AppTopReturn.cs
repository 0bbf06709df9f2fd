using System.Collections.Generic;
using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 热门应用服务的应答：1 repeated AppTopItem apps。
    /// </summary>
    public sealed class AppTopReturn : GeneratedMessage<AppTopReturn, AppTopReturn.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.Messages<AppTopItem>(1) };

        protected override MessageField[] Fields { get { return fields; } }

        public IList<AppTopItem> AppsList { get { return GetList<AppTopItem>(0); } }

        public sealed class Builder : GeneratedBuilder<AppTopReturn, Builder>
        {
        }
    }
}
