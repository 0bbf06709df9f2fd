using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elvidor.Phone;
using Elvidor.PhoneManagementCenter.Internal;
using Elvidor.PhoneManagementCenter.Internel;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    // The music, video and photo pages' view-models marshal to the WPF dispatcher, and the import/export windows' workers
    // ask the user through WPF windows (neither runs under Mono); so these tests make the calls that those view-models
    // make on MobileModel and on the phone connection, as the pages join them.
    [Collection(Phones.Collection)]
    public class MediaTests : IClassFixture<ConnectedPhone>
    {
        private readonly ConnectedPhone _phone;
        private readonly IPhoneModel _model = PhoneModuleInterface.PhoneModel;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "misavan-media-" + Guid.NewGuid().ToString("N"));

        public MediaTests(ConnectedPhone phone)
        {
            _phone = phone;
            System.IO.Directory.CreateDirectory(_folder);
            // FileInportViewModel writes its permission probe to %TEMP%
            Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
            // MobileModel loads everything when the phone connects (videos come last); refreshes start after that
            Assert.True(SpinWait.SpinUntil(() => _model.IsVedioInfoLoaded() || _model.IsVedioInfoLoadFailed(), 30000));
        }

        private string LocalFile(string name, int size)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 13 + name.Length)).ToArray());
            return path;
        }

        private string OnPhone(string path)
        {
            return Path.Combine(_phone.Phone.SdCardFolder, path);
        }

        private static List<T> Await<T>(Action<EventHandler<T>> add, Action<EventHandler<T>> remove, Action start, int count = 1)
        {
            return Phones.Await(add, remove, start, count, 20000);
        }

        // FileInportViewModel.ImportFiles for the files chosen in the open-file dialog: push each one into the folder
        // (<SD card>/Music/ ...), then hand it to MobileModel.ImportFileToDatabase, which raises ...Created.
        private List<BasePhoneFile> Import(string folder, params string[] locals)
        {
            var files = locals.Select(local => new BasePhoneFile(local)).ToList();
            foreach (BasePhoneFile file in files)
            {
                long pushed = 0;
                string error, remote = _model.SdcardMountedPath.TrimEnd('/') + folder + file.FileName;
                Assert.True(_phone.Connection.FsPushFile(file.FilePathInlocal, remote, (total, current, opened) => { pushed = current; return true; }, out error));
                Assert.Equal(new FileInfo(file.FilePathInlocal).Length, pushed);
                file.FilePath = remote;
                file.OperateStatus = OperateStatus.Successful;
                _model.ImportFileToDatabase(new List<BasePhoneFile> { file });
            }
            return files;
        }

        [Fact]
        public void MusicImportedFromAFolderIsListedExportedAndDeleted()
        {
            string a = LocalFile("晴天 live.mp3", 70000), b = LocalFile("b.ogg", 3000), error;
            List<PhoneMusic> imported = Await<MusicEventArgs>(h => _model.MusicCreated += h, h => _model.MusicCreated -= h,
                () => Import("/Music/", a, b), 2).Select(e => e.Music).ToList();
            Assert.Equal(new[] { 70000L, 3000L }, imported.Select(m => m.FileSize));

            // CommandRefresh: the list holds both with the ids the import gave
            IList<PhoneMusic> listed = Await<MusicListEventArgs>(h => _model.MusicSummaryLoaded += h, h => _model.MusicSummaryLoaded -= h,
                _model.RefershMusicsAsync)[0].Musics;
            Assert.All(imported, m => Assert.Contains(listed, l => l.Id == m.Id && l.FilePath == m.FilePath));

            // ExportFileViewModel.ExportFileBusiness: <folder>\<name on the phone>, progress up to the file's size
            string exported = _folder + "\\" + imported[0].FilePath.Substring(imported[0].FilePath.LastIndexOf("/") + 1);
            long done = 0;
            Assert.True(_phone.Connection.FsPullFile(exported, imported[0].FilePath, (total, current, opened) => { done = current; return true; }, out error));
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(exported));
            Assert.Equal(70000, done);

            // CommandDeleteSelectMusic: record and file go
            Assert.Same(imported[1], Await<MusicEventArgs>(h => _model.MusicDeleted += h, h => _model.MusicDeleted -= h,
                () => _model.DeleteMusicAsync(new List<PhoneMusic> { imported[1] }))[0].Music);
            Assert.False(File.Exists(OnPhone("Music/b.ogg")));
            listed = Await<MusicListEventArgs>(h => _model.MusicSummaryLoaded += h, h => _model.MusicSummaryLoaded -= h, _model.RefershMusicsAsync)[0].Musics;
            Assert.DoesNotContain(listed, m => m.Id == imported[1].Id);
            Assert.Contains(listed, m => m.Id == imported[0].Id);
            // the phone answers a music it no longer holds with id 0: a failed delete
            Assert.False(_phone.Connection.MmDeleteMusic(imported[1], out error));
        }

        [Fact]
        public void PhoneAndWechatVideosAreImportedListedWithThumbnailsAndDeleted()
        {
            // a video WeChat recorded on the phone
            System.IO.Directory.CreateDirectory(OnPhone("tencent/MicroMsg/a1b2/video"));
            File.WriteAllBytes(OnPhone("tencent/MicroMsg/a1b2/video/w.mp4"), new byte[4000]);
            List<PhoneVedio> imported = Await<VedioEventArgs>(h => _model.VedioCreated += h, h => _model.VedioCreated -= h,
                () => Import("/Movies/", LocalFile("v1.mp4", 9000), LocalFile("v2.3gp", 5000)), 2).Select(e => e.Vedio).ToList();

            // CommandRefresh: phone videos, then WeChat videos
            var wechat = new List<VedioListEventArgs>();
            EventHandler<VedioListEventArgs> onWechat = (sender, e) => wechat.Add(e);
            _model.WechatVedioSummaryLoaded += onWechat;
            IList<PhoneVedio> listed = Await<VedioListEventArgs>(h => _model.VedioSummaryLoaded += h, h => _model.VedioSummaryLoaded -= h,
                _model.RefershVediosAsync)[0].Vedios;
            Assert.True(SpinWait.SpinUntil(() => wechat.Count > 0, 10000));
            _model.WechatVedioSummaryLoaded -= onWechat;
            Assert.All(imported, v => Assert.Contains(listed, l => l.Id == v.Id && l.FileSize == v.FileSize));
            Assert.DoesNotContain(listed, v => v.FilePath.Contains("MicroMsg"));
            PhoneVedio wechatVideo = Assert.Single(wechat[0].Vedios);
            Assert.EndsWith("/tencent/MicroMsg/a1b2/video/w.mp4", wechatVideo.FilePath);

            // the page's thumbnail loaders: LoadVedioThumb by id, LoadWechatVedioThumbByFilePath by path
            PhoneVedio phoneVideo = listed.First(v => v.Id == imported[0].Id);
            Assert.True(_phone.Connection.MmLoadVedioThumb(phoneVideo));
            Assert.True(_phone.Connection.MmLoadVedioThumbByFilePath(wechatVideo));
            Assert.All(new[] { phoneVideo, wechatVideo }, v => Assert.Equal(0x89504E47L, PngWord(v.Thumbnail, 0)));

            // CommandDeleteSelectVedio for each type: the phone video from the media library, the WeChat video as a file
            Await<VedioEventArgs>(h => _model.VedioDeleted += h, h => _model.VedioDeleted -= h, () =>
            {
                _model.DeleteVedioAsync(new List<PhoneVedio> { phoneVideo }, VideoType.MobileVideo);
                _model.DeleteVedioAsync(new List<PhoneVedio> { wechatVideo }, VideoType.WechatVideo);
            }, 2);
            Assert.False(File.Exists(OnPhone("Movies/v1.mp4")));
            Assert.True(File.Exists(OnPhone("Movies/v2.3gp")));
            Assert.False(File.Exists(OnPhone("tencent/MicroMsg/a1b2/video/w.mp4")));
            string error;
            Assert.False(_phone.Connection.MmDeleteVedio(phoneVideo, out error));
        }

        private static long PngWord(byte[] png, int at)
        {
            return (long)png[at] << 24 | (long)png[at + 1] << 16 | (long)png[at + 2] << 8 | png[at + 3];
        }

        [Fact]
        public void PhotosAreImportedByGroupWithThumbnailsAndDeleted()
        {
            string camera = Path.Combine(_folder, "IMG_1.png"), shot = Path.Combine(_folder, "Screenshot_1.png");
            File.WriteAllBytes(camera, PhoneStandIn.PlainPng(120, 80, 0x3366CC));
            File.WriteAllBytes(shot, PhoneStandIn.PlainPng(30, 60, 0x33AA55));
            // PhotoViewModel.AddPhotos into PhotoRepository.GetPhotoDirectoryByType's folder; the import window waits for
            // one PhotoCreated per file handed on (GetAddedPhotoNumber)
            List<Photo> imported = Await<PhotoEventArgs>(h => _model.PhotoCreated += h, h => _model.PhotoCreated -= h, () =>
            {
                Import("/DCIM/Camera/", camera);
                Import("/Pictures/Screenshots/", shot);
            }, 2).Select(e => e.Photo).ToList();
            Assert.Equal("MobilePhoto SnapshotPhoto", string.Join(" ", imported.Select(p => p.PhotoType)));

            IList<Photo> listed = Await<PhotoListEventArgs>(h => _model.PhotoSummaryLoaded += h, h => _model.PhotoSummaryLoaded -= h,
                _model.RefershPhotosAsync)[0].Photos;
            Photo photo = listed.Single(p => p.RecordId == imported[0].RecordId);
            Assert.Equal(new[] { 120, 80 }, new[] { photo.Width, photo.Height });
            Assert.Equal(PhotoType.MobilePhoto, photo.PhotoType);

            // PhotoViewModel.LoadPhotosDetail: the thumbnail, a PNG scaled into 96 x 96
            Assert.True(_phone.Connection.MmLoadPhotoThumb(photo));
            Assert.Equal(new[] { 0x89504E47L, 60, 40 }, new[] { PngWord(photo.ThumbData, 0), PngWord(photo.ThumbData, 16), PngWord(photo.ThumbData, 20) });

            // PhotoViewModel.DeletePhotos: the delete window's worker with MobileModel.DeleteSinglePhoneFile
            var delete = new CommonFileDeleteViewModel("文件删除", "正在删除文件...", new[] { photo }, _model.DeleteSinglePhoneFile);
            bool? ok = null;
            List<PhotoEventArgs> deleted = Await<PhotoEventArgs>(h => _model.PhotoDeleted += h, h => _model.PhotoDeleted -= h, () =>
            {
                delete.ExecuteCompleted = (result, tip) => ok = result && tip == "";
                delete.Execute();
            });
            Assert.Same(photo, deleted[0].Photo);
            Assert.True(SpinWait.SpinUntil(() => ok == true, 10000));
            Assert.Equal(1, delete.ProceedSize);
            Assert.Equal(OperateStatus.Successful, photo.OperateStatus);
            Assert.False(File.Exists(OnPhone("DCIM/Camera/IMG_1.png")));
            Assert.True(File.Exists(OnPhone("Pictures/Screenshots/Screenshot_1.png")));
        }

        [Fact]
        public void ImportStopsOnAFullPhoneOrACancelAndExportReplacesAnExistingFile()
        {
            IPhoneConnection connection = _phone.Connection;
            string target = _model.SdcardMountedPath + "/Music/", error;
            string local = LocalFile("full.mp3", 5000);

            // the import window's worker checks the SD card's free space (100 MB spare) before it pushes anything
            long capacity = _phone.Phone.Data.SdCardCapacity;
            _phone.Phone.Data.SdCardCapacity = 50L << 20;
            try
            {
                var import = new FileInportViewModel("导入音乐", "正在导入音乐...", new[] { new BasePhoneFile(local) }, target, 18003);
                string warning = null;
                bool? ok = null;
                var completed = new ManualResetEventSlim();
                import.ExecuteCompleted = (result, tip) => { ok = result; warning = tip; completed.Set(); };
                import.Execute();
                Assert.True(completed.Wait(20000));
                Assert.False(ok);
                Assert.Equal("SD卡存储空间不足，文件导入失败，请清理后再操作。", warning);
                Assert.Equal(5000, import.TotalSize);
            }
            finally
            {
                _phone.Phone.Data.SdCardCapacity = capacity;
            }
            Assert.False(File.Exists(OnPhone("Music/full.mp3")));

            // cancel: PutFileCallback returns false once the user cancelled; nothing lands on the phone to be registered
            Assert.False(connection.FsPushFile(local, target + "full.mp3", (total, current, opened) => false, out error));
            Assert.False(File.Exists(OnPhone("Music/full.mp3")));
            PhoneMusic music;
            Assert.False(connection.MmImportMusic(target + "full.mp3", out music));

            // export onto a file of the same name (the prompt's default: replace): the old, longer content is gone
            Assert.True(connection.FsPushFile(local, target + "full.mp3", null, out error));
            string exported = Path.Combine(_folder, "old.mp3");
            File.WriteAllBytes(exported, new byte[20000]);
            Assert.True(connection.FsPullFile(exported, target + "full.mp3", null, out error));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(exported));
        }
    }
}
