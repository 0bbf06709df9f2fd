/*
 * Describes one update patch from an OTA query: name without extension, download URL, size in
 * bytes, MD5 and an optional local file path.
 */
using System;
using System.IO;

namespace Elvidor.SystemUpdate
{
    public class PatchModel
    {
        public String Name
        {
            get;
            set;
        }

        public String Url
        {
            get;
            set;
        }
        public Int64 Size
        {
            get;
            set;
        }
        public String Md5
        {
            get;
            set;
        }

        public String Path
        {
            get;
            set;
        }

        /// <summary>
        /// True only when Path is non-empty and names an existing file.
        /// </summary>
        public Boolean IsFileReady()
        {
            if (String.IsNullOrEmpty(this.Path))
                return false;

            if (File.Exists(this.Path))
                return true;

            return false;
        }

    }


}
