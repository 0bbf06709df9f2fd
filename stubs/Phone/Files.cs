// 替代：手机的文件系统，以及服务应用的文件模块（ModuleDef.FILE_SYSTEM：状态、导出、导入、删除、移动、复制、建目录）和读文件（50/20）。
// SD 卡（/sdcard、/mnt/sdcard、/storage/sdcard0、/storage/emulated/0）在 DataFolder/sdcard，其余的路径在 DataFolder/root。
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Elvidor.Phone.Internal;

namespace Elvidor.Stubs
{
    public partial class PhoneStandIn
    {
        private const long kDirectory = 16;
        private const long kFile = 32;
        private const long kReadable = 0x40;

        private static readonly string[] s_sdCardRoots = { "/sdcard", "/mnt/sdcard", "/storage/sdcard0", "/storage/emulated/0" };

        /// <summary>
        /// 手机上的路径对应的本地路径；出了手机的范围（..）时为 null。
        /// </summary>
        public string MapPath(string phonePath)
        {
            if (string.IsNullOrEmpty(phonePath) || phonePath[0] != '/')
                return null;
            string path = phonePath.TrimEnd('/');
            string root = Path.Combine(DataFolder, "root");
            foreach (string sdcard in s_sdCardRoots.Concat(new[] { Data.SdCardPath }))
            {
                if (path == sdcard || path.StartsWith(sdcard + "/"))
                {
                    root = SdCardFolder;
                    path = path.Substring(sdcard.Length);
                    break;
                }
            }
            string local = Path.GetFullPath(root + path);
            return local == root || local.StartsWith(root + Path.DirectorySeparatorChar) ? local : null;
        }

        public static long SizeOf(string local)
        {
            if (File.Exists(local))
                return new FileInfo(local).Length;
            if (!System.IO.Directory.Exists(local))
                return 0;
            return new DirectoryInfo(local).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        /// <summary>
        /// 本地路径所在存储（SD 卡或手机内存）的剩余空间：容量减去已用。
        /// </summary>
        internal long FreeSpace(string local)
        {
            if (local.StartsWith(SdCardFolder))
                return Data.SdCardCapacity - SizeOf(SdCardFolder);
            return Data.MemoryCapacity - SizeOf(Path.Combine(DataFolder, "root"));
        }

        // SD 卡上的初始文件（已有的不覆盖，上次写进去的留着）和手机的系统目录
        private void SeedFiles()
        {
            foreach (string dir in new[] { "/data/local/tmp", "/data/app", "/system/app" })
                System.IO.Directory.CreateDirectory(MapPath(dir));
            System.IO.Directory.CreateDirectory(SdCardFolder);
            foreach (SeedFile file in Data.Files)
            {
                string local = MapPath("/sdcard/" + file.Path);
                if (local == null || File.Exists(local))
                    continue;
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(local));
                if (file.Text != null)
                    File.WriteAllText(local, file.Text);
                else if (file.Png != null)
                {
                    string[] size = file.Png.Split('x');
                    File.WriteAllBytes(local, PlainPng(int.Parse(size[0]), int.Parse(size[1]), Convert.ToInt32(file.Color, 16)));
                }
                else
                    File.WriteAllBytes(local, Enumerable.Range(0, file.Size).Select(i => (byte)(i * 7)).ToArray());
            }
            foreach (PhoneApp app in Data.Apps)
            {
                if (app.ApkPath == null)
                    app.ApkPath = (app.System ? "/system/app/" : app.SdCard ? "/mnt/asec/" : "/data/app/") + app.Package + "-1.apk";
                string apk = MapPath(app.ApkPath);
                if (!File.Exists(apk))
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(apk));
                    File.WriteAllText(apk, Badging(app));
                }
            }
        }

        /// <summary>
        /// 一张 width x height 的纯色 PNG（rgb 如 0x3366CC）。
        /// </summary>
        public static byte[] PlainPng(int width, int height, int rgb)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);  // 行的过滤方式：无
                for (int x = 0; x < width; x++)
                {
                    raw.WriteByte((byte)(rgb >> 16));
                    raw.WriteByte((byte)(rgb >> 8));
                    raw.WriteByte((byte)rgb);
                }
            }
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionMode.Compress, true))
                raw.WriteTo(deflate);
            WriteBigEndian(zlib, Adler32(raw.ToArray()));

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBigEndian(ihdr, (uint)width);
            WriteBigEndian(ihdr, (uint)height);
            ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);  // 8 位 RGB
            WriteChunk(png, "IHDR", ihdr.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            WriteBigEndian(png, (uint)data.Length);
            png.Write(typeAndData, 0, typeAndData.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typeAndData)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteBigEndian(png, ~crc);
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return b << 16 | a;
        }

        private static void WriteBigEndian(Stream stream, uint value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        // 文件记录（FileRec）：路径、长度、时间、类型、附加
        private static void ReadFileRecord(ProtocalStream ps, out string path, out long size, out long type)
        {
            path = ps.ReadString();
            size = ps.ReadLong();
            ps.ReadLong();  // 时间
            type = ps.ReadLong();
            ps.ReadString();
        }

        [Command(1, 1)]
        private static void FileState(Request r)
        {
            string path, local;
            long size, type;
            ReadFileRecord(r.Payload, out path, out size, out type);
            local = r.Phone.MapPath(path);
            bool exists = local != null && (File.Exists(local) || System.IO.Directory.Exists(local));
            r.Reply(1, ps =>
            {
                ps.WriteString(exists ? path : "");
                ps.WriteLong(exists ? SizeOf(local) : 0);
                ps.WriteDateTime(exists ? File.GetLastWriteTime(local) : DateTime.Now);
                ps.WriteLong(!exists ? 0 : System.IO.Directory.Exists(local) ? kDirectory : kFile | kReadable);
                ps.WriteString(null);
            });
        }

        // 导出：文件记录，然后是文件的全部字节
        [Command(1, 84)]
        private static void PullFile(Request r)
        {
            string path = r.Payload.ReadString();
            string local = r.Phone.MapPath(path);
            bool exists = local != null && File.Exists(local);
            byte[] content = exists ? File.ReadAllBytes(local) : new byte[0];
            r.Reply(1, ps =>
            {
                ps.WriteString(exists ? path : "");
                ps.WriteLong(content.Length);
                ps.WriteDateTime(exists ? File.GetLastWriteTime(local) : DateTime.Now);
                ps.WriteLong(exists ? kFile | kReadable : 0);
                ps.WriteString(null);
            });
            r.WriteRaw(content);
        }

        // 导入：回复路径，然后电脑发来 size 个字节并关闭连接
        [Command((int)ModuleDef.FILE_SYSTEM, (int)Protocal_FileSystem.REQ_FS_PUT)]
        private static void PutFile(Request r)
        {
            string path, local;
            long size, type;
            ReadFileRecord(r.Payload, out path, out size, out type);
            local = r.Phone.MapPath(path);
            if (local == null || !System.IO.Directory.Exists(Path.GetDirectoryName(local)) || size > r.Phone.FreeSpace(local))
            {
                r.Reply(1, ps => ps.WriteString(""));
                return;
            }
            r.Reply(1, ps => ps.WriteString(path));
            string partial = local + ".part";
            using (FileStream file = File.Create(partial))
            {
                byte[] buffer = new byte[65536];
                for (long left = size; left > 0;)
                {
                    int n = r.Stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (n <= 0)
                        throw new EndOfStreamException();
                    file.Write(buffer, 0, n);
                    left -= n;
                }
            }
            if (File.Exists(local))
                File.Delete(local);
            File.Move(partial, local);
        }

        [Command((int)ModuleDef.FILE_SYSTEM, (int)Protocal_FileSystem.REQ_FS_DELETE)]
        private static void DeleteFile(Request r)
        {
            string path;
            long size, type;
            ReadFileRecord(r.Payload, out path, out size, out type);
            string result = r.Phone.Remove(path, type == kDirectory);
            r.Reply(1, ps => ps.WriteString(result == "" ? path : ""));
        }

        [Command((int)ModuleDef.FILE_SYSTEM, (int)Protocal_FileSystem.REQ_FS_MOVE)]
        private static void MoveFile(Request r)
        {
            string from, to;
            long size, type;
            ReadFileRecord(r.Payload, out from, out size, out type);
            ReadFileRecord(r.Payload, out to, out size, out type);
            string result = r.Phone.Move(from, to);
            r.Reply(1, ps => ps.WriteString(result == "" ? to : ""));
        }

        [Command((int)ModuleDef.FILE_SYSTEM, (int)Protocal_FileSystem.REQ_FS_MKDIR)]
        private static void MakeDirectory(Request r)
        {
            string path, local;
            long size, type;
            ReadFileRecord(r.Payload, out path, out size, out type);
            local = r.Phone.MapPath(path);
            bool made = local != null && System.IO.Directory.Exists(Path.GetDirectoryName(local)) && !File.Exists(local);
            if (made && type == kDirectory)
                System.IO.Directory.CreateDirectory(local);
            else if (made && !System.IO.Directory.Exists(local))
                File.WriteAllBytes(local, new byte[0]);
            r.Reply(1, ps => ps.WriteString(made ? path : ""));
        }

        // 复制：先回 {目标, 0, 2 继续等}，每复制完一个文件回一次已复制的字节数，最后 {目标, 总数, 1 完成}；
        // 3 = 空间不足，4 = 参数无效
        [Command((int)ModuleDef.FILE_SYSTEM, (int)Protocal_FileSystem.REQ_FS_COPY)]
        private static void CopyFile(Request r)
        {
            string from = r.Payload.ReadString(), to = r.Payload.ReadString();
            string source = r.Phone.MapPath(from), target = r.Phone.MapPath(to);
            Action<long, byte> state = (copied, status) => r.Reply(1, ps =>
            {
                ps.WriteString(to);
                ps.WriteLong(copied);
                ps.WriteByte(status);
            });
            if (source == null || target == null || (!File.Exists(source) && !System.IO.Directory.Exists(source)))
            {
                state(0, 4);
                return;
            }
            state(0, 2);
            if (SizeOf(source) > r.Phone.FreeSpace(target))
            {
                state(0, 3);
                return;
            }
            long done = 0;
            foreach (string file in File.Exists(source) ? new[] { source } : System.IO.Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = target + file.Substring(source.Length);
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
                done += new FileInfo(file).Length;
                state(done, 2);
            }
            if (System.IO.Directory.Exists(source))
                CopyEntry(source, target);  // 空目录
            state(done, 1);
        }

        [Command(50, 20)]
        private static void ReadFile(Request r)
        {
            string local = r.Phone.MapPath(r.Payload.ReadString());
            if (local == null || !File.Exists(local))
            {
                r.Reply(0);
                return;
            }
            byte[] content = File.ReadAllBytes(local);
            r.Reply(1, ps => ps.WriteBuffer(content));
        }
    }
}
