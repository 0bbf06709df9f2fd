/*
 * Holds the shared description of one phone file: its id, phone-side path, local copy path, name,
 * size, type and operation status. Only the size raises change notification. Music and video
 * entries derive from it and fill these fields through their own constructors.
 */
namespace Elvidor.Phone
{
    using System.IO;
    using Elvidor.Business;

    public class BasePhoneFile : EntityModelBase
    {
        private long _id;

        /// <summary>
        /// file size .Unit: byte(s)
        /// </summary>
        /// <value></value>
        public long FileSize
        {
            get
            {
                return _fileSize;
            }

            set
            {
                _fileSize = value;
                // Only FileSize notifies listeners. The other properties change silently, so
                // bindings to them do not refresh after they are assigned.
                this.RaisePropertyChanged("FileSize");
            }
        }

        private long _fileSize;
        private string _filePath;
        private string _filePathInlocal;
        private string _fileName;
        private OperateStatus _operateStatus;
        /// <summary>
        /// New entries count as FileType.Other until a caller assigns a type.
        /// </summary>
        private FileType _filetype = FileType.Other;

        public FileType Filetype
        {
            get { return _filetype; }
            set { _filetype = value; }
        }

        public long Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// absolute file path in sd card
        /// </summary>
        /// <value></value>
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public OperateStatus OperateStatus
        {
            get { return _operateStatus; }
            set { _operateStatus = value; }
        }

        public string FilePathInlocal
        {
            get { return _filePathInlocal; }
            set { _filePathInlocal = value; }
        }

        public BasePhoneFile()
        {
        }

        /// <summary>
        /// Derives FileName from the local path, so C:\music\a.mp3 gives a.mp3. FilePath stays
        /// unset.
        /// </summary>
        public BasePhoneFile(string filePathInLocal)
        {
            this.FilePathInlocal = filePathInLocal;
            this.FileName = Path.GetFileName(filePathInLocal);
        }
    }
}
