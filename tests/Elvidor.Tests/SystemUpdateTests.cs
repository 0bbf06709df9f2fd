using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Elvidor.Local;
using Elvidor.Local.Internal;
using Elvidor.Phone;
using Elvidor.Stubs;
using Elvidor.SystemUpdate;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// The system-update page. OtaManagerViewModel's handlers hand their states to the WPF dispatcher, so the chain is run
    /// through the calls they make: the phone's OTA info, OtaModule's query, the OTA job's download and upload, the flash.
    /// </summary>
    [Collection(Phones.Collection)]
    public class SystemUpdateTests
    {
        [Fact]
        public void FindsTheNewerSystemDownloadsUploadsAndFlashesItAndFindsNothingForACurrentPhone()
        {
            WebServer.Start();
            string managed = Path.Combine(ProgramStore.Open(), "managed");
            // Downloaded patches are kept under this managed root.
            Directory.ModuleInterface.DirectoryService.ChangeManagedRootPath(managed);
            // Intialize runs only if no other test class has initialised the module already.
            if (LocalModuleInterface.LocalModel == null)
                LocalModuleInterface.Intialize();
            ((OtaLocalModel)LocalModuleInterface.OtaLocalModel).LoadDatabase();
            var ota = new OtaModule();
            System.GC.SuppressFinalize(ota); // never set up: its finalizer would unsubscribe from Program.Instance

            // Model and version are what the OTA query is made from; the answer below must be the
            // next version.
            using (PhoneStandIn phone = Phones.Plug(d => { d.Model = "X9"; d.OtaVersion = "X9_11_A.01"; }))
            {
                IPhoneConnection connection = Phones.Connect(phone);
                int appVersion;
                bool permission;
                string betaV2, mode, current, betaV1, account;
                Assert.True(connection.SysQueryOtaInfo(out appVersion, out permission, out betaV2, out mode, out current, out betaV1, out account));
                Assert.True(permission);

                // OtaManagerViewModel.OnConnectionEstablished
                OtaModel model = ota.QueryOTAApi(phone.Data.Imei, current, connection.Brand, phone.Data.Model, appVersion);
                Assert.Equal(new[] { "X9_11_A.02", "修复Wi-Fi断连，优化耗电" }, new[] { model.NewVersion, model.Description });
                PatchModel patch = model.Patchs.Single();

                // OnekeyUpdate: the patch recorded and downloaded; StartUpdate: a job from the local file uploads it
                LocalModuleInterface.OtaLocalModel.CreatePatch(patch.Name, patch.Url, (int)patch.Size, patch.Md5, null);
                // No local file yet, so the job downloads from the url. The upload job below is
                // built with the downloaded file instead.
                OtaJob download = OtaJob.BuildJob(patch.Url, null, patch.Name, patch.Size);
                var percents = new List<int>();
                download.PropertyChanged += (sender, e) => { if (e.PropertyName == "ProgressPercent") percents.Add(download.ProgressPercent); };
                download.DoDownloadWork();
                Assert.Equal(new object[] { OtaJobRunningState.DownloadCompleted, OtaJobError.Succeed }, new object[] { download.RunningState, download.LastError });
                // More than three progress reports, ending at 100 and never going back (next
                // assert).
                Assert.True(percents.Count > 3 && percents.Last() == 100, string.Join(",", percents));
                Assert.Equal(percents.OrderBy(p => p), percents);
                Assert.Equal(download.LocalFile, LocalModuleInterface.OtaLocalModel.FindPatch(patch.Name).Path); // kept in the managed rom folder
                // MD5 as lowercase hex without dashes, the form the patch carries.
                Assert.Equal(patch.Md5, BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(download.LocalFile))).Replace("-", "").ToLowerInvariant());
                OtaJob upload = OtaJob.BuildJob(patch.Url, download.LocalFile, patch.Name, patch.Size);
                upload.DoUploadWork();
                Assert.Equal(new object[] { OtaJobRunningState.UploadCompleted, OtaJobError.Succeed }, new object[] { upload.RunningState, upload.LastError });
                string onPhone = phone.Data.SdCardPath + "/pcassistant/" + Path.GetFileName(download.LocalFile);
                Assert.Equal(File.ReadAllBytes(Path.Combine(WebServer.DataFolder, "ota", "X9_11_A.01-A.02.zip")),
                    File.ReadAllBytes(Path.Combine(phone.SdCardFolder, "pcassistant", Path.GetFileName(download.LocalFile))));

                // the last patch uploaded: the phone is asked to flash the packages on its card
                Assert.True(connection.SysFlashDevice(new List<string> { onPhone }));
                Assert.Equal(new[] { onPhone }, phone.Data.FlashedPackages);

                // OnekeyUpdate through the module: a download that fails stays its job until the page deletes the jobs
                OtaModuleInterface.Initialize();
                OtaModuleInterface.Setup();
                IOtaModule module = OtaModuleInterface.OtaSubject;
                var failed = new ManualResetEventSlim();
                module.OtaJobCompleted += job => failed.Set();
                // A url that does not exist: the job fails, and OtaJobCompleted is raised for the
                // failed job too.
                module.ScheduleOtaJob(null, patch.Url + ".missing", "missing", patch.Size);
                Assert.True(failed.Wait(30000));
                // One job removed, the failed one, which leaves the snapshot empty.
                Assert.Equal(1, module.DeleteJobs());
                Assert.Empty(module.GetOtaJobSnapshot());

                // a phone on the newest version: no package (the xml query; its json fallback needs the WPF App for its user agent)
                object none = typeof(OtaModule).GetMethod("QueryOTAApiV1", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(ota, new object[] { phone.Data.Imei, "X9_11_A.03", connection.Brand, phone.Data.Model, appVersion });
                Assert.Null(none);
            }
        }
    }
}
