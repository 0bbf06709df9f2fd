using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 应用扫描库配置（AppScanStore.proto，见ws.Proto.AppScanStore）：1 int32 total、2 updateTime、
    /// 3 int32 version、4 repeated AppCache body。
    /// </summary>
    public sealed class AppScanStore : GeneratedMessage<AppScanStore, AppScanStore.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.Int32(1), MessageField.String(2), MessageField.Int32(3), MessageField.Messages<AppCache>(4),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public sealed class Builder : GeneratedBuilder<AppScanStore, Builder>
        {
        }
    }
}
