using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Elvidor.Phone;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// The SD-card page: FileItem holds WPF ImageSource fields, so Mono cannot load FileItem, nor TreeNoteItem,
    /// SdCardFileMgrViewModel and the file operation view-models that hold lists of it. Each job is sent here as its
    /// view-model sends it to the phone, and read back from the phone's listing (FsLsDir, what TreeNoteItem.LoadContent lists).
    /// </summary>
    [Collection(Phones.Collection)]
    public class SdCardFileTests
    {
        [Fact]
        public void MakesAFolderImportsRenamesCopiesMovesExportsAndDeletesAFile()
        {
            using (PhoneStandIn phone = Phones.Plug())
            {
                IPhoneConnection connection = Phones.Connect(phone);
                string sd = phone.Data.SdCardPath, error, local = Path.GetTempFileName();
                // Non-ASCII text checks that push and pull keep the bytes unchanged.
                File.WriteAllText(local, "账单 2026\n");

                Assert.True(connection.FsCreateFile2(sd + "/Docs", true, out error));          // NameNewFolder
                Assert.Contains("Docs/", Names(connection, sd));
                Assert.True(connection.FsPushFile(local, sd + "/Docs/a.txt", null, out error)); // FileInportViewModel (adb push)
                // A rename is a move to a new name in the same folder.
                Assert.True(connection.FsMoveFile2(sd + "/Docs/a.txt", sd + "/Docs/b.txt", false)); // ReNameFile
                Assert.Equal(new[] { "b.txt" }, Names(connection, sd + "/Docs"));

                long copied = 0;                                                               // FileCopyViewModel
                // The callback's current values are summed, so they must be per-call increments;
                // their sum must equal the file length.
                Assert.True(connection.FsCopyFile2(sd + "/Docs/b.txt", sd + "/b.txt", new FileInfo(local).Length, false, out error,
                    (total, current, opened) => { copied += current; return true; }));
                Assert.Equal(new FileInfo(local).Length, copied);
                Assert.True(connection.FsCreateFile2(sd + "/Moved", true, out error));         // FileMoveViewModel
                Assert.True(connection.FsMoveFile2(sd + "/b.txt", sd + "/Moved/b.txt", false));
                Assert.DoesNotContain("b.txt", Names(connection, sd));
                Assert.Equal(new[] { "b.txt" }, Names(connection, sd + "/Moved"));

                Assert.True(connection.FsPullFile(local + ".back", sd + "/Moved/b.txt", null, out error)); // FileExportViewModel
                Assert.Equal(File.ReadAllText(local), File.ReadAllText(local + ".back"));
                Assert.True(connection.FsRmFile(sd + "/Moved/b.txt", out error));             // FileDeleteViewModel
                Assert.Empty(Names(connection, sd + "/Moved"));
                // The copy in Docs is untouched by the move and delete of the other one.
                Assert.Equal(new[] { "b.txt" }, Names(connection, sd + "/Docs"));
            }
        }

        [Fact]
        public void ACopyOntoAFullCardIsRefused()
        {
            using (PhoneStandIn phone = Phones.Plug())
            {
                IPhoneConnection connection = Phones.Connect(phone);
                string sd = phone.Data.SdCardPath, error;
                long used = new DirectoryInfo(phone.SdCardFolder).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                // 50 MB free, under the 100 MB the copy page keeps, so the storage info must
                // report less than that.
                phone.Data.SdCardCapacity = used + 50 * 1024 * 1024;

                // FileCopyViewModel.AccquireContentSize keeps 100 MB free on the card
                IStorageLoaderRequestHandle storage = StorageDataLoader.Instance.Request();
                storage.Wait(3000);
                Assert.True(storage.IsSdCardSucceed && storage.SdCardInfo.Mounted);
                Assert.True(storage.SdCardInfo.Available < 100 * 1024 * 1024);

                // Only 10 bytes free, far below the used bytes the copy asks for, so the phone
                // must refuse.
                phone.Data.SdCardCapacity = used + 10;
                Assert.False(connection.FsCopyFile2(sd + "/DCIM", sd + "/DCIM copy", used, true, out error, null));
                // A refused copy leaves no folder behind.
                Assert.DoesNotContain("DCIM copy/", Names(connection, sd));
            }
        }

        /// <summary>The names of a phone folder's listing (folders end with '/'), as FileItem.ParserListResultLine reads `ls -l`.</summary>
        private static List<string> Names(IPhoneConnection connection, string folder)
        {
            List<string> lines;
            string error;
            Assert.True(connection.FsLsDir(folder, out lines, out error), error);
            // Group 1 is the type character (d for a folder) and group 2 the name after the HH:MM
            // time. The size is optional because folders list none. Lines that do not match, such
            // as the total line, are dropped. \r is trimmed because lines may end in it. Sorting
            // lets callers compare with fixed arrays.
            return lines.Select(l => Regex.Match(l.TrimEnd('\r'), @"^([-d])\S{9}\s+\S+\s+\S+\s+(?:\d+\s+)?\S+\s+\d\d:\d\d\s(.+)$"))
                .Where(m => m.Success).Select(m => m.Groups[2].Value + (m.Groups[1].Value == "d" ? "/" : "")).OrderBy(n => n).ToList();
        }
    }
}
