/*
 * Describes one music file on the phone, adding artist and album text, thumbnail bytes, a
 * duration, a format byte and a selection flag to the shared file fields.
 */
namespace Elvidor.Phone
{
    public class PhoneMusic : BasePhoneFile
    {
        /// <summary>
        /// artist
        /// </summary>
        /// <value></value>
        public string Artist { get; set; }

        /// <summary>
        /// album name
        /// </summary>
        /// <value></value>
        public string Album { get; set; }

        /// <summary>
        /// thumbnail image data
        /// </summary>
        /// <value></value>
        public byte[] Thumbnail { get; set; }

        /// <summary>
        /// music length
        /// </summary>
        /// <value></value>
        public int Duration { get; set; }

        public byte Format { get; set; }

        private bool _bCheckd = false;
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

                // Notification is raised on every assignment, even when the value is unchanged, so
                // setting the same state again still refreshes listeners.
                this.RaisePropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// Fills only the phone-side fields. FileName and FilePathInlocal stay unset, and assigning
        /// FileSize raises its change notification.
        /// </summary>
        public PhoneMusic(long id, string path, string artist, string album, long size, byte[] thumbnail, int duration, byte format)
        {
            this.Id = id;
            this.FilePath = path;
            this.Artist = artist;
            this.Album = album;
            this.FileSize = size;
            this.Thumbnail = thumbnail;
            this.Duration = duration;
            this.Format = format;
        }
    }
}
