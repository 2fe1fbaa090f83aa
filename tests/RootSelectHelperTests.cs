/*
 * Checks how RootSelectHelper resolves a virtual path against an ordered list of roots and how it
 * reports disk space across those roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WinMergeFS.Common;
using Xunit;

namespace WinMergeFSTests
{
    public class RootSelectHelperTests
    {
        [Fact]
        public void FirstRootHoldingANameWins()
        {
            // Both roots hold a.txt and dir, so the asserts expect the earlier root, index 0, to
            // answer for them, while b.txt and only exist in the second root alone.
            string first = Drive.Root("a.txt", "dir\\");
            string second = Drive.Root("a.txt", "b.txt", "dir\\", "only\\");
            RootSelectHelper helper = new RootSelectHelper(new Profile("", "", 'T',
                new List<RootEntry> { new RootEntry(first, false), new RootEntry(second, false) }, null));

            Assert.Equal(0, helper.GetFileRoot("\\a.txt"));
            Assert.Equal(1, helper.GetFileRoot("\\b.txt"));
            // A directory does not count as a file, so the file lookup for dir returns -1 even
            // though dir exists in both roots.
            Assert.Equal(-1, helper.GetFileRoot("\\dir"));
            Assert.Equal(1, helper.GetDirectoryRoot("\\only"));
            Assert.Equal(-1, helper.GetDirectoryRoot("\\a.txt"));
            Assert.Equal(second + "\\b.txt", helper.GetFilePath("\\b.txt"));
            Assert.Equal(first + "\\dir", helper.GetDirectoryPath("\\dir"));
            // A name found in no root yields an empty string, not null or an exception.
            Assert.Equal("", helper.GetFilePath("\\none"));
            Assert.Equal("", helper.GetDirectoryPath("\\none"));
        }

        [Fact]
        public void SpaceOfEachDiskIsCountedOnce()
        {
            // The asserts expect both roots to sit on one disk whose total is counted once, with
            // the first character of the root path naming that drive.
            string root = Drive.Root();
            RootSelectHelper helper = new RootSelectHelper(new Profile("", "", 'T',
                new List<RootEntry> { new RootEntry(root, false), new RootEntry(Drive.Root(), false) }, null));
            DriveInfo disk = new DriveInfo(root.Substring(0, 1));

            Assert.Equal((ulong)disk.TotalSize, helper.GetSpaceInfo(1).TotalSize);
            Assert.Equal((ulong)disk.TotalSize, helper.GetSpaceInfo().TotalSize);
            // Index 2 is past the two entries, so it throws, and the asserts expect that failure
            // to set HasErrors.
            Assert.Throws<ArgumentOutOfRangeException>(() => helper.GetSpaceInfo(2));
            Assert.True(helper.HasErrors);
        }
    }
}
