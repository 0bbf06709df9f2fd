using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 应用升级服务的应答：1 bool result、2 repeated AppReturn updatables（有新版本的应用）。
    /// </summary>
    public sealed class AppUpgradeReturn : GeneratedMessage<AppUpgradeReturn, AppUpgradeReturn.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.Bool(1), MessageField.Messages<AppReturn>(2) };

        protected override MessageField[] Fields { get { return fields; } }

        public bool Result { get { return Get<bool>(0); } }

        public int UpdatablesCount { get { return GetList<AppReturn>(1).Count; } }

        public AppReturn GetUpdatables(int index) { return GetList<AppReturn>(1)[index]; }

        public sealed class Builder : GeneratedBuilder<AppUpgradeReturn, Builder>
        {
        }
    }
}
