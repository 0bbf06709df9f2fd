using System;
using System.Collections.Generic;

namespace Elvidor.Phone
{
    public class VedioListEventArgs : EventArgs
    {
        public VedioListEventArgs(IList<PhoneVedio> vedios)
        {
            this.Vedios = vedios;
        }

        public IList<PhoneVedio> Vedios { get; private set; }
    }
}
