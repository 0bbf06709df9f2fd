namespace Elvidor.Phone
{
    using System.IO;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public class PhoneVedio : BasePhoneFile
    {
        private bool _bCheckd = false;
        private byte[] _iconData;
        private BitmapImage _dynamicIcon = null;

        /// <summary>
        /// picture width
        /// </summary>
        /// <value></value>
        public int Width { get; set; }

        /// <summary>
        /// picture height
        /// </summary>
        /// <value></value>
        public int Height { get; set; }

        /// <summary>
        /// length
        /// </summary>
        /// <value></value>
        public int Duration { get; set; }

        public byte Format { get; set; }

        public bool IsChecked
        {
            get
            {
                return _bCheckd;
            }
            set
            {
                if (value != _bCheckd)
                {
                    _bCheckd = value;
                }

                this.RaisePropertyChanged("IsChecked");
            }
        }

        public byte[] Thumbnail
        {
            get
            {
                return _iconData;
            }
            set
            {
                if (value != _iconData)
                {
                    _iconData = value;
                    this.RaisePropertyChanged("IconImage");
                }
            }
        }

        public ImageSource IconImage
        {
            get
            {
                if (_dynamicIcon != null)
                {
                    return _dynamicIcon;
                }

                if (Thumbnail != null)
                {
                    _dynamicIcon = new BitmapImage();
                    _dynamicIcon.BeginInit();
                    _dynamicIcon.StreamSource = new MemoryStream(Thumbnail);
                    _dynamicIcon.EndInit();

                    return _dynamicIcon;
                }

                return ResourceConsts.DefaultVedioIcon;
            }
        }

        public PhoneVedio(long id, string path, long size, int width, int height, int duration, byte format, byte[] thumbnail)
        {
            this.Id = id;
            this.FilePath = path;
            this.FileSize = size;
            this.Width = width;
            this.Height = height;
            this.Duration = duration;
            this.Format = format;
            this._iconData = thumbnail;
        }
    }
}
