using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elvidor.Phone;
using Elvidor.PhoneManagementCenter.Internal;
using Xunit;

namespace Elvidor.Tests
{
    // The music page (PageMusciViewModel) marshals to the WPF dispatcher, MobileModel can't be created under Mono, and the
    // import/export windows' workers ask the user through WPF windows; so these tests take the calls that the import
    // (FileInportViewModel), MobileModel and the export (ExportFileViewModel) make on the phone connection.
    [Collection(Phones.Collection)]
    public class MediaTests : IClassFixture<ConnectedPhone>
    {
        private readonly ConnectedPhone _phone;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "misavan-media-" + Guid.NewGuid().ToString("N"));

        public MediaTests(ConnectedPhone phone)
        {
            _phone = phone;
            System.IO.Directory.CreateDirectory(_folder);
            // FileInportViewModel writes its permission probe to %TEMP%
            Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
        }

        // the import target as CommandImportLocalMusic builds it: the SD card's mounted path + "/Music/"
        private string MusicFolder()
        {
            var sdcard = new StorageInfo();
            Assert.True(_phone.Connection.SysQuerySdcardStorageInfo(sdcard));
            return sdcard.MountedPath.TrimEnd('/') + "/Music/";
        }

        private string LocalFile(string name, int size)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 13 + name.Length)).ToArray());
            return path;
        }

        private List<PhoneMusic> Musics()
        {
            var musics = new List<PhoneMusic>();
            Assert.True(_phone.Connection.MmQueryMusic(musics));
            return musics;
        }

        [Fact]
        public void MusicImportedFromAFolderIsListedExportedAndDeleted()
        {
            IPhoneConnection connection = _phone.Connection;
            string target = MusicFolder(), error;
            var imported = new List<PhoneMusic>();
            foreach (string local in new[] { LocalFile("晴天 live.mp3", 70000), LocalFile("b.ogg", 3000) })
            {
                // FileInportViewModel.ImportFiles: push to the phone, then MobileModel.ImportFileToDatabase -> AddMusic
                long pushed = 0;
                string remote = target + Path.GetFileName(local);
                Assert.True(connection.FsPushFile(local, remote, (total, current, opened) => { pushed = current; return true; }, out error));
                Assert.Equal(new FileInfo(local).Length, pushed);
                PhoneMusic music;
                Assert.True(connection.MmImportMusic(remote, out music));
                Assert.Equal(remote, music.FilePath);
                Assert.Equal(new FileInfo(local).Length, music.FileSize);
                imported.Add(music);
            }

            // the list (CommandRefresh -> MobileModel.LoadMusics) holds both with the ids the import gave
            List<PhoneMusic> listed = Musics();
            Assert.All(imported, m => Assert.Contains(listed, l => l.Id == m.Id && l.FilePath == m.FilePath && l.FileSize == m.FileSize));

            // ExportFileViewModel.ExportFileBusiness: <folder>\<name on the phone>, progress up to the file's size
            string exported = _folder + "\\" + imported[0].FilePath.Substring(imported[0].FilePath.LastIndexOf("/") + 1);
            long done = 0;
            Assert.True(connection.FsPullFile(exported, imported[0].FilePath, (total, current, opened) => { done = current; return true; }, out error));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "晴天 live.mp3")), File.ReadAllBytes(exported));
            Assert.Equal(imported[0].FileSize, done);

            // CommandDeleteSelectMusic -> MobileModel.DeleteMusic: record and file go; a second delete fails
            Assert.True(connection.MmDeleteMusic(imported[1], out error));
            Assert.False(File.Exists(Path.Combine(_phone.Phone.SdCardFolder, "Music", "b.ogg")));
            Assert.DoesNotContain(Musics(), m => m.Id == imported[1].Id);
            Assert.Contains(Musics(), m => m.Id == imported[0].Id);
            Assert.False(connection.MmDeleteMusic(imported[1], out error));
        }

        [Fact]
        public void ImportStopsOnAFullPhoneOrACancelAndExportReplacesAnExistingFile()
        {
            IPhoneConnection connection = _phone.Connection;
            string target = MusicFolder(), error;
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
            Assert.False(File.Exists(Path.Combine(_phone.Phone.SdCardFolder, "Music", "full.mp3")));

            // cancel: PutFileCallback returns false once the user cancelled; nothing lands on the phone to be registered
            Assert.False(connection.FsPushFile(local, target + "full.mp3", (total, current, opened) => false, out error));
            Assert.False(File.Exists(Path.Combine(_phone.Phone.SdCardFolder, "Music", "full.mp3")));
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
