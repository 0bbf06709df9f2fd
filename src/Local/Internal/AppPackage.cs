/*
 * Holds the locally known metadata of one app package, copied from an AppRecord. The constructor
 * fixes the package name as the package's identity. SetData later refreshes the other
 * record-backed fields from a newer record for the same package, using private setters that assign
 * only when the value differs. IsFileReady checks the stored path against the file system on every
 * read.
 */
using System;
using System.IO;

namespace Elvidor.Local.Internal {
    public class AppPackage : IAppPackage {

        private string _packageName;
        private string _displayName;
        private int _versionCode;
        private int _fileSize;
        private string _filePath;
        private string _fileUrl;
        private byte[] _iconData;
        private string _iconUrl;

        /// <summary>
        /// There is no setter, so only the constructor assigns this, and SetData cannot change
        /// which package an instance describes.
        /// </summary>
        public string PackageName {
            get { return _packageName; }
        }

        public string DisplayName {
            get { return _displayName; }
            private set {
                if (value != _displayName) {
                    _displayName = value;
                }
            }
        }

        public int VersionCode {
            get { return _versionCode; }
            private set {
                if (value != _versionCode) {
                    _versionCode = value;
                }
            }
        }

        public int FileSize {
            get { return _fileSize; }
            private set {
                if (value != _fileSize) {
                    _fileSize = value;
                }
            }
        }

        public string FilePath {
            get { return _filePath; }
            private set {
                if (value != _filePath) {
                    _filePath = value;
                }
            }
        }

        public string FileUrl {
            get { return _fileUrl; }
            private set {
                if (value != _fileUrl) {
                    _fileUrl = value;
                }
            }
        }

        public byte[] IconData {
            get { return _iconData; }
            // The inequality compares array references, so a new array with identical bytes still
            // replaces the stored one.
            private set {
                if (value != _iconData) {
                    _iconData = value;
                }
            }
        }

        /// <summary>
        /// This is the only public setter. Neither the constructor nor SetData touches it, so it
        /// stays null until a caller assigns it.
        /// </summary>
        public string IconUrl {
            get { return _iconUrl; }
            set {
                if (value != _iconUrl) {
                    _iconUrl = value;
                }
            }
        }

        /// <summary>
        /// The result is not cached. A file deleted or created between calls changes the answer,
        /// and a null or empty path yields false without touching the disk.
        /// </summary>
        public bool IsFileReady {
            get {
                lock (this) {
                    return (FilePath != null && FilePath != "" && File.Exists(FilePath));
                }
            }
        }

        /// <summary>
        /// Every field besides the package name is copied unchecked, so nulls or zeros in the
        /// record carry over.
        /// </summary>
        public AppPackage(AppRecord record) {
            if (record.PackageName == null) {
                throw new ArgumentNullException("ApplicationRecord record is null.");
            }
            _packageName = record.PackageName;
            _displayName = record.AppName;
            _versionCode = record.VersionCode;
            _fileSize = record.FileSize;
            _iconData = record.LogoIcon;
            _filePath = record.FilePath;
            _fileUrl = record.AppUrl;
        }

        /// <summary>
        /// The throw happens before any assignment, so a record for another package leaves this
        /// instance unchanged. IconUrl is not refreshed here.
        /// </summary>
        public void SetData(AppRecord record) {
            if (record.PackageName != PackageName) {
                throw new ArgumentNullException("ApplicationRecord record is null.");
            }
            DisplayName = record.AppName;
            VersionCode = record.VersionCode;
            FileSize = record.FileSize;
            IconData = record.LogoIcon;
            FilePath = record.FilePath;
            FileUrl = record.AppUrl;
        }

    }
}
