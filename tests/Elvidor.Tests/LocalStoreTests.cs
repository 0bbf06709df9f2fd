using System;
using System.IO;
using System.Linq;
using Elvidor.Local.Internal;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// The program's data folder and SQLite store, opened once per test run (a second, different opening would move the
    /// data folder under the tests that use it).
    /// </summary>
    internal static class ProgramStore
    {
        /// <summary>
        /// Lazy shares one opening among all tests and classes. Its default thread-safe mode runs
        /// OpenStore only once, even when parallel tests reach it together.
        /// </summary>
        public static readonly Lazy<string> StoreFile = new Lazy<string>(OpenStore);

        /// <summary>Returns the program's data folder.</summary>
        public static string Open()
        {
            return Path.GetDirectoryName(StoreFile.Value);
        }

        /// <summary>
        /// Opens the store as Program does: the Directory service first, then Persistent. The program's data folder is
        /// %AppData%\LANBETEC\MisaVan; under Mono %AppData% is $XDG_CONFIG_HOME, pointed here at a new, empty folder.
        /// </summary>
        private static string OpenStore()
        {
            // A new folder on every run, so the store starts empty and earlier runs cannot change
            // the row counts the tests check.
            string appData = Path.Combine(Path.GetTempPath(), "elvidor-store-" + Guid.NewGuid().ToString("N"));
            // Set before either module initializes, so the paths they build fall under the new
            // folder. KeepsARecommendedAppAndItsIconInANewStore checks that the store file lies
            // under it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            // Deletes the whole folder, store file included, when the test domain unloads.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => System.IO.Directory.Delete(appData, true);
            Directory.ModuleInterface.Initialize();
            Persistent.ModuleInterface.Initialize();
            return Path.Combine(Directory.ModuleInterface.DirectoryService.GetProgramAppDataPath(), "assistantlocaldata.db");
        }
    }

    public class LocalStoreTests
    {
        /// <summary>
        /// Counts rows in plain SQL, not through the DbAccess classes, so rows that their reads
        /// hide are still counted. The table and condition are spliced into the text as given.
        /// </summary>
        private static long Rows(string table, string where)
        {
            return Persistent.ModuleInterface.ExecuteDbFunctionResult(db =>
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "select count(*) from " + table + " where " + where;
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            });
        }

        /// <summary>
        /// Builds a record as if it came from the server: (field number, value) pairs are encoded,
        /// parsed as ws.RecommendApp and then converted. Fields left out keep their defaults.
        /// </summary>
        private static RecommendAppDbRecord FromServer(params (int Field, object Value)[] fields)
        {
            return RecommendAppDbRecordHelper.MakeFromRemote(ws.RecommendApp.ParseFrom(ProtoWire.Encode(fields)));
        }

        [Fact]
        public void KeepsARecommendedAppAndItsIconInANewStore()
        {
            // Reading StoreFile opens the store before RecommendDbAccess is used.
            string file = ProgramStore.StoreFile.Value;
            var db = new RecommendDbAccess();
            byte[] icon = { 0x89, 0x50, 0x4E, 0x47, 0, 0x27 };

            // LocalModel2: RecommendTobeCreated stores the server's app, UpdateRecommendAppIcon adds its icon later.
            RecommendAppDbRecord record = FromServer((1, "com.tencent.mm"), (2, "微信"), (3, 1100), (4, 30720),
                (5, "http://127.0.0.1/mm.apk"), (6, "http://127.0.0.1/mm.png"), (7, 2), (8, 5000));
            Assert.True(db.InsertOne(record));
            var package = new RecommendPackage(record);
            RecommendAppDbRecord withIcon = RecommendAppDbRecordHelper.MakeFromLocal(package);
            withIcon.IconData = icon;
            // The origin is a fresh record made from the same package. withIcon differs from it
            // only in IconData.
            Assert.True(db.UpdateOne(RecommendAppDbRecordHelper.MakeFromLocal(package), withIcon));

            Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), file);
            Assert.True(File.Exists(file));
            RecommendAppDbRecord read = db.SelectAll(true).Single(r => r.PackageName == "com.tencent.mm");
            // The server's field 4 is read back multiplied by 1024: 30720 becomes 31457280.
            Assert.Equal(new object[] { "微信", 1100, 30720 * 1024, "http://127.0.0.1/mm.apk", 2, 5000 },
                new object[] { read.DisplayName, read.VersionCode, read.FileSize, read.AppUrl, read.DisplayOrder, read.InstallCount });
            Assert.Equal(icon, read.IconData);
        }

        [Fact]
        public void UpdatesOnlyWhatTheServerSentAndDropsRecommendedAppsWithoutADownloadUrl()
        {
            // Discarded; this only makes sure the store is open.
            _ = ProgramStore.StoreFile.Value;
            var db = new RecommendDbAccess();
            Assert.True(db.InsertOne(FromServer((1, "com.example.reader"), (2, "阅读"), (3, 3), (5, "http://127.0.0.1/r.apk"), (7, 1), (8, 10))));
            Assert.True(db.InsertOne(FromServer((1, "com.example.gone"), (2, "旧应用"), (5, "http://127.0.0.1/g.apk"))));
            // An app without field 5 is refused on insert.
            Assert.False(db.InsertOne(FromServer((1, "com.example.nourl"), (2, "无地址"))));

            // LocalModel2.RecommendTobeUpdated: the stored app as origin, the server's new record as new value.
            var reader = db.SelectAll(false).Single(r => r.PackageName == "com.example.reader");
            Assert.True(db.UpdateOne(reader, FromServer((1, "com.example.reader"), (3, 4), (8, 10))));
            // UpdateOne also writes into the origin object: VersionCode becomes 4, and
            // DisplayOrder stays 1 because field 7 was not sent.
            Assert.Equal(new object[] { 4, 1 }, new object[] { reader.VersionCode, reader.DisplayOrder }); // the cached origin too
            var gone = db.SelectAll(false).Single(r => r.PackageName == "com.example.gone");
            // An empty field 5 marks the app for dropping.
            Assert.True(db.UpdateOne(gone, FromServer((1, "com.example.gone"), (5, ""))));

            RecommendAppDbRecord[] kept = db.SelectAll(false).Where(r => r.PackageName.StartsWith("com.example.")).ToArray();
            Assert.Equal(new[] { "com.example.reader" }, kept.Select(r => r.PackageName));
            Assert.Equal(new object[] { "阅读", 4, "http://127.0.0.1/r.apk", 1 }, new object[] { kept[0].DisplayName, kept[0].VersionCode, kept[0].AppUrl, kept[0].DisplayOrder });
            // SelectAll(false) already leaves it out, but its row is still in the table.
            Assert.Equal(1, Rows("recommend_packages", "package_name='com.example.gone'"));
            db.SelectAll(true);
            // Only SelectAll(true) deletes the row.
            Assert.Equal(0, Rows("recommend_packages", "package_name='com.example.gone'"));
            Assert.True(db.DeleteOne("com.example.reader"));
            // Deleting a package that is already gone returns false.
            Assert.False(db.DeleteOne("com.example.reader"));
        }

        [Fact]
        public void RemembersEachPhonesBackupUntilItsFileIsGone()
        {
            string folder = Path.GetDirectoryName(ProgramStore.StoreFile.Value);
            string oldBkg = Path.Combine(folder, "old-backup.bkg");
            string newBkg = Path.Combine(folder, "new-backup.bkg");
            // Both backup files must exist. A record whose file is missing is dropped by
            // SelectAll, as deleted.bkg shows.
            File.WriteAllBytes(oldBkg, new byte[] { 0, 0, 0, 0, 0x11, 6, 3, 1 });
            File.WriteAllBytes(newBkg, new byte[] { 0, 0, 0, 0, 0x11, 6, 3, 1 });
            var db = new PhoneDataDbAccess();

            // LocalModel2.InsertPhoneDataRecord: a new IMEI is inserted, a known one gets its path updated.
            var phone = new PhoneDataRecord { Imei = "864690021234567", AutoBackupFilePath = oldBkg };
            Assert.True(db.InsertOne(phone));
            // A second insert for a known IMEI fails, so the caller updates instead.
            Assert.False(db.InsertOne(new PhoneDataRecord { Imei = phone.Imei, AutoBackupFilePath = newBkg }));
            Assert.True(db.UpdateOne(phone, new PhoneDataRecord { AutoBackupFilePath = newBkg }));
            Assert.Equal(newBkg, phone.AutoBackupFilePath);
            // deleted.bkg is never written, so this record is dropped when the records are read.
            Assert.True(db.InsertOne(new PhoneDataRecord { Imei = "864690029999999", AutoBackupFilePath = Path.Combine(folder, "deleted.bkg") }));

            var records = db.SelectAll();
            Assert.Equal(new[] { "864690021234567=" + newBkg }, records.Select(r => r.Imei + "=" + r.AutoBackupFilePath));
            // A count of 0 shows that SelectAll deleted the row, not just left it out of its
            // result.
            Assert.Equal(0, Rows("phone_data", "imei='864690029999999'"));
        }
    }
}
