/*
 * Builds or loads a profile file, mounts it through the WinMergeFS API, then calls the mounted
 * operations directly. It waits for the operations to be registered under the profile's letter,
 * lists the root, creates and writes a file, reopens and reads it back, and prints where the file
 * landed before unmounting every drive. The exit code is 2 for missing arguments, 1 when the
 * profile can't be loaded or the letter never appears, and 0 otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Dokan;
using WinMergeFS.API;
using WinMergeFS.Common;

/// <summary>
/// Example host: merges the given roots into drive M, lists it, writes and reads back a file, and
/// unmounts. Usage: PROFILE.xml [ROOT ...]; without roots the existing profile file is mounted.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: Example PROFILE.xml [ROOT ...]");
            return 2;
        }
        // Created first: ProfileManager logs through the newest WinMergeFS object.
        WinMergeFS.API.WinMergeFS api = new WinMergeFS.API.WinMergeFS();
        api.Logger += (message, level) => Console.WriteLine(level + ": " + message);

        // With roots given, args[0] is overwritten with a new profile for letter M, whose roots
        // are the remaining arguments made absolute and writable, plus one diskspace plugin entry;
        // with only a profile path the file is loaded as it stands.
        if (args.Length > 1)
        {
            List<RootEntry> roots = new List<RootEntry>();
            for (int i = 1; i < args.Length; i++)
                roots.Add(new RootEntry(Path.GetFullPath(args[i]), false));
            Dictionary<string, ProfilePluginEntry> plugins = new Dictionary<string, ProfilePluginEntry>();
            plugins.Add("diskspace", new ProfilePluginEntry("diskspace", 0, 100, 0));
            ProfileManager.SaveProfileToFile(ProfileManager.NewProfile("Example", "EXAMPLE", 'M', roots, plugins), args[0]);
        }
        Profile profile = ProfileManager.LoadProfileFromFile(args[0]);
        if (profile == null)
            return 1;

        api.MountDrive(profile);
        DokanOperations drive = null;
        // Polls up to 100 times, 50 ms apart (about five seconds), for the operations mounted
        // under the letter; drive stays null if none appear.
        for (int i = 0; i < 100 && (drive = DokanNet.MountedOperations(profile.DriveLetter)) == null; i++)
            Thread.Sleep(50);
        if (drive == null)
        {
            Console.WriteLine("Drive " + profile.DriveLetter + " was not mounted.");
            return 1;
        }

        ArrayList files = new ArrayList();
        drive.FindFiles("\\", files, new DokanFileInfo());
        Console.WriteLine("Listing of " + profile.DriveLetter + ":\\");
        foreach (FileInformation file in files)
            Console.WriteLine("  " + file.FileName + " (" + file.Length + " bytes)");

        byte[] text = Encoding.UTF8.GetBytes("Hello from the merged drive");
        // count is shared: WriteFile sets it to the bytes written, and ReadFile then overwrites it
        // with the bytes read, which is the length decoded at the end.
        uint count = 0;
        DokanFileInfo info = new DokanFileInfo();
        int created = drive.CreateFile("\\example.txt", FileAccess.Write, FileShare.None, FileMode.CreateNew, FileOptions.None, info);
        Console.WriteLine("CreateFile \\example.txt: " + created);
        // The write runs only when CreateNew answered 0, so an existing example.txt is left as it
        // is; Cleanup runs either way to close the handle.
        if (created == 0)
            drive.WriteFile("\\example.txt", text, ref count, 0, info);
        drive.Cleanup("\\example.txt", info);

        byte[] buffer = new byte[4096];
        info = new DokanFileInfo();
        // The open result isn't checked, and the read stops at the 4096-byte buffer.
        drive.CreateFile("\\example.txt", FileAccess.Read, FileShare.Read, FileMode.Open, FileOptions.None, info);
        drive.ReadFile("\\example.txt", buffer, ref count, 0, info);
        drive.Cleanup("\\example.txt", info);
        Console.WriteLine("Read back: " + Encoding.UTF8.GetString(buffer, 0, (int)count));
        Console.WriteLine("Stored at: " + new RootSelectHelper(profile).GetFilePath("\\example.txt"));

        foreach (KeyValuePair<char, Profile> mounted in api.MountedDrives)
            Console.WriteLine("Mounted: " + mounted.Key + ": " + mounted.Value.Description);
        api.UnmountAll();
        return 0;
    }
}
