// Stand-in for the .NET binding of the Dokan user-mode file-system driver (assembly DokanNet,
// namespace Dokan). The driver is a Windows kernel device that cannot run here, so DokanMain only
// registers the operations under their drive letter and blocks until DokanUnmount releases it;
// MountedOperations hands the registered operations out, so callers can make the calls Windows
// would make on the drive. It holds only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dokan
{
    public interface DokanOperations
    {
        int CreateFile(string filename, FileAccess access, FileShare share, FileMode mode, FileOptions options, DokanFileInfo info);
        int OpenDirectory(string filename, DokanFileInfo info);
        int CreateDirectory(string filename, DokanFileInfo info);
        int Cleanup(string filename, DokanFileInfo info);
        int CloseFile(string filename, DokanFileInfo info);
        int ReadFile(string filename, byte[] buffer, ref uint readBytes, long offset, DokanFileInfo info);
        int WriteFile(string filename, byte[] buffer, ref uint writtenBytes, long offset, DokanFileInfo info);
        int FlushFileBuffers(string filename, DokanFileInfo info);
        int GetFileInformation(string filename, FileInformation fileinfo, DokanFileInfo info);
        int FindFiles(string filename, ArrayList files, DokanFileInfo info);
        int SetFileAttributes(string filename, FileAttributes attr, DokanFileInfo info);
        int SetFileTime(string filename, DateTime ctime, DateTime atime, DateTime mtime, DokanFileInfo info);
        int DeleteFile(string filename, DokanFileInfo info);
        int DeleteDirectory(string filename, DokanFileInfo info);
        int MoveFile(string filename, string newname, bool replace, DokanFileInfo info);
        int SetEndOfFile(string filename, long length, DokanFileInfo info);
        int SetAllocationSize(string filename, long length, DokanFileInfo info);
        int LockFile(string filename, long offset, long length, DokanFileInfo info);
        int UnlockFile(string filename, long offset, long length, DokanFileInfo info);
        int GetDiskFreeSpace(ref ulong freeBytesAvailable, ref ulong totalBytes, ref ulong totalFreeBytes, DokanFileInfo info);
        int Unmount(DokanFileInfo info);
    }

    public class DokanFileInfo
    {
        public object Context;
        public bool IsDirectory;
        public bool DeleteOnClose;
    }

    public class FileInformation
    {
        public FileAttributes Attributes;
        public DateTime CreationTime;
        public DateTime LastAccessTime;
        public DateTime LastWriteTime;
        public long Length;
        public string FileName;
    }

    public class DokanOptions
    {
        public bool DebugMode;
        public string VolumeLabel;
        public char DriveLetter;
        public int ThreadCount;
    }

    public class DokanNet
    {
        private static Dictionary<char, DokanOperations> _mounted = new Dictionary<char, DokanOperations>();

        /// <summary>
        /// Serves the operations under the options' drive letter until DokanUnmount of that letter,
        /// then calls their Unmount. A letter already mounted is refused at once.
        /// </summary>
        public static int DokanMain(DokanOptions options, DokanOperations operations)
        {
            lock (_mounted)
            {
                if (_mounted.ContainsKey(options.DriveLetter))
                    return -5;
                _mounted.Add(options.DriveLetter, operations);
                while (MountedOperations(options.DriveLetter) == operations)
                    Monitor.Wait(_mounted);
            }
            operations.Unmount(new DokanFileInfo());
            return 0;
        }

        public static int DokanUnmount(char driveLetter)
        {
            lock (_mounted)
            {
                if (!_mounted.Remove(driveLetter))
                    return -1;
                Monitor.PulseAll(_mounted);
                return 0;
            }
        }

        /// <summary>
        /// The operations mounted under the letter, as Windows would reach them; null when none is.
        /// </summary>
        public static DokanOperations MountedOperations(char driveLetter)
        {
            lock (_mounted)
            {
                DokanOperations operations;
                _mounted.TryGetValue(driveLetter, out operations);
                return operations;
            }
        }
    }
}
