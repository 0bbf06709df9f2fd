using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elvidor.JobCenter.Internal;
using Elvidor.Phone;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// The app page's jobs. JobModel and AppJob hold WPF types (AppJob's BitmapImage), so Mono cannot run them: the install is
    /// sent as AppJob.DoInstallWork sends it; the move and uninstall jobs that JobModel's schedulers run for TabUserViewModel
    /// run here themselves; the lists are the ones MobileModel hands the tabs (AppSummaryLoaded).
    /// </summary>
    [Collection(Phones.Collection)]
    public class PhoneAppTests
    {
        private const string Notes = "com.sample.notes";

        [Fact]
        public void InstallsALocalApkListsItMovesItToTheSdCardAndUninstallsIt()
        {
            // Each test plugs its own phone. Dispose unplugs it.
            using (PhoneStandIn phone = Phones.Plug())
            {
                IPhoneConnection connection = Phones.Connect(phone);
                string apk = Path.GetTempFileName(), message;
                // Not a real APK: text lines giving the package, version code, version name and
                // label, which the install reads back.
                File.WriteAllText(apk, "package: name='" + Notes + "' versionCode='7' versionName='2.1'\napplication-label:'便签'\n");

                Assert.True(Install(connection, apk, out message), message);
                InstalledApplication app = UserApps().Single(a => a.PackageName == Notes);
                // Auto places the app in internal memory here.
                Assert.Equal(new object[] { 7, PackageStorage.Memory }, new object[] { app.VersionCode, app.InstalledStorage });

                MoveSDCardJob move = new MoveSDCardJob(Notes);
                // The job runs to completion on this thread before Succeed is read.
                move.Execute();
                Assert.True(move.Succeed);
                Assert.Equal(PackageStorage.SdCard, UserApps().Single(a => a.PackageName == Notes).InstalledStorage);

                UninstallJob uninstall = new UninstallJob(Notes);
                uninstall.Execute();
                Assert.True(uninstall.Succeed);
                Assert.DoesNotContain(UserApps(), a => a.PackageName == Notes);

                // the phone refuses an APK that would replace one of its system apps
                File.WriteAllText(apk, "package: name='com.android.settings' versionCode='20' versionName='5.0'\n");
                // Refused even though version 20 is higher than the installed 19.
                Assert.False(Install(connection, apk, out message));
                Assert.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE", message);
                Assert.Equal(19, phone.Data.FindApp("com.android.settings").VersionCode);
            }
        }

        /// <summary>As AppJob.DoInstallWork over USB: push to /data/local/tmp, pm install (Auto), remove the pushed file.</summary>
        internal static bool Install(IPhoneConnection connection, string apk, out string message)
        {
            // The name comes from the local temp file, so it differs between calls.
            string onPhone = "/data/local/tmp/" + Path.GetFileNameWithoutExtension(apk) + "_misavan.apk", error;
            InstallError code;
            Assert.True(connection.FsPushFile(apk, onPhone, null, out error), error);
            bool installed = connection.PmInstallPackage(onPhone, InstallLocation.Auto, true, out code, out message);
            // Runs whether or not the install succeeded. The result is returned afterwards.
            Assert.True(connection.FsRmFile(onPhone, out error), error);
            return installed;
        }

        /// <summary>The user apps MobileModel hands on after a refresh (the tabs' AppSummaryLoaded).</summary>
        internal static List<InstalledApplication> UserApps()
        {
            IPhoneModel model = PhoneModuleInterface.PhoneModel;
            // Waits for any request already in flight to end before starting a new refresh.
            Assert.True(SpinWait.SpinUntil(() => !model.IsApplicationInfoRequesting(), 20000));
            AppListEventArgs loaded = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                EventHandler<AppListEventArgs> handler = (sender, e) => { loaded = e; done.Set(); };
                model.AppSummaryLoaded += handler;
                model.RefershInstalledAppsAsync();
                bool ok = done.Wait(20000);
                // Detached even on timeout, before the assert can throw.
                model.AppSummaryLoaded -= handler;
                Assert.True(ok && loaded != null, "the app list was not loaded");
            }
            return loaded.UserApplications.ToList();
        }
    }
}
