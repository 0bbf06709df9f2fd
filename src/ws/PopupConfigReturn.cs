using System.Collections.Generic;
using Google.ProtocolBuffers;

namespace ws
{
    /// <summary>
    /// 弹框配置服务的应答：1 int32 popupFrequency、2 int32 popupNecessaryCondition、
    /// 3 int32 popupSdSpare、4 int32 popupMemorySpare、5 repeated AppReq apps（装机必备应用）。
    /// </summary>
    public sealed class PopupConfigReturn : GeneratedMessage<PopupConfigReturn, PopupConfigReturn.Builder>
    {
        private static readonly MessageField[] fields =
        {
            MessageField.Int32(1), MessageField.Int32(2), MessageField.Int32(3), MessageField.Int32(4),
            MessageField.Messages<AppReq>(5),
        };

        protected override MessageField[] Fields { get { return fields; } }

        public int PopupFrequency { get { return Get<int>(0); } }

        public int PopupNecessaryCondition { get { return Get<int>(1); } }

        public int PopupSdSpare { get { return Get<int>(2); } }

        public int PopupMemorySpare { get { return Get<int>(3); } }

        public IList<AppReq> AppsList { get { return GetList<AppReq>(4); } }

        public sealed class Builder : GeneratedBuilder<PopupConfigReturn, Builder>
        {
        }
    }
}
