using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 应用升级查询：1 repeated AppReq packages（手机上的用户应用及其版本）。
    /// </summary>
    public sealed class AppUpgradeReq : GeneratedMessage<AppUpgradeReq, AppUpgradeReq.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.Messages<AppReq>(1) };

        protected override MessageField[] Fields { get { return fields; } }

        public sealed class Builder : GeneratedBuilder<AppUpgradeReq, Builder>
        {
            public Builder AddPackages(AppReq.Builder builderForValue) { return Add(0, builderForValue.Build()); }
        }
    }
}
