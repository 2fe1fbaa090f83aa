/*
 * Describes one root directory of a profile: its path and a read-only flag. RootSelectHelper joins
 * RootPath directly to relative names and reads its first character as the drive letter.
 */
namespace WinMergeFS.Common
{
    public class RootEntry
    {
        private bool _readonly;

        public RootEntry(string RootPath, bool ReadOnly)
        {
            _rootpath = RootPath;
            _readonly = ReadOnly;

        }

        private string _rootpath;

        public string RootPath
        {
            get { return _rootpath; }
            set { _rootpath = value; }
        }

        public bool ReadOnly
        {
            get { return _readonly; }
            set { _readonly = value; }
        }
    }
}
