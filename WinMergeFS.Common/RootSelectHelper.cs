/*
 * Resolves relative names against a profile's ordered roots and reports disk space for them. The
 * lookup methods scan Roots from index 0 and return the first root where the joined path exists.
 * The path methods turn that index into a full path, or "" when it is negative. Space queries read
 * DriveInfo for each root's drive and add up distinct drives. Errors go to InsertTrace; the
 * lookups swallow them and return -1, the rest rethrow.
 */
using RealtimeTrace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WinMergeFS.Common
{
    #region Helper-Class

    public class RootSelectHelper : Itraceable
    {
        #region RealtimeTrace
        private void InitializeRealTimeTrace()
        {
            //set the default values
            this.RealTimeTraceProvider = DataProviderType.None;
            this.PreferredDumpType = RealtimeTrace.DumpType.Text;
        }

        private DataProviderType _RealTimeTraceProvider = DataProviderType.None;
        public DataProviderType RealTimeTraceProvider
        {
            get { return _RealTimeTraceProvider; }
            set { _RealTimeTraceProvider = value; }
        }

        private DumpType _PreferredDumpType = DumpType.Text;
        public DumpType PreferredDumpType
        {
            get { return _PreferredDumpType; }
            set { _PreferredDumpType = value; }
        }
        private bool _HasErrors;

        public bool HasErrors
        {
            get { return _HasErrors; }
            set { _HasErrors = value; }
        }

        private string _LastError = string.Empty;

        public string LastError
        {
            get { return _LastError; }
            set
            {
                // Null becomes empty, so readers of LastError and Errors never get null.
                if (value == null) { value = string.Empty; }
                _LastError = value;
            }
        }


        private string _Errors = string.Empty;
        public string Errors
        {
            get { return _Errors; }
            set
            {
                if (value == null) { value = string.Empty; }
                _Errors = value;
            }
        }
        #endregion

        private Profile _profile;

        public RootSelectHelper(Profile profile)
        {
            try
            {
                _profile = profile;
            }
            catch (Exception ex)
            {
                this.InsertTrace(ex, profile);
                throw;
            }
        }

        /// <summary>
        /// Reads space for the drive of one root; an index outside Roots throws, is traced and
        /// rethrown.
        /// </summary>
        public DiskSpaceInfo GetSpaceInfo(int root)
        {
            try
            {
                DiskSpaceInfo ret;
                // Only the first character is kept: "D:\data" gives "D", so the root path must
                // start with its drive letter for DriveInfo to accept it.
                ret.DriveLetter = _profile.Roots[root].RootPath.Substring(0, 1);
                DriveInfo dinfo = new DriveInfo(ret.DriveLetter);


                // DriveInfo reports these as non-negative longs, so the casts keep their values.
                ret.FreeSpaceAvailable = (ulong)dinfo.AvailableFreeSpace;
                ret.TotalSize = (ulong)dinfo.TotalSize;
                ret.TotalFreeSpace = (ulong)dinfo.TotalFreeSpace;



                return ret;
            }
            catch (Exception ex)
            {

                this.InsertTrace(ex, root);
                throw;
            }

        }

        /// <summary>
        /// With no roots the result is all zeros. DriveLetter stays "" because the sum spans
        /// several drives. If any one root fails, the whole call throws.
        /// </summary>
        public DiskSpaceInfo GetSpaceInfo()
        {
            try
            {
                DiskSpaceInfo ret;
                ret = new DiskSpaceInfo();
                ret.FreeSpaceAvailable = 0;
                ret.TotalFreeSpace = 0;
                ret.TotalSize = 0;
                ret.DriveLetter = "";

                List<string> driveletters = new List<string>();

                // Example: roots "C:\a", "c:\b" and "D:\x" count drive C once and drive D once.
                for (int i = 0; i < _profile.Roots.Count; i++)
                {

                    var disk = GetSpaceInfo(i);

                    // Two roots on one disk must not be counted twice, or the free space would be
                    // inflated. "c" and "C" are the same disk.
                    if (!driveletters.Contains(disk.DriveLetter, StringComparer.OrdinalIgnoreCase))
                    {
                        ret.FreeSpaceAvailable += disk.FreeSpaceAvailable;
                        ret.TotalSize += disk.TotalSize;
                        ret.TotalFreeSpace += disk.TotalFreeSpace;

                        driveletters.Add(disk.DriveLetter);
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                this.InsertTrace(ex);
                throw;
            }

        }


        /// <summary>
        /// Joins by plain concatenation: "D:\data" + "\docs" checks "D:\data\docs". So the
        /// separator must come from one side, or the test looks at the wrong path.
        /// </summary>
        public int GetDirectoryRoot(string filename)
        {
            try
            {
                for (int i = 0; i < _profile.Roots.Count; i++)
                {
                    if (Directory.Exists(_profile.Roots[i].RootPath + filename))
                        return i;
                }

                return -1;
            }
            catch (Exception ex)
            {

                this.InsertTrace(ex, filename);

                //DONT raise
                return -1;
            }

        }
        /// <summary>
        /// Same first-match scan as GetDirectoryRoot, but a directory with that name does not count
        /// as a file.
        /// </summary>
        public int GetFileRoot(string filename)
        {
            try
            {
                for (int i = 0; i < _profile.Roots.Count; i++)
                {
                    if (File.Exists(_profile.Roots[i].RootPath + filename))
                        return i;
                }

                return -1;
            }
            catch (Exception ex)
            {
                this.InsertTrace(ex, filename);
                //DONT raise
                return -1;
            }
        }

        public string GetDirectoryPath(string filename)
        {

            try
            {
                // A missing directory gives -1, which the overload below turns into "".
                return GetDirectoryPath(filename, GetDirectoryRoot(filename));
            }
            catch (Exception ex)
            {

                this.InsertTrace(ex, filename);
                throw;
            }
        }

        /// <summary>
        /// A negative root means not found and gives ""; an index past the end throws and is
        /// rethrown.
        /// </summary>
        public string GetDirectoryPath(string filename, int root)
        {

            try
            {
                if (root < 0)
                    return "";

                return _profile.Roots[root].RootPath + filename;

            }

            catch (Exception ex)
            {
                this.InsertTrace(ex, filename, root);
                throw;
            }
        }

        public string GetFilePath(string filename)
        {
            try
            {
                // Lookup failures become -1 and then "", so only index errors in the overload
                // reach the catch.
                return GetFilePath(filename, GetFileRoot(filename));
            }
            catch (Exception ex)
            {

                this.InsertTrace(ex, filename);
                throw;
            }
        }

        public string GetFilePath(string filename, int root)
        {

            try
            {
                if (root < 0)
                    return "";

                return _profile.Roots[root].RootPath + filename;


            }

            catch (Exception ex)
            {
                this.InsertTrace(ex, filename, root);
                throw;
            }
        }
    }

    #endregion
}
