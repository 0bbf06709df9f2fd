using System.Collections.Generic;
using System.Linq;
using Elvidor.JobCenter.Internal;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// The store of unfinished jobs (install_tasks); the jobs themselves run in AppJobTests.
    /// </summary>
    public class JobCenterTests
    {
        [Fact]
        public void KeepsUnfinishedJobsOverARestartAndDropsIncompleteRecords()
        {
            // JobModel writes the jobs not finished on MainWindowClosed and reschedules them on MainWindowLoaded: by their
            // icon data (ScheduleAppJob), else by their icon url (ScheduleAppJob2).
            ProgramStore.Open();
            var store = new InstallTaskDbAccess();
            // The table is emptied first, because the store keeps records between runs.
            store.DeleteAll();
            store.InsertMulti(new List<InstallTaskRecord>
            {
                Record("com.icon", 3, r => { r.IconData = new byte[] { 1, 2, 3 }; r.FilePath = "/tmp/com.icon.apk"; }),
                Record("com.url", 5, r => r.IconUrl = "http://127.0.0.1/url.png"),
                Record("com.noversion", 0, r => r.IconUrl = "http://127.0.0.1/v.png"),
                Record("com.noname", 7, r => r.DisplayName = null),
            });

            List<InstallTaskRecord> restored = store.SelectAll().OrderBy(r => r.PackageName).ToList();

            // Records with VersionCode 0 or a null DisplayName are dropped. Only the two complete
            // records come back.
            Assert.Equal(new[] { "com.icon", "com.url" }, restored.Select(r => r.PackageName));
            Assert.Equal(new byte[] { 1, 2, 3 }, restored[0].IconData);
            // The icon-data record keeps no IconUrl. The url record keeps no IconData or FilePath.
            Assert.Null(restored[0].IconUrl);
            Assert.Equal("/tmp/com.icon.apk", restored[0].FilePath);
            // The order is IconData, IconUrl, FilePath, VersionCode, FileSize.
            Assert.Equal(new object[] { null, "http://127.0.0.1/url.png", null, 5, 2048 },
                new object[] { restored[1].IconData, restored[1].IconUrl, restored[1].FilePath, restored[1].VersionCode, restored[1].FileSize });
            // DeleteAll returns true and leaves SelectAll empty.
            Assert.True(store.DeleteAll());
            Assert.Empty(store.SelectAll());
        }

        private static InstallTaskRecord Record(string package, int versionCode, System.Action<InstallTaskRecord> change)
        {
            var record = new InstallTaskRecord
            {
                PackageName = package, AppSource = "5001_02", DisplayName = package, VersionCode = versionCode,
                FileUrl = "http://127.0.0.1/" + package + ".apk", FileSize = 2048,
            };
            change(record);
            return record;
        }
    }
}
