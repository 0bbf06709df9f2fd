using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Elvidor.Backup;
using Elvidor.Backup.Internal;
using Elvidor.Phone;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// Backing up a phone and restoring a backup to it (J10-J11), against the phone stand-in. Mono cannot load the backup
    /// and restore modules (BackupContact ... RestorePhoto: their ItemTypeImage is a WPF BitmapImage) nor RestoreViewModel
    /// (it reads the ini through kernel32), so the tests run what those modules run, in their order: the phone model's
    /// lists, the codecs, the phone calls, BackupModel's folder and backup.bkg, NativeMethods.ZipExtract.
    /// </summary>
    [Collection(Phones.Collection)]
    public class BackupRestoreTests : IDisposable
    {
        /// <summary>
        /// A temporary root per test, deleted with all its content in Dispose.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "misavan-backup-" + Guid.NewGuid().ToString("N"));

        public BackupRestoreTests()
        {
            System.IO.Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(_root, true);
        }

        [Fact]
        public void BacksUpAPhoneAndRestoresTheBackupAfterItsDataChanged()
        {
            using (PhoneStandIn phone = Phones.Plug())
            {
                IPhoneConnection conn = Phones.Connect(phone);
                IPhoneModel model = PhoneModuleInterface.PhoneModel;
                // All five lists must be loaded before they are taken for the backup.
                Assert.True(SpinWait.SpinUntil(() => model.IsContactInfoLoaded() && model.IsSmsInfoLoaded() && model.IsCallRecordInfoLoaded()
                    && model.IsApplicationInfoLoaded() && model.IsPhotoInfoLoaded(), 30000));
                model.LoadContactDetailAsync();  // BackupModel.CheckContactDetailInfoLoaded, which BackupContact waits for
                Assert.True(SpinWait.SpinUntil(model.IsAllContactDetailInfoLoaded, 30000));

                // BackupContact, BackupSMS, BackupCallRecord, BackupApp, BackupPhoto: ExecuteBackup(folder)
                string folder = Path.Combine(_root, conn.Model + "(2026-0101-120000)");
                System.IO.Directory.CreateDirectory(folder + "\\App\\");  // BackupModel.Execute, BackupApp
                var contacts = new ContactCodec();
                model.TakeContactGroups().ToList().ForEach(contacts.AddGroup);
                model.TakeContacts().ToList().ForEach(contacts.AddContact);
                Assert.True(contacts.SaveToFile(folder + "\\contact.vcf"));
                var smses = new SmsCodec();
                model.TakeShortMessages().ToList().ForEach(smses.AddSms);
                Assert.True(smses.SaveToFile(folder + "\\msg.csv"));
                var calls = new CallRecordCodec();
                model.TakeCallRecords().ToList().ForEach(calls.AddCallRecord);
                Assert.True(calls.SaveToFile(folder + "\\CallRecord.csv"));
                var apks = new List<string>();
                foreach (InstalledApplication app in model.TakeInstalledUserApplications())
                    apks.Add(Pull(conn, folder + "\\App\\" + app.PackageName + ".apk", app.FilePathOnMobile));
                var photos = new List<string>();
                foreach (Photo photo in model.TakePhotos())
                {
                    // The last two path parts, folder and file name, are kept as Photo\folder\file
                    // so that restore can rebuild them.
                    string[] parts = photo.FullPath.Split('/');
                    System.IO.Directory.CreateDirectory(folder + "\\Photo\\" + parts[parts.Length - 2]);
                    photos.Add(Pull(conn, folder + "\\Photo\\" + parts[parts.Length - 2] + "\\" + parts.Last(), photo.FullPath));
                }
                Assert.Equal(new[] { 3, 2, 3, 3, 2, 3 },
                    new[] { contacts.ContactsCount, contacts.GroupsCount, smses.SmsesCount, calls.CallRecordsCount, apks.Count, photos.Count });

                // The phone's data changes: contacts, a group, SMS, calls and the user apps are gone.
                lock (phone.Data)
                {
                    phone.Data.Contacts.Clear();
                    // Only one group goes, so the restore must create that one and reuse the other
                    // by name.
                    phone.Data.Groups.RemoveAll(g => g.Name == "同事");
                    phone.Data.Messages.Clear();
                    phone.Data.Calls.Clear();
                }
                Assert.Equal("Success", phone.Uninstall("com.example.notes"));
                Assert.Equal("Success", phone.Uninstall("com.example.weather"));

                // RestoreContact, RestoreSMS, RestoreCallRecord, RestoreApp, RestorePhoto: ExecuteLoader(dir), ExecuteRestore()
                RestoreContacts(conn, folder);
                var smsLoader = new SmsCodec();
                Assert.True(smsLoader.LoadFormFile(folder + "\\msg.csv"));
                Assert.True(conn.PimCreateMultiSMS(Enumerable.Range(0, smsLoader.SmsesCount).Select(smsLoader.GetSms).ToList()));
                var callLoader = new CallRecordCodec();
                Assert.True(callLoader.LoadFormFile(folder + "\\CallRecord.csv"));
                Assert.True(conn.PimCreateMultiCallRecord(Enumerable.Range(0, callLoader.CallRecordsCount).Select(callLoader.GetCallRecord).ToList()));
                // One temporary path on the card, reused by each install.
                string temp = model.SdcardMountedPath + "/temp_misavan.apk";
                foreach (string apk in apks)
                    Install(conn, apk, temp);
                foreach (string file in photos)
                {
                    string[] parts = file.Split('\\');
                    string unique;
                    // A unique name keeps restored photos from overwriting files already there.
                    Assert.True(conn.FsGenerateUniqueFileName(model.SdcardMountedPath + "/ZJBPhotosRestore/" + parts[parts.Length - 2] + "/" + parts.Last(), out unique));
                    Push(conn, file, unique);
                    Assert.True(conn.MmAddPhotoOnMobile(new Photo { FullPath = unique }));
                }

                // Each kind read back from the phone.
                var groups = new List<ContactGroup>();
                Assert.True(conn.PimLoadContactGroupList(groups));
                var restored = new List<Contact>();
                Assert.True(conn.PimLoadContactList(restored));
                // Each group appears once among the restored contacts, mapped back from the
                // phone's ids to names.
                Assert.Equal(new[] { "同事", "家人" }, restored.SelectMany(c => c.Groups)
                    .Select(g => groups.Single(p => p.RecordId.ToString() == g.GroupId).Name).OrderBy(n => n));
                Assert.Equal(3, restored.Count);
                var messages = new List<SMS>();
                Assert.True(conn.PimLoadSMSList(messages));
                Assert.Equal(model.TakeShortMessages().Select(m => m.Content).OrderBy(c => c), messages.Select(m => m.Content).OrderBy(c => c));
                var records = new List<CallRecord>();
                Assert.True(conn.PimLoadCallRecordList(records));
                Assert.Equal(new[] { 0, 65, 120 }, records.Select(r => r.Duration).OrderBy(d => d));
                var apps = new List<InstalledApplication>();
                Assert.True(conn.PmQueryInstalledPackages(apps));
                Assert.Equal(new[] { 105, 231 }, apps.Where(a => a.PackageName.StartsWith("com.example.")).Select(a => a.VersionCode).OrderBy(v => v));
                var onPhone = new List<Photo>();
                Assert.True(conn.MmLoadPhotoList(onPhone));
                Assert.Equal(3, onPhone.Count(p => p.FullPath.Contains("/ZJBPhotosRestore/")));
            }
        }

        // RestoreContact.ExecuteRestore: the phone's groups, the backup's groups the phone lacks (by name) created, each
        // contact's group names replaced by the phone's group ids, contacts created 20 at a time.
        private static void RestoreContacts(IPhoneConnection conn, string folder)
        {
            var codec = new ContactCodec();
            Assert.True(codec.LoadFormFile(folder + "\\contact.vcf"));
            var phoneGroups = new List<ContactGroup>();
            Assert.True(conn.PimLoadContactGroupList(phoneGroups));
            // ToList is needed because the body adds to phoneGroups, which the Where reads.
            // Enumerating lazily while it changes would throw.
            foreach (ContactGroup group in Enumerable.Range(0, codec.GroupsCount).Select(codec.GetGroup).Where(g => phoneGroups.All(p => p.Name != g.Name)).ToList())
            {
                Assert.True(conn.PimCreateContactGroup(group));
                // The added group's RecordId is used below, so it must hold the phone's id after
                // creation.
                phoneGroups.Add(group);
            }
            List<Contact> contacts = Enumerable.Range(0, codec.ContactsCount).Select(codec.GetContact).ToList();
            foreach (ContactDataItem item in contacts.SelectMany(c => c.Groups))
                item.GroupId = phoneGroups.Single(g => g.Name == item.GroupId).RecordId.ToString();
            Assert.Equal(contacts.Count, conn.PimCreateMultiContact(contacts));
        }

        // RestoreApp.ExecuteRestore for an APK the phone lacks: the temporary file replaced, installed External first.
        private static void Install(IPhoneConnection conn, string apk, string temp)
        {
            bool exists;
            int size;
            string error;
            Assert.True(conn.FsGetFileState(temp, out exists, out size));
            if (exists)
                Assert.True(conn.FsRmFile(temp, out error));
            Push(conn, apk, temp);
            InstallError code;
            Assert.True(conn.PmInstallPackage(temp, InstallLocation.External, true, out code, out error), error);
        }

        private static string Pull(IPhoneConnection conn, string local, string remote)
        {
            string error;
            Assert.True(conn.FsPullFile(local, remote, null, out error), error);
            return local;
        }

        private static void Push(IPhoneConnection conn, string local, string remote)
        {
            string error;
            Assert.True(conn.FsPushFile(local, remote, null, out error), error);
        }

        [Fact]
        public void WritesOnlyTheChosenModulesAndRestoresAnOldFormatBackup()
        {
            // No messages on the phone, so the only one read back is the restored one.
            using (PhoneStandIn phone = Phones.Plug(data => data.Messages.Clear()))
            {
                IPhoneConnection conn = Phones.Connect(phone);

                // No module chosen: BackupModel writes the folder, its warning and a backup.bkg that lists no module.
                Backup.ModuleInterface.Initialize();
                BackupModel backup = Backup.ModuleInterface.BackupModel_Subject;
                var states = new List<BackupState>();
                // The same method group removes the handler, since both delegates have the same
                // target and method.
                backup.BackupStateChanged += states.Add;
                string folder = Path.Combine(_root, conn.Model + "(2026-0101-130000)");
                bool autoResult = false;
                backup.ExecuteBackup(new List<BackupModuleItem>(), folder, true, ref autoResult);
                backup.BackupStateChanged -= states.Add;
                Assert.Equal(new[] { BackupState.BS_DoingBackup, BackupState.BS_BackupSucceed }, states.ToArray());
                Assert.Equal(new byte[] { 0, 0, 0, 0, 0x11, 6, 3, 1 }, File.ReadAllBytes(folder + "\\backup.bkg"));
                Assert.True(File.Exists(folder + "\\请不要修改或删除该文件夹的任何文件，否则会导致还原失败.txt"));
                Assert.False(File.Exists(folder + "\\contact.vcf") || File.Exists(folder + "\\msg.csv") || File.Exists(folder + "\\CallRecord.csv"));

                // The old format: one zip with every file at its root, ending in 10 06 03 01; ZipExtract refuses anything else.
                string old = Path.Combine(_root, "old.bkg");
                string files = Path.Combine(_root, "files");
                System.IO.Directory.CreateDirectory(files);
                var sms = new SmsCodec();
                sms.AddSms(new SMS { MessageId = 5, Timestamp = 1433124000000, Status = SmsStatus.SMS_RECEIVED, PhoneNumber = "10086", Content = "旧备份" });
                Assert.True(sms.SaveToFile(Path.Combine(files, "msg.csv")));
                File.WriteAllText(Path.Combine(files, "com.example.old.apk"), "package: name='com.example.old' versionCode='7' versionName='0.7'\n");
                ZipFile.CreateFromDirectory(files, old);
                // Four trailer bytes are appended after the zip. The new-format backup.bkg fails
                // ZipExtract below while this file passes.
                using (var file = new FileStream(old, FileMode.Append))
                    file.Write(new byte[] { 0x10, 6, 3, 1 }, 0, 4);
                string dir = Path.Combine(_root, "old");
                Assert.False(NativeMethods.ZipExtract(folder + "\\backup.bkg", Path.Combine(_root, "new")));
                Assert.True(NativeMethods.ZipExtract(old, dir));

                var loader = new SmsCodec();
                Assert.True(loader.LoadFormFile(Path.Combine(dir, "msg.csv")));
                Assert.True(conn.PimCreateMultiSMS(new List<SMS> { loader.GetSms(0) }));
                // An old backup keeps its APKs at the root, and exactly one is there.
                Install(conn, new DirectoryInfo(dir).GetFiles("*.apk").Single().FullName, "/data/local/tmp/temp_misavan.apk");
                var messages = new List<SMS>();
                Assert.True(conn.PimLoadSMSList(messages));
                Assert.Equal(new[] { "旧备份" }, messages.Select(m => m.Content));
                var apps = new List<InstalledApplication>();
                Assert.True(conn.PmQueryInstalledPackages(apps));
                Assert.Equal(7, apps.Single(a => a.PackageName == "com.example.old").VersionCode);
            }
        }
    }
}
