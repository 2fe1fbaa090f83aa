/*
 * Mounts a profile on a letter and hands back the operations registered for that letter, so tests
 * can call them as the file system would. Construction mounts and waits for the operations;
 * Dispose unmounts and waits until the API no longer lists the letter. Static helpers build
 * temporary root folders and plugin tables. Instance helpers wrap create, write, read and list
 * calls, each releasing its handle with Cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Dokan;
using Xunit;
using WinMergeFS.API;
using WinMergeFS.Common;
using Api = WinMergeFS.API.WinMergeFS;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WinMergeFSTests
{
    /// <summary>
    /// A profile mounted through the API, with its operations taken back from the Dokan stand-in
    /// as Windows would reach the drive.
    /// </summary>
    sealed class Drive : IDisposable
    {
        public readonly Api Api = new Api();
        public readonly List<string> Log = new List<string>();
        public readonly Profile Profile;
        public readonly DokanOperations Ops;

        public Drive(char letter, Dictionary<string, ProfilePluginEntry> plugins, params RootEntry[] roots)
        {
            // The handler locks Log so messages raised on different threads don't race on the
            // list.
            Api.Logger += (message, level) => { lock (Log) Log.Add(message); };
            Profile = ProfileManager.NewProfile("test", "TEST", letter, roots.ToList(), plugins);
            Api.MountDrive(Profile);
            Ops = WaitFor(() => DokanNet.MountedOperations(letter));
            // Fails the test when nothing was registered within WaitFor's time limit.
            Assert.NotNull(Ops);
        }

        public void Dispose()
        {
            Api.UnmountDrive(Profile);
            WaitFor(() => Unmounted(Api, Profile.DriveLetter));
        }

        public static bool Unmounted(Api api, char letter)
        {
            return !api.MountedDrives.ContainsKey(letter);
        }

        /// <summary>
        /// Calls the probe, then retries up to 100 more times, 50 ms apart, while the result equals
        /// default(T): false for bool, null for references. It returns the last value even if it is
        /// still default, so callers assert on it.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe)
        {
            T value = probe();
            for (int i = 0; i < 100 && EqualityComparer<T>.Default.Equals(value, default(T)); i++)
            {
                Thread.Sleep(50);
                value = probe();
            }
            return value;
        }

        /// <summary>
        /// A fresh folder; names ending in a backslash are folders, others files holding their own name.
        /// </summary>
        public static string Root(params string[] entries)
        {
            // Each call makes a new folder with a GUID in its name, so tests never share roots.
            string root = Path.Combine(Path.GetTempPath(), "wmfs" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            foreach (string entry in entries)
            {
                // Entries are joined to the root with a backslash; a file's content is its own
                // entry string, so "a.txt" holds the five characters "a.txt".
                if (entry.EndsWith("\\"))
                    Directory.CreateDirectory(root + "\\" + entry);
                else
                    File.WriteAllText(root + "\\" + entry, entry);
            }
            return root;
        }

        public static Dictionary<string, ProfilePluginEntry> Plugins(params ProfilePluginEntry[] entries)
        {
            // Keys the table by PluginID; ToDictionary throws on a duplicate ID.
            return entries.ToDictionary(p => p.PluginID);
        }

        public static Dictionary<string, ProfilePluginEntry> Diskspace()
        {
            return Plugins(new ProfilePluginEntry("diskspace", 0, 100, 0));
        }

        public int Create(string name, FileMode mode, DokanFileInfo info)
        {
            return Ops.CreateFile(name, FileAccess.ReadWrite, FileShare.ReadWrite, mode, FileOptions.None, info);
        }

        public int Write(string name, string text)
        {
            DokanFileInfo info = new DokanFileInfo();
            uint written = 0;
            // CreateNew makes the write fail when the name already exists; the failing code is
            // returned, and Cleanup still runs.
            int result = Create(name, FileMode.CreateNew, info);
            if (result == 0)
                result = Ops.WriteFile(name, Encoding.UTF8.GetBytes(text), ref written, 0, info);
            Ops.Cleanup(name, info);
            return result;
        }

        public string Read(string name)
        {
            DokanFileInfo info = new DokanFileInfo();
            byte[] buffer = new byte[4096];
            uint read = 0;
            // Asserts that the open and read succeed; text longer than 4096 bytes would be cut.
            Assert.Equal(0, Create(name, FileMode.Open, info));
            Assert.Equal(0, Ops.ReadFile(name, buffer, ref read, 0, info));
            Ops.Cleanup(name, info);
            return Encoding.UTF8.GetString(buffer, 0, (int)read);
        }

        public List<FileInformation> List(string folder)
        {
            ArrayList files = new ArrayList();
            Ops.FindFiles(folder, files, new DokanFileInfo());
            return files.Cast<FileInformation>().ToList();
        }
    }
}
