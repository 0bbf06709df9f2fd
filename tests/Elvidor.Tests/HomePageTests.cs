using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Elvidor.Local.Internal;
using Elvidor.Phone;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    [Collection(Phones.Collection)]
    public class HomePageTests
    {
        [Fact]
        public void ShowsThePhonesScreenWhenItConnectsAndSavesItAsAPng()
        {
            Assert.NotNull(Phones.Manager);
            // the user's storage folder (the settings dialog sets it; its ini can't be read under Mono)
            Directory.ModuleInterface.DirectoryService.ChangeManagedRootPath(Path.Combine(ProgramStore.Open(), "managed"));
            PageHomeViewModel home = PageHomeViewModel.UniqueInstance;
            var loaded = new ManualResetEventSlim();
            EventHandler onLoaded = (sender, e) => loaded.Set();
            // Subscribed before the phone is plugged, so the first screen load is caught. It is
            // removed again in finally.
            PhoneModuleInterface.PhoneModel.ScreenDataLoaded += onLoaded;
            string folder = Path.Combine(Path.GetTempPath(), "elvidor-screen-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            try
            {
                // Both capacities are set to 1 << 20 = 1048576 bytes.
                using (PhoneStandIn phone = Phones.Plug(data => data.SdCardCapacity = data.MemoryCapacity = 1 << 20))
                {
                    IPhoneConnection connection = Phones.Connect(phone);
                    // the home page takes the screen when the phone connects; the refresh button asks again
                    home.RefreshScreenData();
                    Assert.True(loaded.Wait(30000), "no screen shot");
                    Assert.NotNull(home.ScreenData);

                    string file = Path.Combine(folder, "截屏.png");
                    Assert.True(home.SaveCurScreenShot(file));
                    using (Image image = Image.FromFile(file))
                    {
                        Assert.Equal(ImageFormat.Png, image.RawFormat);
                        // The saved PNG keeps the phone's resolution, compared as "WIDTHxHEIGHT".
                        Assert.Equal(phone.Data.ScreenResolution, image.Width + "x" + image.Height);
                    }
                    // Saving into a folder that does not exist returns false instead of throwing.
                    Assert.False(home.SaveCurScreenShot(Path.Combine(folder, "no such folder", "a.png")));

                    // the storage figure the home page shows once the phone is connected
                    ulong capacity, available;
                    Assert.True(connection.SysQueryAllStorage(out capacity, out available) && capacity > available);
                    // Percent used, rounded down by integer division. For example, a capacity of
                    // 1000 with 250 available gives 75.
                    int used = (int)((capacity - available) * 100 / capacity);
                    Assert.NotEqual(0, used);
                    // (asked at connection time, while the screenshot may still lie on the phone)
                    Assert.True(SpinWait.SpinUntil(() => Math.Abs(home.StorageUsedPercent - used) <= 1, 10000), "storage " + home.StorageUsedPercent + " != " + used);
                }
                // unplugged: no screen left to save
                Assert.True(SpinWait.SpinUntil(() => home.ScreenData == null, 30000), "the unplugged phone was not lost");
                // With the screen data gone, saving returns false.
                Assert.False(home.SaveCurScreenShot(Path.Combine(folder, "b.png")));
            }
            finally
            {
                PhoneModuleInterface.PhoneModel.ScreenDataLoaded -= onLoaded;
                System.IO.Directory.Delete(folder, true);
            }
        }
    }
}
