/*
 * Describes one video file on the phone and turns its thumbnail bytes into a displayable image on
 * first request. The decoded image is cached, so later reads of IconImage reuse it. Without
 * thumbnail bytes, a shared default icon is returned.
 */
namespace Elvidor.Phone
{
    using System.IO;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public class PhoneVedio : BasePhoneFile
    {
        private bool _bCheckd = false;
        private byte[] _iconData;
        private object _dynamicIcon = null;  // BitmapImage；类型写作 object，没有 WPF 时（MobileModel 的视频列表）也能加载这个类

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

                // Raised on every assignment, even when the checked state does not change.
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
                    // Notifies IconImage rather than Thumbnail, so listeners bound to the image
                    // read it again.
                    this.RaisePropertyChanged("IconImage");
                }
            }
        }

        public ImageSource IconImage
        {
            get
            {
                // An image decoded on an earlier read is returned without decoding again.
                if (_dynamicIcon != null)
                {
                    return (BitmapImage)_dynamicIcon;
                }

                if (Thumbnail != null)
                {
                    // The stream is set between BeginInit and EndInit, which is when BitmapImage
                    // reads its source. The bytes are wrapped in a MemoryStream, so no file is
                    // opened.
                    BitmapImage dynamicIcon = new BitmapImage();
                    dynamicIcon.BeginInit();
                    dynamicIcon.StreamSource = new MemoryStream(Thumbnail);
                    dynamicIcon.EndInit();
                    _dynamicIcon = dynamicIcon;

                    return dynamicIcon;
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
            // Assigns the field directly, so constructing an entry raises no IconImage
            // notification.
            this._iconData = thumbnail;
        }
    }
}
