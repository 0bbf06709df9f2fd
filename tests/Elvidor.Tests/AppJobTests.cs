using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Elvidor.IPC;
using Elvidor.JobCenter;
using Elvidor.JobCenter.Internal;
using Elvidor.Local.Internal;
using Elvidor.OnlineStore;
using Elvidor.Phone;
using Elvidor.Phone.Internal;
using Elvidor.Statis;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// The download and install jobs of the store, the task list and ApkUtil, through the job module as Program starts it
    /// (after the phone and local modules), against the web and phone stand-ins.
    /// </summary>
    [Collection(Phones.Collection)]
    public class AppJobTests
    {
        private static readonly Lazy<LocalModel2> Modules = new Lazy<LocalModel2>(() =>
        {
            WebServer.Start();
            // Reading the property only creates the phone manager, so that it exists before the
            // job module is set up.
            _ = Phones.Manager;
            LocalModel2 local = WebServiceTests.LocalModules.Value;
            JobModuleInterface.Initialize();
            JobModuleInterface.Setup();
            return local;
        });

        /// <summary>
        /// Cast to JobModel to reach AddIpcJob and the ApkUtil event. Subscribe binds the other
        /// events through IJobModel.
        /// </summary>
        private static JobModel Jobs => (JobModel)JobModuleInterface.JobSubject;

        [Fact]
        public void InstallsAnApkThatApkUtilHandsOverThePipe()
        {
            // Starts the modules even when this test is the first to run.
            _ = Modules.Value;
            string apk = Apks.Build("com.test.pipe", 3, "管道应用");
            int handedOver = 0;
            EventHandler onApkUtil = (sender, e) => handedOver++;
            var server = new IPCServer();
            // Passes the pipe's payload to AddIpcJob, as MainWindow's handler does.
            server.IPCApkUtilEvent += (sender, e) => Jobs.AddIpcJob(e.Data); // MainWindow.WhenIPCApkUtilEventRequest
            Jobs.AppJobScheduledByApkUtil += onApkUtil;
            using (PhoneStandIn phone = Phones.Plug())
            {
                IPhoneConnection connection = Phones.Connect(phone);
                // Start is retried for up to 30 s because it keeps failing while another process
                // holds the pipe name.
                Assert.True(SpinWait.SpinUntil(server.Start, 30000)); // one pipe per machine: another test run may hold it
                try
                {
                    // The name must be the one IPCServer listens on. The client only writes, and
                    // disposing it ends the message.
                    using (var apkUtil = new NamedPipeClientStream(".", "MisaVan_IPCPipe", PipeDirection.Out))
                    {
                        apkUtil.Connect(10000);
                        // The directory and the file name are joined by '*'. AddIpcJob is called
                        // directly with the same "folder*app.apk" form without the leading word.
                        byte[] command = Encoding.Default.GetBytes("MisaVanAppInstaller " + Path.GetDirectoryName(apk) + "*" + Path.GetFileName(apk));
                        apkUtil.Write(command, 0, command.Length);
                    }
                    AppJob job = WaitFor("com.test.pipe", j => j.RunningState == AppJobRunningState.InstallCompleted);
                    Assert.Equal(new object[] { AppJobError.Succeed, StatisSource.ApkUtilApp, "管道应用" }, new object[] { job.LastError, job.AppSource, job.AppDisplayName });
                    // Exactly one ApkUtil hand-over. A second raise of AppJobScheduledByApkUtil
                    // would fail this.
                    Assert.True(SpinWait.SpinUntil(() => handedOver == 1, 5000)); // MainWindow opens the task window
                }
                finally
                {
                    // Stopped in finally so that a failed assert still frees the machine-wide
                    // pipe. The handler is removed because Jobs outlives this test.
                    server.Stop();
                    Jobs.AppJobScheduledByApkUtil -= onApkUtil;
                }
                var installed = new List<InstalledApplication>();
                Assert.True(connection.PmQueryInstalledPackages(installed));
                Assert.Equal(3, installed.Single(app => app.PackageName == "com.test.pipe").VersionCode);
                // 0x89 'P' 'N' 'G' are the first bytes of the PNG signature, so the icon was taken
                // out of the APK.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Modules.Value.FindAppPackage("com.test.pipe").IconData.Take(4)); // the icon aapt found
            }
        }

        [Fact]
        public void DownloadsAStoreAppPausedAndResumedThenInstallsIt()
        {
            LocalModel2 local = Modules.Value;
            // The store page's install button: the arguments its script hands to OnInstallBtnclkInweb. The page's address is
            // OnlineStoreStaticModel.AppHomeUrl() from the StoreUrl setting; its choice of debug server reads sysprofile.ini through Win32.
            string page = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(WebServer.Start().BaseAddress + "store/index.html?type=app");
            // The page carries each app's install arguments, HTML-encoded, in one data-app
            // attribute with '|' between the fields. The field order is the one the initializer
            // below indexes.
            string[] d = WebUtility.HtmlDecode(Regex.Match(page, "data-app=\"(com.sample.reader[^\"]*)\"").Groups[1].Value).Split('|');
            var args = new WebAppInstallArgs
            {
                PackageName = d[0], VersionCode = int.Parse(d[1]), DisplayName = d[2], FileSizeInKb = int.Parse(d[3]),
                ApkFileUrl = d[4], IconUrl = d[5], AppSourceId = d[6], AppWebId = d[7],
            };
            Assert.True(args.Validate());
            var states = new List<string>();
            var percents = new List<int>();
            AppJobEventHandler scheduled = job =>
            {
                states.Add("scheduled");
                ((AppJob)job).PropertyChanged += (s, e) =>
                {
                    // Only progress changes count. The first one pauses the job, so exactly one
                    // percent is recorded before the pause.
                    if (e.PropertyName != "ProgressPercent") return;
                    percents.Add(job.ProgressPercent);
                    if (percents.Count == 1) Assert.True(Jobs.PauseSingleJob(job)); // the task list's pause once part of the file arrived
                };
            };
            AppJobEventHandler paused = job => states.Add("paused"), resumed = job => states.Add("resumed"),
                downloaded = job => states.Add("downloaded"), completed = job => states.Add(job.LastError == AppJobError.Succeed ? "installed" : "failed " + job.LastError);
            // The handlers must come in the order of Subscribe's event list: scheduled, paused,
            // resumed, download succeeded, completed.
            Subscribe(true, scheduled, paused, resumed, downloaded, completed);
            using (PhoneStandIn phone = Phones.Plug())
            {
                Phones.Connect(phone);
                try
                {
                    // AnimationWindow.Window_Closed, once the icon has flown to the task button.
                    var package = local.CreateOrUpdateAppPackage(args.PackageName, args.DisplayName, args.VersionCode, args.FileSizeInKb * 1024, args.IconUrl, null, args.ApkFileUrl, null);
                    Assert.Equal(JobScheduleResult.RunWaiting, Jobs.ScheduleAppJob2(StatisSource.OnlineStore + args.AppSourceId, package.FileUrl, package.FilePath,
                        package.PackageName, package.VersionCode, package.DisplayName, args.IconUrl, package.FileSize));
                    AppJob job = WaitFor("com.sample.reader", j => j.RunningState == AppJobRunningState.DownloadPaused);
                    // A single value strictly between 1 and 99, so the pause came after part of
                    // the file arrived but before all of it.
                    Assert.InRange(percents.Single(), 1, 99);
                    Assert.True(Jobs.ResumeSingleJob(job));
                    // Five events in all: scheduled, paused, resumed, downloaded, and installed or
                    // failed.
                    Assert.True(SpinWait.SpinUntil(() => states.Count == 5, 30000), string.Join(",", states));
                    Assert.True(percents.Count > 2 && percents.Last() == 100, string.Join(",", percents));
                    // Percents that never drop after the resume show the download went on from the
                    // kept part rather than from 0.
                    Assert.Equal(percents.OrderBy(p => p), percents); // went on from the kept part, not from 0
                }
                finally
                {
                    // Removes the same delegates in finally, since Jobs is shared with the other
                    // tests.
                    Subscribe(false, scheduled, paused, resumed, downloaded, completed);
                }
                Assert.Equal(new[] { "scheduled", "paused", "resumed", "downloaded", "installed" }, states);
                byte[] apk = File.ReadAllBytes(Path.Combine(WebServer.DataFolder, "apps", "com.sample.reader.apk"));
                Assert.Equal(apk, File.ReadAllBytes(phone.MapPath("/data/app/com.sample.reader-1.apk")));
                Assert.Equal(apk, File.ReadAllBytes(local.FindAppPackage("com.sample.reader").FilePath));
                Assert.Equal(File.ReadAllBytes(Path.Combine(WebServer.DataFolder, "icons", "com.sample.reader.png")), local.FindAppPackage("com.sample.reader").IconData);
                Assert.Equal(AppJobQueryResult.AJQR_InstallSucceed, Jobs.QueryAppPackageJobState("com.sample.reader"));
            }
        }

        [Fact]
        public void KeepsAnUnfinishedInstallOverARestartAndInstallsItWhenAPhoneConnects()
        {
            LocalModel2 local = Modules.Value;
            Assert.True(SpinWait.SpinUntil(() => Phones.Manager.GetConnectedDevice() == null, 15000));
            // Apks.Build always names its file app.apk, hence the fixed name after '*'.
            Jobs.AddIpcJob(Path.GetDirectoryName(Apks.Build("com.test.later", 5, "稍后安装")) + "*app.apk");
            AppJob job = WaitFor("com.test.later", j => j.RunningState == AppJobRunningState.InstallCompleted);
            Assert.Equal(AppJobError.Install_NoConnection, job.LastError);
            // The orphan lies in the same folder as the task's file, so the cleanup has to tell
            // the two apart.
            string kept = job.LocalFile, orphan = Path.Combine(Path.GetDirectoryName(kept), "orphan.apk");
            File.WriteAllText(orphan, "cached");

            // Closing: the job module saves its unfinished jobs; its exit disposes it.
            RaiseProgramEvent("MainWindowClosed");
            // The exit handler is private and static. It is invoked with a null sender, as nothing
            // here reads one.
            typeof(JobModuleInterface).GetMethod("OnWpfApplicationExit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, EventArgs.Empty });
            // The unfinished task is stored with the path of its kept APK.
            Assert.Contains(new InstallTaskDbAccess().SelectAll(), r => r.PackageName == "com.test.later" && r.FilePath == kept);
            // Next start: the local module (set up first) cleans the cached files, then the job module takes its tasks back.
            JobModuleInterface.Initialize();
            JobModuleInterface.Setup();
            local.CleanGarbageFilesOnPc();
            // Cleaning removes the orphan but must leave the file that the restored task points
            // to.
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(orphan), 10000));
            Assert.True(File.Exists(kept));
            RaiseProgramEvent("MainWindowLoaded");
            // Once the main window loads, the tasks are taken back and the stored rows are gone.
            Assert.Empty(new InstallTaskDbAccess().SelectAll());
            // Still no phone, so the taken-back job ends as before.
            Assert.Equal(AppJobError.Install_NoConnection, WaitFor("com.test.later", j => j.RunningState == AppJobRunningState.InstallCompleted).LastError);

            using (PhoneStandIn phone = Phones.Plug())
            {
                Phones.Connect(phone); // the phone model loads its apps: the job module retries what had no phone
                Assert.Equal(AppJobError.Succeed, WaitFor("com.test.later", j => j.LastError == AppJobError.Succeed).LastError);
                Assert.NotNull(phone.Data.FindApp("com.test.later"));
            }
        }

        [Fact]
        public void UpgradesAnAppInstalledElsewhereFromTheUpdatableTabAndInstallsTheNextApp()
        {
            LocalModel2 local = Modules.Value;
            // No PC-side package exists, so the upgrade has to work from the phone's app list
            // alone.
            Assert.Null(local.FindAppPackage("com.sample.weather")); // installed on the phone, never through the PC
            using (PhoneStandIn phone = Phones.Plug(d => d.Apps.Add(new PhoneApp { Package = "com.sample.weather", Label = "天气", VersionName = "1.0", VersionCode = 1 })))
            {
                Phones.Connect(phone);
                var model = (MobileModel)PhoneModuleInterface.PhoneModel;
                // the phone model loads the apps of a phone that connects, then asks the web service for their updates
                Assert.True(SpinWait.SpinUntil(() => model.TakeInstalledUpdatableApplications()?.Any(app => app.PackageName == "com.sample.weather") == true, 20000));
                var tab = new TabUpdatableViewModel(model);
                tab.CommandUpdate(tab.UpdatableApplicationList.Single(app => app.PackageName == "com.sample.weather"));

                Assert.Equal(AppJobError.Succeed, WaitFor("com.sample.weather", j => j.RunningState == AppJobRunningState.InstallCompleted).LastError);
                Assert.Equal(30, phone.Data.FindApp("com.sample.weather").VersionCode);
                // A second install after the upgrade shows the install thread did not stop after
                // it.
                Jobs.AddIpcJob(Path.GetDirectoryName(Apks.Build("com.test.next", 2, "下一个")) + "*app.apk"); // the install thread still runs
                Assert.Equal(AppJobError.Succeed, WaitFor("com.test.next", j => j.RunningState == AppJobRunningState.InstallCompleted).LastError);
            }
        }

        [Fact]
        public void RefusesWhatItCannotFetchOrAlreadyHasAndDeletesSelectedJobs()
        {
            LocalModel2 local = Modules.Value;
            string url = WebServer.Start().BaseAddress + "files/apps/com.sample.puzzle.apk", icon = WebServer.Start().BaseAddress + "files/icons/com.sample.puzzle.png";
            Func<string, string, JobScheduleResult> schedule = (package, apkUrl) =>
            {
                local.CreateOrUpdateAppPackage(package, "拼图", 5, 8779, icon, null, apkUrl, null); // as AnimationWindow
                return Jobs.ScheduleAppJob2("1001_01", apkUrl, null, package, 5, "拼图", icon, 8779);
            };
            // An https URL is refused outright, and no job is left for the package.
            Assert.Equal(JobScheduleResult.BadArgument, schedule("com.sample.puzzle", url.Replace("http://", "https://")));
            Assert.Equal(AppJobQueryResult.AJQR_NotExists, Jobs.QueryAppPackageJobState("com.sample.puzzle"));
            // A file the server does not have: the download fails, a retry fails again.
            Assert.Equal(JobScheduleResult.RunWaiting, schedule("com.sample.missing", url.Replace("puzzle", "missing")));
            IAppJob failed = WaitFor("com.sample.missing", j => j.RunningState == AppJobRunningState.InstallCompleted);
            Assert.Equal(AppJobError.Download_InternetError, failed.LastError);
            Assert.Equal(AppJobQueryResult.AJQR_InstallFailed, Jobs.QueryAppPackageJobState("com.sample.missing"));
            // The retry is accepted but fails the same way.
            Assert.True(Jobs.RetrySingleJob(failed));
            Assert.Equal(AppJobError.Download_InternetError, WaitFor("com.sample.missing", j => j.RunningState == AppJobRunningState.InstallCompleted).LastError);

            var removed = new List<string>();
            AppJobEventHandler onRemoved = job => { lock (removed) removed.Add(job.AppPackageName); };
            Jobs.AppJobRemoved += onRemoved;
            try
            {
                Assert.Equal(JobScheduleResult.RunWaiting, schedule("com.sample.puzzle", url));
                // A second schedule of a package that already has a job is refused.
                Assert.Equal(JobScheduleResult.Duplicated, schedule("com.sample.puzzle", url));
                // Waits for progress so that the delete hits a running download.
                WaitFor("com.sample.puzzle", j => j.ProgressPercent > 0);
                // The task list's select all, then delete: the download under way is cancelled, the failed job dropped.
                Jobs.GetAppJobSnapshot().ForEach(j => ((AppJob)j).IsSelected = j.AppPackageName == "com.sample.puzzle" || j.AppPackageName == "com.sample.missing");
                Assert.Equal(2, Jobs.DeleteSelectedJobs());
                // The removals may come in either order, hence the sort below.
                Assert.True(SpinWait.SpinUntil(() => removed.Count == 2, 10000), string.Join(",", removed));
            }
            finally
            {
                Jobs.AppJobRemoved -= onRemoved;
            }
            Assert.Equal(new[] { "com.sample.missing", "com.sample.puzzle" }, removed.OrderBy(p => p));
            Assert.Null(Jobs.FindAppJobByPackageName("com.sample.puzzle"));
        }

        [Fact]
        public void ARecommendedAppsNewVersionKeepsItsIconAndIsDownloadedAfresh()
        {
            LocalModel2 local = Modules.Value;
            byte[] icon = File.ReadAllBytes(Path.Combine(WebServer.DataFolder, "icons", "com.sample.notes.png"));
            // A RecommendApp built from raw protobuf fields, varying only field 3, the version.
            // Field 6's icon URL leads nowhere, so the icon can only come from the kept data.
            Func<int, ws.RecommendApp> server = version => ws.RecommendApp.ParseFrom(ProtoWire.Encode((1, "com.test.recommend"), (2, "推荐"), (3, version),
                (4, 9), (5, WebServer.Start().BaseAddress + "files/apps/com.sample.notes.apk"), (6, "http://127.0.0.1/none.png"), (7, 9)));
            // Installed once from the PC (version 1, its APK kept in the managed folder), then recommended by the server with its icon.
            string kept = Directory.ModuleInterface.DirectoryService.CopyApplicationFileToManagedDir(Apks.Build("com.test.recommend", 1, "推荐"), "推荐");
            var package = local.CreateAppPackage("com.test.recommend", "推荐", 1, 9216, null, null, null, kept);
            Loader(local, "RecommendTobeCreated", server(1));
            local.UpdateAppPackageIcon(package, icon); // IconDataLoader
            var recommended = (RecommendPackage)local.FindRecommendAppPackage("com.test.recommend");
            Assert.Equal(new object[] { icon, kept }, new object[] { recommended.IconData, package.FilePath });

            // Version 2 from the server: the recommendation keeps its icon, the package takes the
            // new version, and the version-1 file is dropped.
            Loader(local, "RecommendTobeUpdated", recommended, server(2));
            Assert.Equal(new object[] { 2, icon, 2 }, new object[] { recommended.VersionCode, recommended.IconData, package.VersionCode });
            Assert.False(File.Exists(package.FilePath)); // the kept version-1 file no longer stands for it
            // So the store's install of version 2 (AnimationWindow) goes to a download, not to the old file.
            Assert.Same(package, local.CreateOrUpdateAppPackage("com.test.recommend", "推荐", 2, 9216, null, null, package.FileUrl, null));
            Assert.Equal(JobScheduleResult.RunWaiting, Jobs.ScheduleAppJob2("1001_01", package.FileUrl, package.FilePath, "com.test.recommend", 2, "推荐", "http://127.0.0.1/none.png", 9216));
            // Progress is only possible for a download. The job is deleted so it does not linger
            // for the other tests.
            Assert.True(Jobs.DeleteSingleJob(WaitFor("com.test.recommend", j => j.ProgressPercent > 0))); // only a download has progress
        }

        /// <summary>What OnlineApplicationLoadWorker's events call in LocalModel2.</summary>
        private static void Loader(LocalModel2 local, string handler, params object[] args)
        {
            // Bound by name to a private instance method, so a renamed handler fails here at run
            // time.
            typeof(LocalModel2).GetMethod("OnInternetResourceLoader_" + handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(local, args);
        }

        /// <summary>
        /// Polls for up to 30 s. The failure message shows the last state and error seen.
        /// </summary>
        private static AppJob WaitFor(string package, Func<AppJob, bool> condition)
        {
            AppJob job = null;
            Assert.True(SpinWait.SpinUntil(() => (job = (AppJob)Jobs.FindAppJobByPackageName(package)) != null && condition(job), 30000),
                package + ": " + job?.RunningState + " " + job?.LastError);
            return job;
        }

        /// <summary>
        /// The handlers are matched to the events by position. Calling again with add false removes
        /// the same delegates.
        /// </summary>
        private static void Subscribe(bool add, params AppJobEventHandler[] handlers)
        {
            string[] events = { "AppJobScheduled", "AppJobPaused", "AppJobResumed", "AppJobDownloadSucceed", "AppJobCompleted" };
            for (int i = 0; i < events.Length; i++)
            {
                EventInfo e = typeof(IJobModel).GetEvent(events[i]);
                if (add) e.AddEventHandler(Jobs, handlers[i]); else e.RemoveEventHandler(Jobs, handlers[i]);
            }
        }

        /// <summary>Program.RaiseMainWindowLoaded/Closed take the WPF MainWindow, which Mono cannot load: raise the event itself.</summary>
        private static void RaiseProgramEvent(string name)
        {
            ((EventHandler)typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Program.Instance))?.Invoke(Program.Instance, EventArgs.Empty);
        }
    }

    /// <summary>APK files built with aapt: a label and an icon need the android attribute ids, from a small framework package built first.</summary>
    internal static class Apks
    {
        public static string Build(string package, int versionCode, string label)
        {
            // A fresh folder per call, so builds of the same package never share files.
            string dir = Path.Combine(Path.GetTempPath(), "misavan-apk-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Path.Combine(dir, "fw/res/values"));
            System.IO.Directory.CreateDirectory(Path.Combine(dir, "app/res/values"));
            System.IO.Directory.CreateDirectory(Path.Combine(dir, "app/res/drawable"));
            // Each entry is name:id:format. The framework package makes these attributes public
            // under the given ids, so the app manifest's android: attributes resolve.
            var attrs = new[] { "label:0x01010001:string", "icon:0x01010002:reference", "versionCode:0x0101021b:integer" }.Select(a => a.Split(':'));
            File.WriteAllText(Path.Combine(dir, "fw/AndroidManifest.xml"), "<manifest package=\"android\"/>");
            File.WriteAllText(Path.Combine(dir, "fw/res/values/attrs.xml"), "<resources>" + string.Concat(attrs.Select(a =>
                $"<attr name=\"{a[0]}\" format=\"{a[2]}\"/><public type=\"attr\" name=\"{a[0]}\" id=\"{a[1]}\"/>")) + "</resources>");
            File.WriteAllText(Path.Combine(dir, "app/AndroidManifest.xml"), "<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"" + package +
                "\" android:versionCode=\"" + versionCode + "\"><application android:label=\"@string/n\" android:icon=\"@drawable/icon\"/></manifest>");
            File.WriteAllText(Path.Combine(dir, "app/res/values/s.xml"), "<resources><string name=\"n\">" + label + "</string></resources>");
            File.Copy(Path.Combine(WebServer.DataFolder, "icons", "com.sample.notes.png"), Path.Combine(dir, "app/res/drawable/icon.png"));
            // The framework package has to exist first, because the app build links against it
            // with -I.
            Aapt(dir, "package -x -M fw/AndroidManifest.xml -S fw/res -F fw.apk");
            Aapt(dir, "package -M app/AndroidManifest.xml -S app/res -I fw.apk -F app.apk");
            return Path.Combine(dir, "app.apk");
        }

        /// <summary>
        /// aapt is looked up as a plain program name. Any exit code other than 0 fails the test.
        /// </summary>
        private static void Aapt(string dir, string arguments)
        {
            using (Process aapt = Process.Start(new ProcessStartInfo("aapt", arguments) { WorkingDirectory = dir, UseShellExecute = false }))
            {
                aapt.WaitForExit();
                Assert.Equal(0, aapt.ExitCode);
            }
        }
    }
}
