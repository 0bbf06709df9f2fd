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
            IConnectionManager manager = Phones.Manager;
            // the user's storage folder (the settings dialog sets it; its ini can't be read under Mono)
            Directory.ModuleInterface.DirectoryService.ChangeManagedRootPath(Path.Combine(ProgramStore.Open(), "managed"));
            PageHomeViewModel home = PageHomeViewModel.UniqueInstance;
            var loaded = new ManualResetEventSlim();
            var lost = new ManualResetEventSlim();
            EventHandler onLoaded = (sender, e) => loaded.Set();
            Action<ConnectionDeviceAbstract> onLost = device => lost.Set();
            PhoneModuleInterface.PhoneModel.ScreenDataLoaded += onLoaded;
            manager.ConnectionLosed += onLost;
            string folder = Path.Combine(Path.GetTempPath(), "elvidor-screen-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            try
            {
                using (PhoneStandIn phone = Phones.Plug())
                {
                    Phones.Connect(phone);
                    // the home page takes the screen when the phone connects; the refresh button asks again
                    home.RefreshScreenData();
                    Assert.True(loaded.Wait(30000), "no screen shot");
                    Assert.NotNull(home.ScreenData);

                    string file = Path.Combine(folder, "截屏.png");
                    Assert.True(home.SaveCurScreenShot(file));
                    using (Image image = Image.FromFile(file))
                    {
                        Assert.Equal(ImageFormat.Png, image.RawFormat);
                        Assert.Equal(phone.Data.ScreenResolution, image.Width + "x" + image.Height);
                    }
                    Assert.False(home.SaveCurScreenShot(Path.Combine(folder, "no such folder", "a.png")));
                }
                // unplugged: no screen left to save
                Assert.True(lost.Wait(30000), "the unplugged phone was not lost");
                Assert.Null(home.ScreenData);
                Assert.False(home.SaveCurScreenShot(Path.Combine(folder, "b.png")));
            }
            finally
            {
                PhoneModuleInterface.PhoneModel.ScreenDataLoaded -= onLoaded;
                manager.ConnectionLosed -= onLost;
                System.IO.Directory.Delete(folder, true);
            }
        }
    }
}
