using System;
using System.Collections.Generic;

namespace Elvidor.Phone
{
    public class MusicListEventArgs : EventArgs
    {
        public MusicListEventArgs(IList<PhoneMusic> musics)
        {
            this.Musics = musics;
        }

        public IList<PhoneMusic> Musics { get; private set; }
    }
}
