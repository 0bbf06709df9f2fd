using System;
using System.IO;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Elvidor.GarbageClean.Internal;
using Elvidor.Phone;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    // 垃圾扫描和清理：经 GarbageInfor（PageGarbage 的 DataContext，Page_Loaded 调 OperateGarbage(false)）到手机替身。
    [Collection(Phones.Collection)]
    public class GarbageTests
    {
        /// <summary>
        /// One instance is shared by all tests, so each test waits for its own end state instead of
        /// assuming a fresh one.
        /// </summary>
        private static readonly GarbageInfor Garbage = GarbageInfor.UniqueInstance;

        private static string Seed(PhoneStandIn phone, string path, int size)
        {
            string local = Path.Combine(phone.SdCardFolder, path);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(local));
            using (FileStream file = File.Create(local))
                file.SetLength(size);
            return local;
        }

        private static PhoneStandIn PhoneWithGarbage(out string cache, out string apk, out string big)
        {
            // The weather app is both running and autorun. 40 << 20 = 41943040 bytes is reported
            // as its memory.
            PhoneStandIn phone = Phones.Plug(data => { PhoneApp app = data.FindApp("com.example.weather"); app.Running = app.Autorun = true; app.Memory = 40 << 20; });
            Phones.Connect(phone);
            cache = Seed(phone, "Android/data/com.example.notes/cache/img.bin", 3000);
            apk = Seed(phone, "Download/old.apk", 0);
            File.WriteAllText(apk, "package: name='com.example.old' versionCode='1' versionName='1.0'\napplication-label:'旧版'\n");
            // (100 << 20) + 1 = 104857601 bytes.
            big = Seed(phone, "Movies/big.mkv", (100 << 20) + 1);
            return phone;
        }

        private static void Wait(GarbageState state)
        {
            // Polls up to 200 times every 50 ms, about 10 s, then asserts, so a timeout reports
            // the state that was reached.
            for (int i = 0; i < 200 && Garbage.GarbageState != state; i++)
                Thread.Sleep(50);
            Assert.Equal(state, Garbage.GarbageState);
        }

        private static GarbageGroupInfor Group(BaseGarbageModel model)
        {
            return model.ListGroupInfor[0];
        }

        [Fact]
        public void ScanFindsEachTypeAndCleanRemovesTheSelected()
        {
            string cache, apk, big;
            using (PhoneStandIn phone = PhoneWithGarbage(out cache, out apk, out big))
            {
                Garbage.OperateGarbage(false);
                Wait(GarbageState.CheckFinished);

                GarbageDetailInfor cached = Group(Garbage.ListCacheFiles).ListDetailInfor.Single();
                // Cache is listed per cache folder, not per file. The 3000-byte file shows as its
                // folder.
                Assert.Equal("/sdcard/Android/data/com.example.notes/cache", cached.FilePath);
                Assert.Equal(3000, cached.Number);
                Assert.Equal(3000, Garbage.ListCacheFiles.TotolGarbageVolume);
                var files = Group(Garbage.ListBigFiles).ListDetailInfor.OrderBy(d => d.Number).ToList();
                Assert.Equal(new[] { "/sdcard/Download/old.apk", "/sdcard/Movies/big.mkv" }, files.Select(d => d.FilePath));
                Assert.Equal("旧版", files[0].Desc);
                Assert.True(files[0].IsChecked);   // 多余安装包默认选中，大文件不选
                Assert.False(files[1].IsChecked);
                // The big-file total is the apk's written length plus the movie's 104857601 bytes.
                Assert.Equal(new FileInfo(apk).Length + (100 << 20) + 1, Garbage.ListBigFiles.TotolGarbageVolume);
                GarbageDetailInfor running = Group(Garbage.ListRunPrograms).ListDetailInfor.Single();
                Assert.Equal("天气", running.Desc);
                Assert.Equal(40 << 20, running.Number);
                // The same app is also listed in the second group, by package name.
                Assert.Equal("com.example.weather", Garbage.ListRunPrograms.ListGroupInfor[1].ListDetailInfor.Single().FilePath);

                // Each type is cleaned on its own, and the test waits for CleanFinished before
                // starting the next.
                Garbage.CleanGarbageByType(GarbageTypeEnum.CacheFiles);
                Wait(GarbageState.CleanFinished);
                Garbage.CleanGarbageByType(GarbageTypeEnum.BigFileInfo);
                Wait(GarbageState.CleanFinished);
                Garbage.CleanGarbageByType(GarbageTypeEnum.RunningProgramInfo);
                Wait(GarbageState.CleanFinished);

                Assert.False(phone.Data.FindApp("com.example.weather").Running);
                Assert.True(phone.Data.FindApp("com.example.weather").Autorun);   // 只清理了运行的程序这一组
                Assert.False(System.IO.Directory.Exists(Path.GetDirectoryName(cache)));
                Assert.False(File.Exists(apk));
                // The big file was not checked by default, so cleaning keeps it.
                Assert.True(File.Exists(big));
                Assert.Empty(Group(Garbage.ListCacheFiles).ListDetailInfor);
                Assert.Equal("/sdcard/Movies/big.mkv", Group(Garbage.ListBigFiles).ListDetailInfor.Single().FilePath);
                // The 3000 bytes removed from cache are counted as cleaned.
                Assert.Equal(3000, Garbage.ListCacheFiles.TotalCleanGarbageVolume);
            }
        }

        [Fact]
        public void NothingSelectedCleansNothing()
        {
            string cache, apk, big;
            using (PhoneStandIn phone = PhoneWithGarbage(out cache, out apk, out big))
            {
                Garbage.OperateGarbage(false);
                Wait(GarbageState.CheckFinished);
                // ToList takes a copy first. Only IsChecked changes, and the list itself is not
                // altered.
                Group(Garbage.ListBigFiles).ListDetailInfor.ToList().ForEach(d => d.IsChecked = false);

                Garbage.CleanGarbageByType(GarbageTypeEnum.BigFileInfo);
                Wait(GarbageState.CleanFinished);

                Assert.True(File.Exists(apk));
                Assert.Equal(2, Group(Garbage.ListBigFiles).ListDetailInfor.Count);
            }
        }

        [Fact]
        public void ScanWithoutPhoneOrStoppedMidwayEndsUnchecked()
        {
            // Waits up to 30 s until no phone connection is open from an earlier test.
            Assert.True(SpinWait.SpinUntil(() => PhoneModuleInterface.GetOpenedConnection() == null, 30000));
            GarbageState before = Garbage.GarbageState;
            Garbage.OperateGarbage(false);
            // Without a connection the scan does not start: IsConnected stays false and the state
            // is unchanged.
            Assert.False(Garbage.IsConnected);
            Assert.Equal(before, Garbage.GarbageState);

            string cache, apk, big;
            using (PhoneStandIn phone = PhoneWithGarbage(out cache, out apk, out big))
            {
                // 连接断开（GarbageDetail.OnConnectionLosed 置 IsConnected = false）：扫描在缓存之后停下
                NotifyCollectionChangedEventHandler lost = (s, e) => Garbage.IsConnected = e.Action != NotifyCollectionChangedAction.Add;
                // Adding the first cache entry sets IsConnected to false. The scan then stops with
                // one cache entry and no big files, and the state returns to NotStartCheck.
                Group(Garbage.ListCacheFiles).ListDetailInfor.CollectionChanged += lost;
                Garbage.OperateGarbage(false);
                Wait(GarbageState.NotStartCheck);
                // Removed before asserting, so later changes to the list cannot switch
                // IsConnected.
                Group(Garbage.ListCacheFiles).ListDetailInfor.CollectionChanged -= lost;
                Assert.Single(Group(Garbage.ListCacheFiles).ListDetailInfor);
                Assert.Empty(Group(Garbage.ListBigFiles).ListDetailInfor);
            }
        }
    }
}
