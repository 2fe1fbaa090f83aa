/*
 * Tests the operations on a mounted drive: merged listings across roots, Win32 error codes
 * returned negated, where new and changed entries land in the real folders, read-only roots,
 * delete-on-close and concurrent calls. Each test builds fresh roots and mounts them through Drive
 * on its own letter. It then checks results both through the operations and on disk.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dokan;
using WinMergeFS.Common;
using Xunit;

namespace WinMergeFSTests
{
    public class DriveTests
    {
        [Fact]
        public void ListingMergesRootsAndFilesOpenFromTheRootThatHoldsThem()
        {
            string first = Drive.Root("a.txt", "shared.txt");
            string second = Drive.Root("b.txt", "sub\\", "sub\\x.txt", "subx.txt");
            // shared.txt now exists in both roots: 10 characters in the first and 11 ("longer
            // text") in the second.
            File.WriteAllText(second + "\\shared.txt", "longer text");
            using (Drive drive = new Drive('D', Drive.Diskspace(), new RootEntry(first, false), new RootEntry(second, false)))
            {
                var listing = drive.List("\\");
                // The listing holds each name once, even where both roots hold it, and the sub
                // folder appears as "sub".
                Assert.Equal(new[] { "a.txt", "b.txt", "shared.txt", "sub", "subx.txt" }, listing.Select(f => f.FileName).OrderBy(n => n));
                Assert.Equal(0, drive.Ops.FindFiles("\\sub", new System.Collections.ArrayList(), new DokanFileInfo()));
                // Length 10 shows the entry is taken from the first root, the one listed first in
                // the profile.
                Assert.Equal("shared.txt".Length, listing.Single(f => f.FileName == "shared.txt").Length);
                Assert.Equal("b.txt", drive.Read("\\b.txt"));
                ulong free = 0, total = 0, totalFree = 0;
                Assert.Equal(0, drive.Ops.GetDiskFreeSpace(ref free, ref total, ref totalFree, new DokanFileInfo()));
                // Total size is expected to match the drive named by the first character of the
                // first root's path.
                Assert.Equal((ulong)new DriveInfo(first.Substring(0, 1)).TotalSize, total);

                // Files written straight into a real root, outside the drive, must show up in
                // later listings; WaitFor polls because they may not appear at once.
                File.WriteAllText(second + "\\sub\\added.txt", "added");
                Assert.True(Drive.WaitFor(() => drive.List("\\sub").Any(f => f.FileName == "added.txt")));
                File.WriteAllText(second + "\\added.txt", "added");
                Assert.True(Drive.WaitFor(() => drive.List("\\").Any(f => f.FileName == "added.txt")));
            }
        }

        [Fact]
        public void OpenAndCreateAnswerWin32Codes()
        {
            using (Drive drive = new Drive('E', Drive.Diskspace(), new RootEntry(Drive.Root("a.txt", "sub\\"), false)))
            {
                DokanFileInfo info = new DokanFileInfo();
                // -183 is ERROR_ALREADY_EXISTS negated; -2 (ERROR_FILE_NOT_FOUND) comes when the
                // folder exists but the file doesn't, and -3 (ERROR_PATH_NOT_FOUND) when the
                // folder itself is missing.
                Assert.Equal(-183, drive.Create("\\a.txt", FileMode.CreateNew, info));
                Assert.Equal(-2, drive.Create("\\sub\\none.txt", FileMode.Open, info));
                Assert.Equal(-3, drive.Create("\\nodir\\none.txt", FileMode.Open, info));
                // Opening a folder through CreateFile succeeds and marks the info as a directory.
                Assert.Equal(0, drive.Create("\\sub", FileMode.Open, info));
                Assert.True(info.IsDirectory);
                Assert.Equal(0, drive.Ops.OpenDirectory("\\sub", info));
                Assert.Equal(-3, drive.Ops.OpenDirectory("\\nodir", info));

                DokanFileInfo held = new DokanFileInfo();
                // The held handle shares nothing, so a second open answers -32
                // (ERROR_SHARING_VIOLATION) until Cleanup releases it.
                Assert.Equal(0, drive.Ops.CreateFile("\\a.txt", FileAccess.Read, FileShare.None, FileMode.Open, FileOptions.None, held));
                Assert.Equal(-32, drive.Create("\\a.txt", FileMode.Open, new DokanFileInfo()));
                FileInformation fileinfo = new FileInformation();
                Assert.Equal(0, drive.Ops.GetFileInformation("\\a.txt", fileinfo, held));
                Assert.Equal(5, fileinfo.Length);
                // A missing name answers -1 here, not one of the Win32 codes.
                Assert.Equal(-1, drive.Ops.GetFileInformation("\\none", fileinfo, held));
                drive.Ops.Cleanup("\\a.txt", held);
            }
        }

        [Fact]
        public void NewFileGoesToTheChosenRootWithItsParentMirrored()
        {
            string first = Drive.Root();
            string second = Drive.Root("sub\\");
            using (Drive drive = new Drive('F', Drive.Diskspace(), new RootEntry(first, false), new RootEntry(second, false)))
            {
                // Only the second root has sub, yet the file is expected in the first root, with
                // sub created there to hold it.
                Assert.Equal(0, drive.Write("\\sub\\new.txt", "hello"));
                Assert.Equal("hello", File.ReadAllText(first + "/sub/new.txt"));
                Assert.Equal("hello", drive.Read("\\sub\\new.txt"));
            }
        }

        [Fact]
        public void ReadOnlyRootRefusesChanges()
        {
            string writable = Drive.Root("w.txt", "sub\\");
            string root = Drive.Root("a.txt", "sub\\");
            // a.txt exists only in the read-only second root, while sub exists in both.
            using (Drive drive = new Drive('G', Drive.Diskspace(), new RootEntry(writable, false), new RootEntry(root, true)))
            {
                DokanFileInfo info = new DokanFileInfo();
                uint written = 0;
                // Opening a read-only file for reading and writing is allowed; changes to its
                // content are what answer -5 (ERROR_ACCESS_DENIED).
                Assert.Equal(0, drive.Create("\\a.txt", FileMode.Open, info));
                Assert.Equal(-5, drive.Ops.WriteFile("\\a.txt", new byte[] { 1 }, ref written, 0, info));
                Assert.Equal(-5, drive.Ops.SetEndOfFile("\\a.txt", 0, info));
                drive.Ops.Cleanup("\\a.txt", info);
                Assert.Equal(-5, drive.Create("\\a.txt", FileMode.Create, info));
                Assert.Equal(-5, drive.Ops.DeleteFile("\\a.txt", info));
                // Moving a file out of a read-only root is refused, and the target w.txt in the
                // writable root must be left untouched.
                Assert.Equal(-5, drive.Ops.MoveFile("\\a.txt", "\\w.txt", true, info));
                Assert.True(File.Exists(writable + "/w.txt"));
                Assert.Equal(-5, drive.Ops.SetFileAttributes("\\sub", FileAttributes.Normal, info));
                Assert.Equal(-5, drive.Ops.SetFileTime("\\a.txt", DateTime.Now, DateTime.Now, DateTime.Now, info));
                DateTime time = new DateTime(2001, 2, 3);
                // Changing sub's time is refused because the read-only root holds it, and the real
                // folder's time must stay unchanged.
                Assert.Equal(-5, drive.Ops.SetFileTime("\\sub", default(DateTime), default(DateTime), time, info));
                Assert.NotEqual(time, Directory.GetLastWriteTime(root + "/sub"));
                Assert.Equal("a.txt", File.ReadAllText(root + "/a.txt"));
            }
        }

        [Fact]
        public void DeleteOnCloseRemovesFilesAndFoldersButNotFoldersThatHoldFiles()
        {
            // a.txt is written with content, and empty.txt is overwritten next with zero bytes.
            // full holds a file two levels down, and empty exists in both roots.
            string first = Drive.Root("a.txt", "empty.txt", "empty\\", "full\\y\\", "full\\y\\x.txt");
            File.WriteAllText(first + "/empty.txt", "");
            string second = Drive.Root("empty\\");
            using (Drive drive = new Drive('H', Drive.Diskspace(), new RootEntry(first, false), new RootEntry(second, false)))
            {
                DokanFileInfo info = new DokanFileInfo();
                Assert.Equal(0, drive.Create("\\a.txt", FileMode.Open, info));
                Assert.Equal(0, drive.Ops.GetFileInformation("\\a.txt", new FileInformation(), info));
                drive.List("\\");
                DokanFileInfo empty = new DokanFileInfo();
                // A zero-length file still reports as a file, not a folder.
                Assert.Equal(0, drive.Ops.GetFileInformation("\\empty.txt", new FileInformation(), empty));
                Assert.False(empty.IsDirectory);
                // DeleteFile only answers whether deletion is allowed; the file is removed when
                // Cleanup runs with DeleteOnClose set.
                Assert.Equal(0, drive.Ops.DeleteFile("\\a.txt", info));
                info.DeleteOnClose = true;
                Assert.Equal(0, drive.Ops.Cleanup("\\a.txt", info));
                Assert.False(File.Exists(first + "/a.txt"));

                DokanFileInfo folder = new DokanFileInfo();
                // -145 is ERROR_DIR_NOT_EMPTY, given because full still holds y\x.txt.
                Assert.Equal(-145, drive.Ops.DeleteDirectory("\\full", folder));
                Assert.Equal(0, drive.Ops.DeleteDirectory("\\empty", folder));
                folder.DeleteOnClose = true;
                // Deleting the merged folder removes it from every root that holds it.
                Assert.Equal(0, drive.Ops.Cleanup("\\empty", folder));
                Assert.False(Directory.Exists(first + "/empty"));
                Assert.False(Directory.Exists(second + "/empty"));
                Assert.True(File.Exists(first + "/full/y/x.txt"));
            }
        }

        [Fact]
        public void ChangesReachTheRealFolders()
        {
            string first = Drive.Root("a.txt");
            string second = Drive.Root("b.txt", "c.txt");
            using (Drive drive = new Drive('I', Drive.Diskspace(), new RootEntry(first, false), new RootEntry(second, false)))
            {
                DokanFileInfo info = new DokanFileInfo();
                // The target folder moved doesn't exist yet; it is created in the root that holds
                // b.txt, which is the second.
                Assert.Equal(0, drive.Ops.MoveFile("\\b.txt", "\\moved\\b2.txt", false, info));
                Assert.Equal("b.txt", File.ReadAllText(second + "/moved/b2.txt"));
                // Without replace, moving onto an existing name answers -183.
                Assert.Equal(-183, drive.Ops.MoveFile("\\a.txt", "\\c.txt", false, info));

                // A new folder is expected in the first root; making it again answers -183.
                Assert.Equal(0, drive.Ops.CreateDirectory("\\made", info));
                Assert.True(Directory.Exists(first + "/made"));
                Assert.Equal(-183, drive.Ops.CreateDirectory("\\made", info));

                DateTime time = new DateTime(2001, 2, 3, 4, 5, 6);
                // Default creation and access times leave those times alone, so only the write
                // time is set.
                Assert.Equal(0, drive.Ops.SetFileTime("\\a.txt", default(DateTime), default(DateTime), time, info));
                Assert.Equal(time, File.GetLastWriteTime(first + "/a.txt"));

                Assert.Equal(0, drive.Ops.SetFileAttributes("\\a.txt", FileAttributes.ReadOnly, info));
                // Reads the permission string with the stat command and expects no write bit.
                Assert.DoesNotContain("w", Process.Start(new ProcessStartInfo("stat", "-c %A " + first + "/a.txt") { RedirectStandardOutput = true, UseShellExecute = false }).StandardOutput.ReadToEnd().Trim());

                Assert.Equal(0, drive.Create("\\c.txt", FileMode.Open, info));
                // c.txt holds "c.txt". SetEndOfFile 4 cuts it to "c.tx", an allocation of 8
                // doesn't lengthen it, and an allocation of 2 cuts it to "c.", which is what the
                // file holds afterwards.
                Assert.Equal(0, drive.Ops.SetEndOfFile("\\c.txt", 4, info));
                Assert.Equal(0, drive.Ops.SetAllocationSize("\\c.txt", 8, info));
                Assert.Equal(0, drive.Ops.SetAllocationSize("\\c.txt", 2, info));
                Assert.Equal(0, drive.Ops.FlushFileBuffers("\\c.txt", info));
                Assert.Equal(0, drive.Ops.CloseFile("\\c.txt", info));
                Assert.Equal("c.", File.ReadAllText(second + "/c.txt"));
            }
        }

        [Fact]
        public void ReadsOpensAndListingsOnManyThreadsAtOnceAllSucceed()
        {
            // Five threads run 500 rounds each: one reads a.txt through a single shared handle,
            // two open and write b.txt, and two list the root. Any non-zero answer or short read
            // counts as a failure.
            using (Drive drive = new Drive('J', Drive.Diskspace(), new RootEntry(Drive.Root("a.txt", "b.txt"), false)))
            {
                int failures = 0;
                DokanFileInfo held = new DokanFileInfo();
                Assert.Equal(0, drive.Create("\\a.txt", FileMode.Open, held));
                Action read = () =>
                {
                    uint count = 0;
                    if (drive.Ops.ReadFile("\\a.txt", new byte[16], ref count, 0, held) != 0 || count != 5)
                        Interlocked.Increment(ref failures);
                };
                Action open = () =>
                {
                    DokanFileInfo info = new DokanFileInfo();
                    uint written = 0;
                    // FileShare.ReadWrite in Create lets both open threads hold b.txt at the same
                    // time; 98 is the byte written.
                    if (drive.Create("\\b.txt", FileMode.Open, info) != 0 || drive.Ops.WriteFile("\\b.txt", new byte[] { 98 }, ref written, 0, info) != 0)
                        Interlocked.Increment(ref failures);
                    drive.Ops.Cleanup("\\b.txt", info);
                };
                Action list = () =>
                {
                    if (drive.Ops.FindFiles("\\", new ArrayList(), new DokanFileInfo()) != 0)
                        Interlocked.Increment(ref failures);
                };
                Thread[] threads = new[] { read, open, open, list, list }.Select(step => new Thread(() => { for (int i = 0; i < 500; i++) step(); })).ToArray();
                foreach (Thread thread in threads)
                    thread.Start();
                foreach (Thread thread in threads)
                    thread.Join();
                drive.Ops.Cleanup("\\a.txt", held);
                Assert.Equal(0, failures);
            }
        }
    }
}
