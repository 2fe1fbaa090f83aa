/*
 * Holds one drive's total, available and free bytes, plus its drive letter.
 */
namespace WinMergeFS.Common
{
    public struct DiskSpaceInfo
    {

        public ulong TotalSize;
        public ulong FreeSpaceAvailable;
        public ulong TotalFreeSpace;
        public string DriveLetter;
    }
}
