using System;
using System.Collections.Generic;

namespace Elvidor.Phone
{
    public class PhotoListEventArgs : EventArgs
    {
        public PhotoListEventArgs(IList<Photo> photos)
        {
            this.Photos = photos;
        }

        public IList<Photo> Photos { get; private set; }
    }
}
