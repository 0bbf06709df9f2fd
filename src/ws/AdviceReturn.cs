using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 意见反馈服务的应答（Advice.proto）：1 bool result、2 errorMessage。
    /// </summary>
    public sealed class AdviceReturn : GeneratedMessage<AdviceReturn, AdviceReturn.Builder>
    {
        private static readonly MessageField[] fields = { MessageField.Bool(1), MessageField.String(2) };

        protected override MessageField[] Fields { get { return fields; } }

        public bool Result { get { return Get<bool>(0); } }

        public bool HasErrorMessage { get { return Has(1); } }

        public string ErrorMessage { get { return Get<string>(1); } }

        public sealed class Builder : GeneratedBuilder<AdviceReturn, Builder>
        {
        }
    }
}
