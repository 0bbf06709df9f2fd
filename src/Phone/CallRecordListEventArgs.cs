using System;
using System.Collections.Generic;
using Elvidor.Backup;

namespace Elvidor.Phone
{
    public class CallRecordListEventArgs : EventArgs
    {
        public CallRecordListEventArgs(IList<CallRecord> callRecords)
        {
            this.CallRecords = callRecords;
        }

        public IList<CallRecord> CallRecords { get; private set; }
    }
}
