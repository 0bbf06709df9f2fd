using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 应用扫描库中的一个应用（AppScanStore.proto）：1 Package、2 name、3 repeated Applist content。
    /// </summary>
    public sealed class AppCache : GeneratedMessage<AppCache, AppCache.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.String(1), MessageField.String(2), MessageField.Messages<Applist>(3),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public sealed class Builder : GeneratedBuilder<AppCache, Builder>
        {
        }
    }
}
