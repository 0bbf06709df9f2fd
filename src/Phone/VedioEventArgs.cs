using System;

namespace Elvidor.Phone
{
    public class VedioEventArgs : EventArgs
    {
        public VedioEventArgs(PhoneVedio vedio, VideoType videoType)
        {
            this.Vedio = vedio;
            this.VideoType = videoType;
        }

        public PhoneVedio Vedio { get; private set; }
        public VideoType VideoType { get; private set; }
    }
}
