/*
 * Model for one garbage scan: five GarbageColumnInfo columns (CacheFiles, GarbageFiles,
 * MemoryFiles, UninstallRemainFiles, InstalledApks) each carry a size and a check state. The total
 * volume is derived from their sizes on each read. Change notifications go through
 * ModelBase.RaisePropertyChanged, and Restore returns every column and counter to zero.
 */
using Elvidor.Business;
using System.Windows.Threading;

namespace Elvidor.GarbageClean.Internal
{
    public class GarbageInfo : ModelBase
    {
        private bool _isSuccess;
        private double _cleanedFiles;
        private double _totolGarbageVolume;

        GarbageColumnInfo _cacheFiles = new GarbageColumnInfo();
        public GarbageColumnInfo CacheFiles
        {
            get
            {
                return _cacheFiles;
            }
        }
        GarbageColumnInfo _garbageFiles = new GarbageColumnInfo();
        public GarbageColumnInfo GarbageFiles
        {
            get
            {
                return _garbageFiles;
            }
        }
        GarbageColumnInfo _memoryFiles = new GarbageColumnInfo();

        public GarbageColumnInfo MemoryFiles
        {
            get
            {
                return _memoryFiles;
            }
        }
        GarbageColumnInfo _uninstallRemainFiles = new GarbageColumnInfo();
        public GarbageColumnInfo UninstallRemainFiles
        {
            get
            {
                return _uninstallRemainFiles;
            }
        }
        GarbageColumnInfo _installedApks = new GarbageColumnInfo();
        public GarbageColumnInfo InstalledApks
        {
            get
            {
                return _installedApks;
            }
        }

        string _errorMsg = string.Empty;
        public double TotolGarbageVolume
        {
            get
            {
                // The total is summed from the five columns on each read; for example, 10 + 20 + 0
                // + 5 + 15 = 50.
                return this._cacheFiles.FileSize + this._garbageFiles.FileSize + this._memoryFiles.FileSize + this._uninstallRemainFiles.FileSize + this._installedApks.FileSize;
            }
            set
            {
                // Setting any value raises TotolGarbageVolume, which makes bound views re-read the
                // summed getter; Restore relies on this after zeroing the columns.
                this._totolGarbageVolume = value;
                this.RaisePropertyChanged("TotolGarbageVolume");
            }
        }

        /// <summary>
        /// IsSuccess and ErrorMsg raise no change notification, so bound views see new values only
        /// when they read again.
        /// </summary>
        public bool IsSuccess
        {
            get
            {
                return _isSuccess;
            }
            set
            {
                _isSuccess = value;
            }
        }

        public string ErrorMsg
        {
            get
            {
                return _errorMsg;
            }
            set
            {
                _errorMsg = value;
            }
        }
        public double CleanedFiles
        {
            get
            {
                return this._cleanedFiles;
            }
            set
            {
                this._cleanedFiles = value;
                this.RaisePropertyChanged("CleanedFiles");
            }
        }

        public void Restore()
        {
            this.CacheFiles.Restore();
            this.GarbageFiles.Restore();
            this.MemoryFiles.Restore();
            this.UninstallRemainFiles.Restore();
            this.InstalledApks.Restore();
            // The columns are reset first, so the TotolGarbageVolume notification on the next line
            // makes views re-read a sum of zero.
            this.CleanedFiles = 0;
            this.TotolGarbageVolume = 0;
        }
    }
    /// <summary>
    /// One column of the scan, holding its size in FileSize and its progress in GargageColumnState;
    /// both raise change notifications.
    /// </summary>
    public class GarbageColumnInfo : ModelBase
    {
        private double _fileSize;
        private GarbageColumnState _gargageColumnState;

        public double FileSize
        {
            get
            {
                return this._fileSize;
            }
            set
            {
                this._fileSize = value;
                this.RaisePropertyChanged("FileSize");
            }
        }

        public GarbageColumnState GargageColumnState
        {
            get
            {
                return this._gargageColumnState;
            }
            set
            {
                this._gargageColumnState = value;
                this.RaisePropertyChanged("GargageColumnState");
            }
        }
        /// <summary>
        /// Resets the size to 0 and the state to NotStartCheck, and each setter raises its own
        /// notification.
        /// </summary>
        public void Restore()
        {
            this.FileSize = 0;
            this.GargageColumnState = GarbageColumnState.NotStartCheck;
        }
    }
}
