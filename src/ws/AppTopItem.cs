using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>One app of the app-top list: 1 packageName.</summary>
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
