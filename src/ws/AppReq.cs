using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>An app named by its package: 1 package.</summary>
    public sealed class AppReq : GeneratedMessage<AppReq, AppReq.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.String(1) };

        protected override MessageField[] Fields { get { return fields; } }

        public string Package { get { return Get<string>(0); } }

        public sealed class Builder : GeneratedBuilder<AppReq, Builder>
        {
        }
    }
}
