using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 热门应用列表中的一个应用：1 packageName。
    /// </summary>
    public sealed class AppTopItem : GeneratedMessage<AppTopItem, AppTopItem.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.String(1) };

        protected override MessageField[] Fields { get { return fields; } }

        public string PackageName { get { return Get<string>(0); } }

        public sealed class Builder : GeneratedBuilder<AppTopItem, Builder>
        {
        }
    }
}
