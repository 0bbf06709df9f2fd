/*
 * Models one entry on the phone's file system, built from a single line of an ls -l style listing
 * and bound to the UI through change notifications. ParserListResultLine splits the line into
 * mode, owner, group, size or device numbers, date, time and name, and the constructor fills the
 * read-only properties from those parts. FullName joins the names along the parent chain with
 * slashes, and Selected drives AllowDrop for drag and drop.
 */
using System;
using System.Windows.Media;
using Elvidor.Business;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// Represents a file/folder item
    /// </summary>
    public class FileItem : ModelBase
    {
        private bool _isSelected;
        public bool IsDirectory
        {
            get;
            private set;
        }
        public String Owner
        {
            get;
            private set;
        }
        public String Group
        {
            get;
            private set;
        }

        /// <summary>
        /// 文件类型
        /// </summary>
        private String _fileType;
        public  String FileType
        {
            get { return _fileType; }
            set
            {
                if (value != this._fileType)
                {
                    this._fileType = value;
                    this.RaisePropertyChanged("FileType");
                }
            }
        }

        /// <summary>
        /// 文件Image
        /// </summary>
        private ImageSource _fileImageSource;
        /// <summary>
        /// Returns DefaultTaskIcon until an image has been set. FileSmallImage follows the same
        /// rule.
        /// </summary>
        public ImageSource FileImage
        {
            get
            {
                if (_fileImageSource != null)
                {
                    return _fileImageSource;
                }
                return Elvidor.ResourceConsts.DefaultTaskIcon;
                
            }
            set
            {
                if (value != this._fileImageSource)
                {
                    this._fileImageSource = value;
                    this.RaisePropertyChanged("FileImage");
                }
            }
        }

        /// <summary>
        /// 小图标
        /// </summary>
        private ImageSource _fileSmallImageSource;
        public ImageSource FileSmallImage
        {
            get
            {
                if (_fileSmallImageSource != null)
                {
                    return _fileSmallImageSource;
                }
                return Elvidor.ResourceConsts.DefaultTaskIcon;

            }
            set
            {
                if (value != this._fileSmallImageSource)
                {
                    this._fileSmallImageSource = value;
                    this.RaisePropertyChanged("FileSmallImage");
                }
            }
        }

        private String _fileName = "";
        public String Name
        {
            get { return this._fileName; }
            set
            {
                if (value != this._fileName)
                {
                    this._fileName = value;
                    this.RaisePropertyChanged("Name");
                }
            }
        }
        public DateTime LastModified
        {
            get;
            private set;
        }
        public long FileSize
        {
            get;
            private set;
        }
        /// <summary>
        /// Built on every read by walking up the Parent chain, and an item with no parent returns
        /// its bare Name. Example: a root named "sdcard" with child "a" and grandchild "b.txt"
        /// gives "sdcard/a/b.txt" for the grandchild.
        /// </summary>
        public String FullName
        {
            get
            {
                if (this.Parent == null)
                {
                    return this.Name;
                }
                else
                {
                    return this.Parent.FullName + "/" + this.Name;
                }
            }
        }
        public FileItem Parent
        {
            get;
            private set;
        }
        public bool Selected
        {
            get { return this._isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    this.RaisePropertyChanged("Selected");
                    // AllowDrop is derived from Selected, so a change to it is raised as well for
                    // bindings to refresh.
                    this.RaisePropertyChanged("AllowDrop");
                }
            }
        }
        /// <summary>
        /// Only directories that are not selected report true.
        /// </summary>
        public bool AllowDrop
        {
            get
            {
                return !this.Selected && this.IsDirectory;
            }
        }
        public FileItem(FileItem parent, bool isDirectory, String owner, String group, String name, DateTime lastModified, long size)
        {
            this.Parent = parent;
            this.IsDirectory = isDirectory;
            this.Owner = owner;
            this.Group = group;
            this.Name = name;
            this.LastModified = lastModified;
            this.FileSize = size;

            // The field already defaults to false, so this raises no change event. FileType is set
            // from IsDirectory as a display label.
            this.Selected = false;
            if (this.IsDirectory)
            {
                this.FileType = "文件夹";
            }
            else
            {
                this.FileType = "文件";
            }
        }
        /// <summary>
        /// Parses one listing line and throws InvalidOperationException when a field is missing.
        /// The first character of the 10-character mode field decides the type: '-' is a file with
        /// a size, 'c' or 'b' is a device whose two number fields are skipped, and every other
        /// type, including 'l', becomes a directory with size 0. Example: "-rw-r--r-- root root
        /// 1024 &lt;date&gt; &lt;time&gt; a.txt" yields a file with owner root, group root, 1024
        /// bytes, named a.txt.
        /// </summary>
        public static FileItem ParserListResultLine(FileItem parent, String line)
        {
            if (line.Length < 10)//表示rwx的小写字母的3*3个字母加上文件属性。
            {
                throw new InvalidOperationException("Invalide ls result line for rwx token: " + line);
            }
            string rwx = line.Substring(0, 10);
            bool isFile = rwx[0] == '-';//因为前10个字母与文件属性有关。
            bool isDevice = rwx[0] == 'c' || rwx[0] == 'b';

            // Each step drops the consumed part, trims it, and cuts the next token at the
            // following space, so runs of spaces between columns are tolerated.
            line = line.Substring(10).Trim();
            int spaceIndex = line.IndexOf(' ');
            if (spaceIndex == -1)
            {
                throw new InvalidOperationException("Invalide ls result line for owner token: " + line);
            }
            string owner = line.Substring(0, spaceIndex);

            line = line.Substring(spaceIndex).Trim();
            spaceIndex = line.IndexOf(' ');
            if (spaceIndex == -1)
            {
                throw new InvalidOperationException("Invalide ls result line for group token: " + line);
            }
            string group = line.Substring(0, spaceIndex);

            long size = 0;
            if (isFile)
            {
                line = line.Substring(spaceIndex).Trim();
                spaceIndex = line.IndexOf(' ');
                if (spaceIndex == -1)
                {
                    throw new InvalidOperationException("Invalide ls result line for size token: " + line);
                }
                string sizeToken = line.Substring(0, spaceIndex);
                // Convert.ToInt64 throws FormatException on a non-numeric token, and that
                // exception is not turned into an InvalidOperationException.
                size = Convert.ToInt64(sizeToken);
            }
            else if (isDevice)
            {
                // Two more tokens, the major and minor numbers, are consumed here. This leaves
                // spaceIndex after the second one, so the date step below starts at the right
                // column.
                for (int i = 0; i < 2; i++)
                {
                    line = line.Substring(spaceIndex).Trim();
                    spaceIndex = line.IndexOf(' ');
                    if (spaceIndex == -1)
                    {
                        throw new InvalidOperationException("Invalide ls result line for device token: " + line);
                    }
                }
            }

            line = line.Substring(spaceIndex).Trim();
            spaceIndex = line.IndexOf(' ');
            if (spaceIndex == -1)
            {
                throw new InvalidOperationException("Invalide ls result line for date token: " + line);
            }
            string dateToken = line.Substring(0, spaceIndex);

            line = line.Substring(spaceIndex).Trim();
            spaceIndex = line.IndexOf(' ');
            if (spaceIndex == -1)
            {
                throw new InvalidOperationException("Invalide ls result line for time token: " + line);
            }
            string timeToken = line.Substring(0, spaceIndex);
            // The time token is expected to hold hours and minutes, so ":00" supplies the seconds.
            // Convert.ToDateTime parses with the current culture and throws FormatException if the
            // text does not fit.
            DateTime lastModified = Convert.ToDateTime(dateToken + " " + timeToken + ":00");

            // The rest of the line, trimmed, is the name, so spaces inside names are kept.
            line = line.Substring(spaceIndex).Trim();
            if (line == "")
            {
                throw new InvalidOperationException("Invalide ls result line for name token: " + line);
            }

            String name = line;
            // For symbolic links the " -> target" part is dropped and only the link name is kept.
            if (rwx[0] == 'l')
            {
                int arrowIndex = name.IndexOf(" -> ");
                if (arrowIndex != -1)
                {
                    name = name.Substring(0, arrowIndex);
                }
            }
            if (isFile || isDevice)
            {
                return new FileItem(parent, false, owner, group, name, lastModified, size);
            }
            else
            {
                return new FileItem(parent, true, owner, group, name, lastModified, 0);
            }
        }

        #region IDisposable 成员

        protected override void Dispose(bool disposing)
        {
        }

        public override void CancelSubscribes()
        {
        }

        #endregion
    }
}
