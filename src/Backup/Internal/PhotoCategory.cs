/*
 * Tallies photos per directory: the constructor records the first file, IncrementCount adds each
 * further one, and Selected raises change notification only when its value changes.
 */
using Elvidor.Business;
using Elvidor;

namespace Elvidor.Backup.Internal
{
    public class PhotoCategory : ModelBase
    {
        private string _directoryName;
        private int _count;
        private long _totalSize;

        private bool _disposed = false;

        private bool _selected = true;
        public bool Selected
        {
            get { return _selected; }
            set
            {
                // Skipping equal values avoids notifying listeners when nothing changed.
                if (value != _selected)
                {
                    _selected = value;
                    RaisePropertyChanged("Selected");
                }
            }
        }

        public string Name
        {
            get { return _directoryName; }
        }

        public int PhotoCount
        {
            get { return _count; }
        }

        public long TotalSize
        {
            get { return _totalSize; }
        }

        /// <summary>
        /// The first file counts, so a new category starts at one photo with that file's size.
        /// </summary>
        public PhotoCategory(string dirName, int fileSize)
        {
            _directoryName = dirName;
            _count = 1;
            _totalSize = fileSize;
        }

        protected override void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing after the first.
            if (_disposed)
            {
                return;
            }

            CancelSubscribes();

            _disposed = true;
        }

        public override void CancelSubscribes()
        {

        }

        public void IncrementCount(int fileSize)
        {
            _count++;
            // The int size is added to a long, so totals can exceed int range.
            _totalSize += fileSize;
        }
    }
}
