/*
 * Turns the "Shell IDList Array" payload of a shell drag-and-drop into file system paths. The
 * constructor copies the payload into unmanaged memory and reads its header: an item count, then
 * one offset for the parent folder's ID list, then one offset per item. The parent resolves to
 * ParentPath, and each item is combined with the parent and resolved into the list that
 * GetItemEnumerator returns. Offsets are checked against the buffer first; an invalid item offset
 * skips that item, and an invalid header leaves the list empty.
 */
namespace Elvidor.PhoneManagementCenter.Internel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text;
    using System.Windows;

    public class GetShellIDListHelper
    {
        private string _parentPath;
        private List<string> _subPaths;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);
        [DllImport("shell32.dll")]
        private static extern IntPtr ILCombine(IntPtr pidl1, IntPtr pidl2);

        [DllImport("shell32.dll")]
        private static extern void ILFree(IntPtr pidl);

        public GetShellIDListHelper(DragEventArgs e)
        {
            string type = "Shell IDList Array";
            this._subPaths = new List<string>();
            if (e.Data.GetDataPresent(type))
            {
                MemoryStream data = (MemoryStream)e.Data.GetData(type);
                var streamBytes = data.ToArray();
                IntPtr destination = Marshal.AllocHGlobal(streamBytes.Length);
                try
                {
                    Marshal.Copy(streamBytes, 0, destination, streamBytes.Length);
                    // Fewer than 8 bytes cannot hold both the count and the parent offset.
                    if (streamBytes.Length < 8)
                    {
                        return;
                    }
                    // Reading the count as unsigned means a negative value becomes a large count,
                    // which the next check rejects.
                    long itemCount = (uint)Marshal.ReadInt32(destination);
                    // Each child offset takes 4 bytes after the 8-byte header; for example, a
                    // 24-byte buffer allows at most 4 items.
                    if (itemCount > (streamBytes.Length - 8) / 4)
                    {
                        return;
                    }
                    int index = 4;
                    int parentOffset = Marshal.ReadInt32(destination, index);
                    if (!IsIdListInBounds(streamBytes, parentOffset))
                    {
                        return;
                    }
                    IntPtr parentPidl = new IntPtr(destination.ToInt64() + parentOffset);
                    StringBuilder pszPath = new StringBuilder(260);
                    SHGetPathFromIDList(parentPidl, pszPath);
                    this._parentPath = pszPath.ToString();
                    // The i-th item's offset sits at byte 4 + 4*i, after the parent's offset at
                    // byte 4.
                    for (long i = 1; i <= itemCount; i++)
                    {
                        index += 4;
                        int childOffset = Marshal.ReadInt32(destination, index);
                        if (!IsIdListInBounds(streamBytes, childOffset))
                        {
                            continue;
                        }
                        IntPtr childPidl = new IntPtr(destination.ToInt64() + childOffset);
                        // ILCombine allocates a new ID list, which is freed after its path has
                        // been read.
                        IntPtr pidl = ILCombine(parentPidl, childPidl);
                        SHGetPathFromIDList(pidl, pszPath);
                        this._subPaths.Add(pszPath.ToString());
                        ILFree(pidl);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(destination);
                }
            }
        }

        /// <summary>
        /// Walks the ID list entries from offset, where each entry starts with a 2-byte size and a
        /// size of 0 ends the list. It is true only if that terminator lies inside the buffer. For
        /// example, offset 12 with a 10-byte entry needs the zero size at bytes 22–23, so the
        /// buffer must be at least 24 bytes.
        /// </summary>
        private static bool IsIdListInBounds(byte[] bytes, int offset)
        {
            if (offset < 0)
            {
                return false;
            }
            long pos = offset;
            while (pos + 2 <= bytes.Length)
            {
                int cb = BitConverter.ToUInt16(bytes, (int)pos);
                if (cb == 0)
                {
                    return true;
                }
                pos += cb;
            }
            return false;
        }

        /// <summary>
        /// Yields the collected item paths; there are none when the payload was absent or failed
        /// the header checks.
        /// </summary>
        public IEnumerator<string> GetItemEnumerator()
        {
            return this._subPaths.GetEnumerator();
        }

        public string ParentPath
        {
            get
            {
                return this._parentPath;
            }
        }
    }
}
