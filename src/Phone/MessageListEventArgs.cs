using System;
using System.Collections.Generic;
using Elvidor.Backup;

namespace Elvidor.Phone
{
    public class MessageListEventArgs : EventArgs
    {
        public MessageListEventArgs(IList<SMS> messages)
        {
            this.Messages = messages;
        }

        public IList<SMS> Messages { get; private set; }
    }
}
