/*
 * Tests the plugins that choose the root for new files and folders: force, diskspace,
 * minfreespace, and a plugin compiled at run time and loaded from the Plugins folder. Each test
 * mounts fresh roots and checks which real folder the new entry lands in.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using WinMergeFS.Common;
using Xunit;

namespace WinMergeFSTests
{
    public class RootChoiceTests
    {
        [Fact]
        public void ForcePicksItsParameterRoot()
        {
            string first = Drive.Root();
            string second = Drive.Root();
            // With force, the new file is expected in the second root, index 1.
            var plugins = Drive.Plugins(new ProfilePluginEntry("diskspace", 0, 100, 0), new ProfilePluginEntry("force", 1, 0, 1));
            using (Drive drive = new Drive('P', plugins, new RootEntry(first, false), new RootEntry(second, false)))
            {
                Assert.Equal(0, drive.Write("\\new.txt", "x"));
                Assert.True(File.Exists(second + "/new.txt"));
            }
        }

        [Fact]
        public void DiskspaceSkipsReadOnlyRootsAndRootsRemovedAfterMounting()
        {
            string readOnly = Drive.Root();
            string removed = Drive.Root();
            string writable = Drive.Root();
            using (Drive drive = new Drive('Q', Drive.Diskspace(), new RootEntry(readOnly, true), new RootEntry(removed, false), new RootEntry(writable, false)))
            {
                // The second root is deleted after mounting, so the choice must skip it as well as
                // the read-only first root.
                Directory.Delete(removed);
                Assert.Equal(0, drive.Ops.CreateDirectory("\\made", new Dokan.DokanFileInfo()));
                Assert.Equal(0, drive.Write("\\made\\new.txt", "x"));
                Assert.True(File.Exists(writable + "/made/new.txt"));
                Assert.Empty(Directory.GetFileSystemEntries(readOnly));
            }
        }

        [Fact]
        public void MinFreeSpaceLowersRootsUnderItsParameterUntilNoRootIsLeft()
        {
            string root = Drive.Root();
            var plugins = Drive.Plugins(new ProfilePluginEntry("minfreespace", 1, 0, 1), new ProfilePluginEntry("diskspace", 0, 100, 0));
            using (Drive drive = new Drive('R', plugins, new RootEntry(root, false)))
            {
                Assert.Equal(0, drive.Write("\\small.txt", "x"));
                // The plugin entry is changed on the mounted profile, and the next write is
                // expected to see it: no root qualifies, so the create answers -5 and no file is
                // made.
                drive.Profile.Plugins["minfreespace"].Parameter = int.MaxValue;
                Assert.Equal(-5, drive.Write("\\big.txt", "x"));
                Assert.False(File.Exists(root + "/big.txt"));
            }
        }

        [Fact]
        public void ExternalPluginInPluginsFolderDecidesWhereNewFilesGo()
        {
            string folder = Drive.Root("Plugins\\");
            // Compiles the plugin against the assembly that declares IRootSelectPlugin, into
            // folder/Plugins/LastRoot.dll.
            CompilerParameters options = new CompilerParameters(new[] { typeof(IRootSelectPlugin).Assembly.Location, "System.dll" }, folder + "/Plugins/LastRoot.dll");
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, @"
                using System.Collections.Generic;
                using WinMergeFS.Common;
                public class LastRoot : IRootSelectPlugin
                {
                    public string PluginAuthor { get; set; }
                    public string PluginDescription { get; set; }
                    public string PluginID { get; set; }
                    public string PluginVersion { get; set; }
                    public void PluginRegister(Profile profile, LoggerEventHandler logger, ref Dictionary<string, RootSelectPluginDelegate> files, ref Dictionary<string, RootSelectPluginDelegate> dirs)
                    {
                        files.Add(""lastroot"", Rate);
                        dirs.Add(""lastroot"", Rate);
                    }
                    void Rate(Profile profile, ref List<int> rating, string filename) { rating[rating.Count - 1] += 10; }
                }");
            // The plugin adds 10 to the last root's rating for both files and folders, under the
            // ID lastroot, which the profile below names.
            Assert.Empty(compiled.Errors);

            string first = Drive.Root();
            string second = Drive.Root();
            string working = Environment.CurrentDirectory;
            // The current directory points at the folder holding Plugins only while the drive is
            // mounted, so the plugin is found relative to it. The finally block restores it even
            // if mounting throws.
            Environment.CurrentDirectory = folder;
            try
            {
                using (Drive drive = new Drive('S', Drive.Plugins(new ProfilePluginEntry("lastroot", 0, 0, 0)), new RootEntry(first, false), new RootEntry(second, false)))
                {
                    Environment.CurrentDirectory = working;
                    Assert.Equal(0, drive.Write("\\new.txt", "x"));
                    // The plugin's rating sends the new file to the second root, which is the last
                    // one.
                    Assert.True(File.Exists(second + "/new.txt"));
                }
            }
            finally
            {
                Environment.CurrentDirectory = working;
            }
        }
    }
}
