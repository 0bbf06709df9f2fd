using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 应用升级查询中的一个应用（包名和手机上的版本）：1 package、2 int32 versionCode。
    /// </summary>
    public sealed class AppReq : GeneratedMessage<AppReq, AppReq.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.String(1), MessageField.Int32(2) };

        protected override MessageField[] Fields { get { return fields; } }

        public string Package { get { return Get<string>(0); } }

        public sealed class Builder : GeneratedBuilder<AppReq, Builder>
        {
            public string Package { set { Set(0, value); } }

            public int VersionCode { set { Set(1, value); } }
        }
    }
}
