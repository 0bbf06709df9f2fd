using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvidor.Phone.Internal;
using Xunit;

namespace Elvidor.Tests
{
    [Collection(Phones.Collection)]
    public class PhoneFileTests : IClassFixture<ConnectedPhone>
    {
        private readonly ConnectedPhone _phone;

        public PhoneFileTests(ConnectedPhone phone)
        {
            _phone = phone;
        }

        [Fact]
        public void PushesListsPullsMovesAndRemovesAFileOverAdb()
        {
            var connection = _phone.Connection;
            string local = Path.GetTempFileName(), back = local + ".back";
            File.WriteAllText(local, "第一行\nsecond line\n");
            string error;
            bool exists;
            int length;
            List<string> listing;

            // A folder name with a space and non-ASCII text, and a file name with an apostrophe,
            // check that paths survive quoting on the phone.
            Assert.True(connection.FsMkdir("/sdcard/", "备份 1"));
            Assert.True(connection.FsPushFile(local, "/sdcard/备份 1/it's.txt", null, out error));
            Assert.True(connection.FsGetFileState("/sdcard/备份 1/it's.txt", out exists, out length) && exists);
            Assert.Equal(new FileInfo(local).Length, length);
            Assert.True(connection.FsLsDir("/sdcard/备份 1", out listing, out error));
            // Each listing line ends with a space followed by the file name.
            Assert.EndsWith(" it's.txt", Assert.Single(listing));

            Assert.True(connection.FsMoveFile("/sdcard/备份 1/it's.txt", "/sdcard/备份 1/b.txt"));
            Assert.True(connection.FsPullFile(back, "/sdcard/备份 1/b.txt", null, out error));
            Assert.Equal(File.ReadAllText(local), File.ReadAllText(back));
            Assert.True(connection.FsRmDirectoryRecursion("/sdcard/备份 1", out error));
            Assert.False(System.IO.Directory.Exists(Path.Combine(_phone.Phone.SdCardFolder, "备份 1")));

            // Once removed, listing and pulling fail rather than return empty.
            Assert.False(connection.FsLsDir("/sdcard/备份 1", out listing, out error));
            Assert.False(connection.FsPullFile(back, "/sdcard/备份 1/b.txt", null, out error));
        }

        [Fact]
        public void CopyingAFolderOnThePhoneReportsProgressThatAddsUpToItsSize()
        {
            // as FileCopyViewModel.CopyProcessCallBack, which adds up the reported sizes of an open connection
            long reported = 0, size = PhoneStandInSize("DCIM");
            string error;
            Assert.True(_phone.Connection.FsCopyFile2("/sdcard/DCIM", "/sdcard/DCIM copy", size, true, out error,
                (total, current, opened) => { reported += opened ? current : 0; return true; }));
            Assert.Equal(size, reported);
            Assert.Equal(size, PhoneStandInSize("DCIM copy"));

            // A missing source fails, and a null callback is accepted.
            Assert.False(_phone.Connection.FsCopyFile2("/sdcard/none", "/sdcard/none copy", 0, false, out error, null));
        }

        [Fact]
        public void AdbRefusesAnUnknownDeviceAndAForwardToAnotherPort()
        {
            AdbComponent adb = Phones.Manager.GetAdbComponent();
            string brand, failMessage;
            // A device path for a device that is not present.
            Assert.False(adb.ReadMobileBrand(@"\\?\usb#vid_22d9&pid_2769&mi_01#gone", out brand, out failMessage));
            // Forwarding to remote port 5555 is refused, even from a free local port.
            Assert.False(adb.ForwardPort(_phone.Phone.Serial, NetHelper.GetFreePort(), 5555, out failMessage));
        }

        private long PhoneStandInSize(string folder)
        {
            // Total bytes of all files, subfolders included.
            return new DirectoryInfo(Path.Combine(_phone.Phone.SdCardFolder, folder)).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
    }
}
