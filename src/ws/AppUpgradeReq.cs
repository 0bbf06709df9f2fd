using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>The app upgrade query: 1 repeated AppReq packages (the user apps on the phone with their versions).</summary>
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
