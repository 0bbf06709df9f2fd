using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Elvidor.Local;
using Elvidor.Local.Internal;
using Elvidor.Phone;
using Elvidor.Phone.Internal;
using Elvidor.SystemUpdate;
using Elvidor.WebService;
using Google.Protobuf;
using WebServices;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// The jobs that talk to the vendor's web services, against the web stand-in (stubs/WebServices). WebServiceApi's
    /// addresses are static: the classes that set them share one collection and never run side by side.
    /// </summary>
    [Collection("WebServiceApi")]
    public class WebServiceTests
    {
        /// <summary>
        /// Start runs for each test instance and resets WebServiceApi's static addresses; the
        /// server itself starts only once.
        /// </summary>
        private readonly WebStandIn _server = WebServer.Start();

        [Fact]
        public void SendsFeedbackThatTheServiceStores()
        {
            byte[] picture = { 0x89, 0x50, 0x4E, 0x47, 0x00, 0xFF };
            // Built as FeedbackDialog.AdviceService builds it; no phone connected, so no phone model.
            var builder = new ws.Advice.Builder();
            builder.SetClientVersion(typeof(WebServiceApi).Assembly.GetName().Version.ToString());
            // A GUID in the content lets this test find its own stored file among other feedback
            // in the folder.
            string content = "安装失败; 请看截图 " + Guid.NewGuid();
            builder.SetContent(content);
            builder.SetPhonenumber("13800138000");
            builder.SetAdvicepicture(Google.ProtocolBuffers.ByteString.CopyFrom(picture));
            builder.SetPictureformat("png");
            builder.SetUserName("小王");

            ws.AdviceReturn verdict = WebServiceApi.AdviceApi(builder.Build(), 15000);

            Assert.True(verdict.Result);
            // Single: exactly one stored file must carry this content line.
            string stored = System.IO.Directory.GetFiles(WebServer.FeedbackFolder, "*.txt").Select(File.ReadAllText)
                .Single(text => text.Contains("content: " + content + "\n"));
            Assert.Contains("userName: 小王\n", stored);
            // 15 is the length of "advicepicture: "; the rest of the line is the stored picture's
            // file name.
            string pictureFile = stored.Split('\n').Single(line => line.StartsWith("advicepicture: ")).Substring(15);
            Assert.Equal(picture, File.ReadAllBytes(Path.Combine(WebServer.FeedbackFolder, pictureFile)));
        }

        [Fact]
        public void ReadsTopAppsAndRecommendedAppsIntoTheLocalStore()
        {
            // Two apps asked for; the service's order is kept.
            ws.AppTopReturn top = WebServiceApi.QueryAppTop(2, 5000);
            Assert.Equal(new[] { "com.sample.weather", "com.sample.reader" }, top.AppsList.Select(item => item.PackageName));

            // As LocalModuleInterface does on MainWindowLoaded: load the store, then start the recommend loader.
            LocalModel2 local = LocalModules.Value;
            local.SetupWebOfficialDataLoader();
            byte[] icon = File.ReadAllBytes(Path.Combine(WebServer.DataFolder, "icons", "com.sample.notes.png"));
            // The recommend loader runs in the background: poll up to 10 s until the icon bytes
            // arrive.
            Assert.True(SpinWait.SpinUntil(() => local.FindAppPackage("com.sample.notes")?.IconData?.SequenceEqual(icon) == true, 10000));

            RecommendAppDbRecord[] stored = new RecommendDbAccess().SelectAll(false).Where(r => r.PackageName.StartsWith("com.sample.")).ToArray();
            // Each entry is PackageName:VersionCode:DisplayOrder.
            Assert.Equal(new[] { "com.sample.reader:12:1", "com.sample.notes:7:2", "com.sample.puzzle:5:3" },
                stored.OrderBy(r => r.DisplayOrder).Select(r => r.PackageName + ":" + r.VersionCode + ":" + r.DisplayOrder));
            Assert.Equal(_server.BaseAddress + "files/apps/com.sample.notes.apk", local.FindAppPackage("com.sample.notes").FileUrl);
        }

        [Fact]
        public void KeepsTheCloudCleanConfigsWithTheirUpdateTime()
        {
            string dataDir = ProgramStore.Open();
            // Deleted first, so the first query has no kept update time and takes the whole
            // config.
            File.Delete(Path.Combine(dataDir, "MemoryCleanConfig.data"));
            File.Delete(Path.Combine(dataDir, "AutorunCleanConfig.data"));
            string updateTime;
            using (LocalModel2 first = QueryCleanConfig())
            {
                Assert.Equal(new[] { "com.sample.notes:1", "com.sample.weather:2" },
                    first.TakeMemoryAppsconfig(out updateTime).Select(app => app.PackageName + ":" + app.OperationType));
                Assert.Equal("2015-06-01 10:00:00", updateTime);
                Assert.Equal("com.sample.puzzle", first.TakeAutorunAppsConfig(out updateTime).Single().PackageName);
                Assert.Equal("2015-05-20 08:30:00", updateTime);
            }

            // The next start asks from the kept update time: the service has nothing newer, so the kept files stay.
            byte[] kept = File.ReadAllBytes(Path.Combine(dataDir, "MemoryCleanConfig.data"));
            using (LocalModel2 next = QueryCleanConfig())
            {
                Assert.Equal(2, next.TakeMemoryAppsconfig(out updateTime).Count);
                Assert.Equal("2015-06-01 10:00:00", updateTime);
                Assert.Equal(kept, File.ReadAllBytes(Path.Combine(dataDir, "MemoryCleanConfig.data")));
            }
        }

        /// <summary>MobileModel owns the AppUpdateModel (it holds WPF-typed lists, so it cannot be built under Mono).</summary>
        [Fact]
        public void AnswersTheAppUpdateQueryWithTheNewerApps()
        {
            // Only reader must come back as updatable; the other three must not be offered.
            var apps = new List<InstalledApplication>
            {
                new InstalledApplication { PackageName = "com.sample.reader", VersionCode = 10 },
                new InstalledApplication { PackageName = "com.sample.notes", VersionCode = 7 },
                new InstalledApplication { PackageName = "com.sample.puzzle", VersionCode = 9 },
                new InstalledApplication { PackageName = "com.sample.weather", VersionCode = 1, IsBuildIn = true },
            };
            IAppUpdateModel updates = new AppUpdateModel();
            var loaded = new ManualResetEventSlim();
            updates.UpdateSummaryLoaded += (sender, e) => loaded.Set();

            updates.RefershUpdatableApplicationsAsync(apps); // MobileModel.LoadInstalledApps, with the list the phone gave
            Assert.True(loaded.Wait(10000));
            ws.AppReturn newer = updates.TakeUpdatableApplications().Single();
            InstalledApplication reader = apps.Single(app => app.PackageName == newer.Package);
            reader.SetUpdateInfo(newer); // MobileModel.OnUpdatableApplicationsLoaded

            long size = new FileInfo(Path.Combine(WebServer.DataFolder, "apps", "com.sample.reader.apk")).Length;
            // Size rounded up to whole KiB: 1025 bytes gives 2048, 1024 stays 1024.
            Assert.Equal(new object[] { "com.sample.reader", 12, "1.2.0", _server.BaseAddress + "files/apps/com.sample.reader.apk", (int)((size + 1023) / 1024 * 1024) },
                new object[] { reader.PackageName, reader.UpdateAppVersionCode, reader.UpdateAppVersionName, reader.UpdateAppUrl, reader.UpdateAppFileSize });
            Assert.Equal(InstalledPackageState.UJ_Ready, reader.OperationState);
        }

        [Fact]
        public void ResumesAStoppedDownloadWhereItStopped()
        {
            // Loads the store and the patch database before the job is built.
            _ = LocalModules.Value;
            byte[] package = File.ReadAllBytes(Path.Combine(WebServer.DataFolder, "ota", "X9_11_A.02-A.03.zip"));
            OtaJob job = OtaJobFor(new PatchModel { Name = "X9_11_A.02-A.03", Url = _server.BaseAddress + "files/ota/X9_11_A.02-A.03.zip", Size = package.Length });
            var percents = new List<int>();
            job.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName != "ProgressPercent") return;
                percents.Add(job.ProgressPercent);
                // Pausing from the first progress report stops the download part way, and
                // DoDownloadWork returns with DownloadPaused.
                if (percents.Count == 1) job.PauseAsync(); // the user pauses after the first part arrived
            };

            job.DoDownloadWork();
            Assert.Equal(OtaJobRunningState.DownloadPaused, job.RunningState);
            int pausedAt = percents.Single();
            // Neither 0 nor 100: part of the file was kept and some remained.
            Assert.InRange(pausedAt, 1, 99);

            job.DoDownloadWork(); // OtaModule.ResumeJobs hands the paused job to the scheduler again
            Assert.Equal(OtaJobRunningState.DownloadCompleted, job.RunningState);
            Assert.True(percents[1] > pausedAt, string.Join(",", percents)); // went on from the kept part, not from 0
            // Equal byte for byte: the kept part plus the rest, with nothing repeated.
            Assert.Equal(package, File.ReadAllBytes(job.LocalFile));
        }

        [Fact]
        public void AnswersNullWhenTheServiceIsUnreachableUnreadableOrAnswersSomethingElse()
        {
            string dataDir = ProgramStore.Open();
            string memoryCache = Path.Combine(dataDir, "MemoryCleanConfig.data");
            // The first query writes the kept file that is read into cached.
            using (QueryCleanConfig())
            {
            }
            byte[] cached = File.ReadAllBytes(memoryCache);
            try
            {
                // Nothing listens there.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                WebServiceApi.BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/ws/";
                probe.Stop();
                // QueryAppTop answers null when the connection fails, while AdviceApi throws.
                Assert.Null(WebServiceApi.QueryAppTop(200, 2000));
                // FeedbackDialog.AdviceService tells this apart as BadInternetConnect.
                Assert.Throws<WebException>(() => WebServiceApi.AdviceApi(new ws.Advice.Builder().SetContent("x").Build(), 2000));
                using (LocalModel2 offline = QueryCleanConfig())
                {
                    string updateTime;
                    // With the service unreachable, the kept config is used and the file is left
                    // as it was.
                    Assert.Equal(2, offline.TakeMemoryAppsconfig(out updateTime).Count); // from the kept file
                    Assert.Equal(cached, File.ReadAllBytes(memoryCache));
                }

                // An HTML page where protobuf is expected (the store pages' host).
                WebServiceApi.BaseUrl = _server.BaseAddress + "store/";
                Assert.Null(WebServiceApi.QueryAppTop(200, 5000));
                Assert.Null(WebServiceApi.QueryRecommendApps(5000));
            }
            finally
            {
                WebServer.Start();
            }
            // A request the service cannot read gets 400.
            Assert.Null(WebServiceApi.QueryMemoryCleanConfigApi("yesterday", 5000));
        }

        /// <summary>
        /// The local module as Program starts it and its MainWindowLoaded loads it, over the program's store; downloads go to
        /// the storage folder chosen in the settings.
        /// </summary>
        internal static readonly Lazy<LocalModel2> LocalModules = new Lazy<LocalModel2>(() =>
        {
            Directory.ModuleInterface.DirectoryService.ChangeManagedRootPath(Path.Combine(ProgramStore.Open(), "managed"));
            // Another class may have initialised the module already.
            if (LocalModuleInterface.LocalModel == null)
                LocalModuleInterface.Intialize();
            var local = (LocalModel2)LocalModuleInterface.LocalModel;
            local.LoadDatabase();
            ((OtaLocalModel)LocalModuleInterface.OtaLocalModel).LoadDatabase();
            return local;
        });

        private static OtaJob OtaJobFor(PatchModel patch)
        {
            IOtaLocalModel patches = LocalModuleInterface.OtaLocalModel;
            // Created only when missing, since the patch row may be left from an earlier test.
            if (patches.FindPatch(patch.Name) == null)
                patches.CreatePatch(patch.Name, patch.Url, (int)patch.Size, patch.Md5, null);
            return OtaJob.BuildJob(patch.Url, null, patch.Name, patch.Size);
        }

        /// <summary>What LocalModel2.LoadDatabase starts on a Task once the store is loaded.</summary>
        private static LocalModel2 QueryCleanConfig()
        {
            var model = new LocalModel2();
            // Called directly so the test need not wait on the Task that LoadDatabase starts.
            typeof(LocalModel2).GetMethod("QueryGarbageCleanCloudConfig", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(model, null);
            return model;
        }
    }

    /// <summary>
    /// The web stand-in, started once, with the program's settings pointed at it: WebServiceApi's addresses and the
    /// appSettings that the store pages and the driver download read.
    /// </summary>
    internal static class WebServer
    {
        public static readonly string DataFolder = Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(WebServer).Assembly.CodeBase).LocalPath), "WebServicesData");

        public static readonly string FeedbackFolder = Path.Combine(Path.GetTempPath(), "elvidor-feedback-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Lazy: one server per run, however many tests call Start.
        /// </summary>
        private static readonly Lazy<WebStandIn> Server = new Lazy<WebStandIn>(() =>
        {
            // Feedback files are removed when the domain unloads.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => { if (System.IO.Directory.Exists(FeedbackFolder)) System.IO.Directory.Delete(FeedbackFolder, true); };
            WebStandIn server = WebStandIn.Start(DataFolder, FeedbackFolder);
            return server;
        });

        public static WebStandIn Start()
        {
            WebStandIn server = Server.Value;
            // Set again on every call, because tests point BaseUrl elsewhere.
            WebServiceApi.BaseUrl = server.BaseAddress + "ws/";
            WebServiceApi.OtaXmlQueryUrl = server.BaseAddress + "ota-xml/getapi/Query_Update";
            WebServiceApi.OtaJsonQueryUrl = server.BaseAddress + "ota-json/getapi/Query_Update";
            return server;
        }
    }

    /// <summary>Protobuf wire bytes written with Google.Protobuf's coded streams, independent of the ws.* messages.</summary>
    internal static class ProtoWire
    {
        /// <summary>
        /// Int values are written as varints. Anything else is cast to string, so another type
        /// throws.
        /// </summary>
        public static byte[] Encode(params (int Field, object Value)[] fields)
        {
            using (var stream = new MemoryStream())
            {
                var output = new CodedOutputStream(stream);
                foreach (var (field, value) in fields)
                {
                    if (value is int number)
                    {
                        output.WriteTag(field, WireFormat.WireType.Varint);
                        output.WriteInt32(number);
                    }
                    else
                    {
                        output.WriteTag(field, WireFormat.WireType.LengthDelimited);
                        output.WriteString((string)value);
                    }
                }
                // Flush pushes the buffered bytes into the MemoryStream before ToArray reads it.
                output.Flush();
                return stream.ToArray();
            }
        }
    }
}
