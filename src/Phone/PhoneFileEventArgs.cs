using System;

namespace Elvidor.Phone
{
    public class PhoneFileEventArgs : EventArgs
    {
        public PhoneFileEventArgs(BasePhoneFile file)
        {
            this.File = file;
        }

        public BasePhoneFile File { get; private set; }
    }
}
