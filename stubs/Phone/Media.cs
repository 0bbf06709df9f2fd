// 替代：手机的媒体库（MediaStore）和服务应用的照片（13）、音乐（14）、视频（15）模块。
// 媒体记录指向 SD 卡上的真实文件：第一次用到时像开机的媒体扫描一样登记 SD 卡上已有的媒体文件（有 .nomedia 的目录和应用的视频目录除外），
// 之后电脑导入（13/2、14/2、15/2）的文件才登记。列表只报文件还在的记录；删除记录同时删除文件。
// 缩略图是真的小 PNG：PNG 照片取其尺寸和颜色缩小，其他文件按内容取一个颜色。
// 微信视频（15/73）和美拍视频（15/80）不在媒体库里，列出各自应用目录下的视频文件。
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using Elvidor.Phone.Internal;

namespace Elvidor.Stubs
{
    public enum MediaKind
    {
        Photo,
        Music,
        Video,
    }

    /// <summary>
    /// 媒体库的一条记录：手机上的路径和登记的时间。
    /// </summary>
    public class MediaRecord
    {
        public long Id;
        public MediaKind Kind;
        public string Path;
        /// <summary>秒，自 1970 UTC</summary>
        public long Added;
    }

    public partial class PhoneData
    {
        /// <summary>媒体库，第一次用到时扫描 SD 卡建立</summary>
        [XmlIgnore] public List<MediaRecord> Media;
        /// <summary>不在媒体库里的文件（微信、美拍视频）按路径给的编号</summary>
        [XmlIgnore] public Dictionary<string, long> FileIds = new Dictionary<string, long>();
    }

    public partial class PhoneStandIn
    {
        private static readonly string[] s_photoExtensions = { ".bmp", ".gif", ".jpg", ".jpeg", ".png" };
        private static readonly string[] s_musicExtensions = { ".mp3", ".wav", ".amr", ".awb", ".ogg", ".wma", ".aac", ".ape", ".flac", ".mac", ".midi" };
        private static readonly string[] s_videoExtensions = { ".mp4", ".3gp", ".m4v", ".wmv", ".asf", ".avi", ".rmvb", ".mkv" };

        private const string WechatVideoFolder = "/sdcard/tencent/MicroMsg";
        private const string MeipaiVideoFolder = "/sdcard/Android/data/com.meitu.meipaimv";
        private const int ThumbSize = 96;

        private static MediaKind? KindOf(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (s_photoExtensions.Contains(extension))
                return MediaKind.Photo;
            if (s_musicExtensions.Contains(extension))
                return MediaKind.Music;
            if (s_videoExtensions.Contains(extension))
                return MediaKind.Video;
            return null;
        }

        /// <summary>
        /// 媒体库（调用者持有 Data 的锁），第一次时扫描 SD 卡。
        /// </summary>
        private List<MediaRecord> MediaStore()
        {
            if (Data.Media == null)
            {
                Data.Media = new List<MediaRecord>();
                Scan(SdCardFolder);
            }
            return Data.Media;
        }

        private void Scan(string folder)
        {
            if (File.Exists(Path.Combine(folder, ".nomedia")) || folder == MapPath(WechatVideoFolder) || folder == MapPath(MeipaiVideoFolder))
                return;
            foreach (string file in System.IO.Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (KindOf(file) != null)
                    Register(Data.SdCardPath + file.Substring(SdCardFolder.Length).Replace(Path.DirectorySeparatorChar, '/'));
            }
            foreach (string sub in System.IO.Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal))
                Scan(sub);
        }

        /// <summary>
        /// 把手机上的媒体文件登记到媒体库；文件不存在或不是媒体文件时为 null，已登记时返回原记录。
        /// </summary>
        private MediaRecord Register(string path)
        {
            string local = MapPath(path);
            MediaKind? kind = path == null ? null : KindOf(path);
            if (local == null || kind == null || !File.Exists(local))
                return null;
            MediaRecord record = Data.Media.Find(m => MapPath(m.Path) == local);
            if (record == null)
            {
                record = new MediaRecord { Id = Data.NewId(), Kind = kind.Value, Path = path, Added = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                Data.Media.Add(record);
            }
            return record;
        }

        /// <summary>
        /// 某类媒体中文件还在的记录；文件已被删除的记录随之去掉。
        /// </summary>
        private List<MediaRecord> Records(MediaKind kind)
        {
            List<MediaRecord> store = MediaStore();
            store.RemoveAll(m => !File.Exists(MapPath(m.Path)));
            return store.FindAll(m => m.Kind == kind);
        }

        /// <summary>
        /// 删除记录和它的文件，返回被删的记录。
        /// </summary>
        private MediaRecord Unregister(long id, MediaKind kind)
        {
            MediaRecord record = Records(kind).Find(m => m.Id == id);
            if (record != null)
            {
                File.Delete(MapPath(record.Path));
                Data.Media.Remove(record);
            }
            return record;
        }

        // PNG 的尺寸（IHDR），不是 PNG 时为 0
        private static void ImageSize(byte[] content, out int width, out int height)
        {
            width = height = 0;
            if (content.Length >= 24 && content[0] == 0x89 && content[1] == (byte)'P')
            {
                width = content[16] << 24 | content[17] << 16 | content[18] << 8 | content[19];
                height = content[20] << 24 | content[21] << 16 | content[22] << 8 | content[23];
            }
        }

        /// <summary>
        /// 文件的缩略图：不超过 96x96 的 PNG。8 位 RGB 的 PNG 取第一个像素的颜色并保持比例，其他文件按内容取颜色。
        /// </summary>
        private static byte[] Thumbnail(string local)
        {
            byte[] content = File.ReadAllBytes(local);
            int width, height;
            ImageSize(content, out width, out height);
            int rgb = content.Aggregate(0x5A5A5A, (h, b) => (h * 31 + b) & 0xFFFFFF);
            if (width > 0 && height > 0 && content[24] == 8 && content[25] == 2)
            {
                rgb = FirstPixel(content) ?? rgb;
                int scale = Math.Max(1, (Math.Max(width, height) + ThumbSize - 1) / ThumbSize);
                return PlainPng(Math.Max(1, width / scale), Math.Max(1, height / scale), rgb);
            }
            return PlainPng(ThumbSize, ThumbSize * 3 / 4, rgb);
        }

        // 8 位 RGB PNG 第一行第一个像素（第一行的过滤方式为 0 时）
        private static int? FirstPixel(byte[] png)
        {
            var idat = new MemoryStream();
            for (int at = 8; at + 12 <= png.Length;)
            {
                int length = png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
                if (png[at + 4] == 'I' && png[at + 5] == 'D' && png[at + 6] == 'A' && png[at + 7] == 'T')
                    idat.Write(png, at + 8, length);
                at += 12 + length;
            }
            if (idat.Length < 3)
                return null;
            idat.Position = 2;  // zlib 头部
            byte[] pixel = new byte[4];
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int done = 0;
                for (int n; done < 4 && (n = inflate.Read(pixel, done, 4 - done)) > 0;)
                    done += n;
                if (done < 4 || pixel[0] != 0)
                    return null;
            }
            return pixel[1] << 16 | pixel[2] << 8 | pixel[3];
        }

        // 照片记录：编号、路径、大小、宽、高、格式、缩略图文件、生成时间（秒）
        private void WritePhoto(ProtocalStream ps, MediaRecord record, bool withThumb)
        {
            string local = MapPath(record.Path);
            byte[] content = File.ReadAllBytes(local);
            int width, height;
            ImageSize(content, out width, out height);
            ps.WriteLong(record.Id);
            ps.WriteString(record.Path);
            ps.WriteLong(content.Length);
            ps.WriteInt(width);
            ps.WriteInt(height);
            ps.WriteByte((byte)Array.IndexOf(s_photoExtensions, Path.GetExtension(local).ToLowerInvariant()));
            ps.WriteString("");
            ps.WriteLong(new DateTimeOffset(File.GetLastWriteTimeUtc(local)).ToUnixTimeSeconds());
            if (withThumb)
                ps.WriteBuffer(Thumbnail(local));
        }

        // 音乐记录：编号、路径、歌手、专辑、大小、封面、时长、格式
        private void WriteMusic(ProtocalStream ps, MediaRecord record)
        {
            string local = MapPath(record.Path);
            ps.WriteLong(record.Id);
            ps.WriteString(record.Path);
            ps.WriteString("<unknown>");
            ps.WriteString(Path.GetFileName(Path.GetDirectoryName(local)));
            ps.WriteLong(new FileInfo(local).Length);
            ps.WriteBuffer(null);
            ps.WriteInt(0);
            ps.WriteByte((byte)Array.IndexOf(s_musicExtensions, Path.GetExtension(local).ToLowerInvariant()));
        }

        // 视频记录：编号、路径、大小、宽、高、时长、格式、缩略图（列表里不带）
        private void WriteVideo(ProtocalStream ps, long id, string path, bool withThumb)
        {
            string local = MapPath(path);
            ps.WriteLong(id);
            ps.WriteString(path);
            ps.WriteLong(new FileInfo(local).Length);
            ps.WriteInt(0);
            ps.WriteInt(0);
            ps.WriteInt(0);
            ps.WriteByte((byte)Array.IndexOf(s_videoExtensions, Path.GetExtension(local).ToLowerInvariant()));
            ps.WriteBuffer(withThumb ? Thumbnail(local) : null);
        }

        // 应用目录下的视频（不在媒体库），按路径给编号
        private List<KeyValuePair<long, string>> AppVideos(string folder)
        {
            string root = MapPath(folder);
            if (!System.IO.Directory.Exists(root))
                return new List<KeyValuePair<long, string>>();
            return System.IO.Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => KindOf(f) == MediaKind.Video)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => folder + f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'))
                .Select(p =>
                {
                    long id;
                    if (!Data.FileIds.TryGetValue(p, out id))
                        Data.FileIds[p] = id = Data.NewId();
                    return new KeyValuePair<long, string>(id, p);
                }).ToList();
        }

        [Command(13, 1)]
        private static void LoadPhotoList(Request r)
        {
            lock (r.Phone.Data)
            {
                List<MediaRecord> photos = r.Phone.Records(MediaKind.Photo);
                r.Reply(photos.Count, ps => photos.ForEach(p => r.Phone.WritePhoto(ps, p, false)));
            }
        }

        [Command(13, 55)]
        private static void LoadPhotoThumb(Request r)
        {
            long id = r.Payload.ReadLong();
            lock (r.Phone.Data)
            {
                MediaRecord photo = r.Phone.Records(MediaKind.Photo).Find(p => p.Id == id);
                if (photo == null)
                    r.Reply(0);
                else
                    r.Reply(1, ps => r.Phone.WritePhoto(ps, photo, true));
            }
        }

        // 照片记录里的路径：MmImportPhoto 和 MmAddPhotoOnMobile 都发 13/2，记录末尾两项（缩略图、0）次序相反，所以只读到路径为止
        private static string ReadMediaPath(Request r)
        {
            r.Payload.ReadLong();
            return r.Payload.ReadString();
        }

        [Command(13, 3)]
        private static void DeletePhoto(Request r)
        {
            long id = r.Payload.ReadLong();
            lock (r.Phone.Data)
            {
                MediaRecord photo = r.Phone.Unregister(id, MediaKind.Photo);
                r.Reply(1, ps => ps.WriteLong(photo == null ? 0 : photo.Id));
            }
        }

        // 导入（MmImportPhoto 回照片记录）和手机上添加（MmAddPhotoOnMobile 只读编号）用同一个命令
        [Command(13, 2)]
        [Command(13, 4)]
        private static void ImportPhoto(Request r)
        {
            ImportMedia(r, MediaKind.Photo, (ps, photo) => r.Phone.WritePhoto(ps, photo, r.Command == 4));
        }

        // 导入：把手机上的文件登记到媒体库，是 kind 类的媒体时用 write 回它的记录
        private static void ImportMedia(Request r, MediaKind kind, Action<ProtocalStream, MediaRecord> write)
        {
            string path = ReadMediaPath(r);
            lock (r.Phone.Data)
            {
                r.Phone.MediaStore();
                MediaRecord record = r.Phone.Register(path);
                if (record == null || record.Kind != kind)
                    r.Reply(0);
                else
                    r.Reply(1, ps => write(ps, record));
            }
        }

        // 删除媒体记录和文件（音乐、视频），回被删记录的编号，没有这条记录时回 0（同照片）
        private static void DeleteMedia(Request r, MediaKind kind)
        {
            long id = r.Payload.ReadLong();
            lock (r.Phone.Data)
            {
                MediaRecord record = r.Phone.Unregister(id, kind);
                r.Reply(1, ps => ps.WriteLong(record == null ? 0 : record.Id));
            }
        }

        [Command(14, 1)]
        private static void QueryMusic(Request r)
        {
            lock (r.Phone.Data)
            {
                List<MediaRecord> musics = r.Phone.Records(MediaKind.Music);
                r.Reply(musics.Count, ps => musics.ForEach(m => r.Phone.WriteMusic(ps, m)));
            }
        }

        [Command(14, 2)]
        [Command(14, 4)]
        private static void ImportMusic(Request r)
        {
            ImportMedia(r, MediaKind.Music, r.Phone.WriteMusic);
        }

        [Command(14, 3)]
        private static void DeleteMusic(Request r)
        {
            DeleteMedia(r, MediaKind.Music);
        }

        [Command(15, 1)]
        private static void QueryVideo(Request r)
        {
            lock (r.Phone.Data)
            {
                List<MediaRecord> videos = r.Phone.Records(MediaKind.Video);
                r.Reply(videos.Count, ps => videos.ForEach(v => r.Phone.WriteVideo(ps, v.Id, v.Path, false)));
            }
        }

        [Command(15, 73)]
        [Command(15, 80)]
        private static void QueryAppVideo(Request r)
        {
            lock (r.Phone.Data)
            {
                List<KeyValuePair<long, string>> videos = r.Phone.AppVideos(r.Command == 73 ? WechatVideoFolder : MeipaiVideoFolder);
                r.Reply(videos.Count, ps => videos.ForEach(v => r.Phone.WriteVideo(ps, v.Key, v.Value, false)));
            }
        }

        [Command(15, 2)]
        [Command(15, 4)]
        private static void ImportVideo(Request r)
        {
            ImportMedia(r, MediaKind.Video, (ps, video) => r.Phone.WriteVideo(ps, video.Id, video.Path, false));
        }

        [Command(15, 3)]
        private static void DeleteVideo(Request r)
        {
            DeleteMedia(r, MediaKind.Video);
        }

        // 缩略图：15/55 按媒体库编号，15/81 按文件路径（微信、美拍视频）
        [Command(15, 55)]
        [Command(15, 81)]
        private static void LoadVideoThumb(Request r)
        {
            lock (r.Phone.Data)
            {
                string path;
                long id;
                if (r.Command == 55)
                {
                    id = r.Payload.ReadLong();
                    MediaRecord video = r.Phone.Records(MediaKind.Video).Find(v => v.Id == id);
                    path = video == null ? null : video.Path;
                }
                else
                {
                    path = r.Payload.ReadString();
                    string local = r.Phone.MapPath(path);
                    path = local != null && File.Exists(local) ? path : null;
                    r.Phone.Data.FileIds.TryGetValue(path ?? "", out id);
                }
                if (path == null)
                    r.Reply(0);
                else
                    r.Reply(1, ps => r.Phone.WriteVideo(ps, id, path, true));
            }
        }
    }
}
