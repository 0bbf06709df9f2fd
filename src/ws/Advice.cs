using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 提交给厂商意见反馈服务的反馈（Advice.proto，见ws.Proto.Advice）：1 clientVersion、2 content、
    /// 3 phonenumber、4 bytes advicepicture、5 pictureformat、6 userName、7 osName、8 phoneModel。
    /// </summary>
    public sealed class Advice : GeneratedMessage<Advice, Advice.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.String(1), MessageField.String(2), MessageField.String(3), MessageField.Bytes(4),
            MessageField.String(5), MessageField.String(6), MessageField.String(7), MessageField.String(8),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public sealed class Builder : GeneratedBuilder<Advice, Builder>
        {
            public Builder SetClientVersion(string value) { return Set(0, value); }

            public Builder SetContent(string value) { return Set(1, value); }

            public Builder SetPhonenumber(string value) { return Set(2, value); }

            public Builder SetAdvicepicture(ByteString value) { return Set(3, value); }

            public Builder SetPictureformat(string value) { return Set(4, value); }

            public Builder SetUserName(string value) { return Set(5, value); }

            public Builder SetOsName(string value) { return Set(6, value); }

            public Builder SetPhoneModel(string value) { return Set(7, value); }
        }
    }
}
