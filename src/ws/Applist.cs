using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 应用扫描库中某应用的一个目录（AppScanStore.proto）：1 shortdesc、2 folder、3 bool isDelete、
    /// 4 detaildesc。
    /// </summary>
    public sealed class Applist : GeneratedMessage<Applist, Applist.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.String(1), MessageField.String(2), MessageField.Bool(3), MessageField.String(4),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public sealed class Builder : GeneratedBuilder<Applist, Builder>
        {
        }
    }
}
