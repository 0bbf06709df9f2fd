using System;

namespace Elvidor.Phone
{
    public class MusicEventArgs : EventArgs
    {
        public MusicEventArgs(PhoneMusic music)
        {
            this.Music = music;
        }

        public PhoneMusic Music { get; private set; }
    }
}
