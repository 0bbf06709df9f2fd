/*
 * Removes every occurrence of each character that System.IO reports as invalid in a path or in a
 * file name.
 */
using System;
using System.IO;
using System.Linq;

namespace Elvidor.Helper
{
    public static class PathHelper
    {
        /// <summary>
        /// Extension method; a null path throws when Contains is called.
        /// </summary>
        public static string RemoveInvalidPathChars(this string path)
        {
            char[] chr = Path.GetInvalidPathChars();
            for (int i = 0; i < chr.Length; i++)
            {
                if (path.Contains(chr[i]))
                {
                    path = path.Replace(chr[i].ToString(), string.Empty);
                }
            }
            return path;
        }

        /// <summary>
        /// The file-name set on Windows also contains the separators and ':', so a full path
        /// collapses into one name, e.g. "a\b.txt" becomes "ab.txt".
        /// </summary>
        public static string RemoveInvaliFileNameChars(string path)
        {
            char[] chr = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chr.Length; i++)
            {
                if (path.Contains(chr[i]))
                {
                    path = path.Replace(chr[i].ToString(), string.Empty);
                }
            }
            return path;
        }
       
    }
}
