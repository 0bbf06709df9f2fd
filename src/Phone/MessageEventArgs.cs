using System;
using Elvidor.Backup;

namespace Elvidor.Phone
{
    public class MessageEventArgs : EventArgs
    {
        // sms为null表示发送失败
        public MessageEventArgs(SMS sms)
        {
            this.Sms = sms;
        }

        public SMS Sms { get; private set; }
    }
}
