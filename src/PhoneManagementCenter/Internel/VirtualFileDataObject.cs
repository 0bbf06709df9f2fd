using System;
using System.IO;
using System.Text;
using System.Windows;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// 拖出到资源管理器的“虚拟文件”：只有文件描述（FileGroupDescriptorW）和内容（FileContents），没有电脑上的路径，
    /// 因此拖回本程序的列表时取不到 FileDrop
    /// </summary>
    public class VirtualFileDataObject
    {
        private const int FD_FILESIZE = 0x40;
        private const int FD_PROGRESSUI = 0x4000;
        private const int MAX_PATH = 260;

        private readonly DataObject _dataObject = new DataObject();

        public class FileDescriptor
        {
            public string Name { get; set; }

            /// <summary>
            /// 把文件内容写入给定的流
            /// </summary>
            public Action<Stream> StreamContents { get; set; }
        }

        /// <summary>
        /// 设置拖放的文件（资源管理器按序号0读取内容，所以内容取第一个文件）
        /// </summary>
        public void SetData(FileDescriptor[] fileDescriptors)
        {
            MemoryStream descriptor = new MemoryStream();
            MemoryStream contents = null;
            using (BinaryWriter writer = new BinaryWriter(descriptor, Encoding.Unicode, true))
            {
                writer.Write(fileDescriptors.Length);
                foreach (FileDescriptor file in fileDescriptors)
                {
                    MemoryStream content = new MemoryStream();
                    if (null != file.StreamContents)
                    {
                        file.StreamContents(content);
                    }
                    content.Position = 0;
                    if (null == contents)
                    {
                        contents = content;
                    }

                    // FILEDESCRIPTORW: dwFlags, clsid, sizel, pointl, dwFileAttributes, 三个时间, 大小, cFileName[MAX_PATH]
                    writer.Write(FD_FILESIZE | FD_PROGRESSUI);
                    writer.Write(new byte[16 + 8 + 8]);
                    writer.Write((int)FileAttributes.Normal);
                    writer.Write(new byte[8 * 3]);
                    writer.Write((int)(content.Length >> 32));
                    writer.Write((int)(content.Length & 0xFFFFFFFF));
                    char[] name = new char[MAX_PATH];
                    file.Name.CopyTo(0, name, 0, Math.Min(file.Name.Length, MAX_PATH - 1));
                    writer.Write(name);
                }
            }
            descriptor.Position = 0;

            _dataObject.SetData("FileGroupDescriptorW", descriptor);
            _dataObject.SetData("FileContents", contents ?? new MemoryStream());
        }

        public static DragDropEffects DoDragDrop(DependencyObject dragSource, VirtualFileDataObject dataObject, DragDropEffects allowedEffects)
        {
            return DragDrop.DoDragDrop(dragSource, dataObject._dataObject, allowedEffects);
        }
    }
}
