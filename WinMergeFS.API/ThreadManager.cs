/*
 * Mounts profiles as Dokan drives, each on its own worker thread, and keeps one shared table of
 * the drive letters in use. MountProfile reserves the profile's letter in the table under a lock,
 * then starts a thread running ThreadMethode, which calls DokanMain with a multi-threaded
 * FSOperations instance. UnmountProfile and UnmountAll only ask Dokan to unmount; the worker frees
 * the letter itself once DokanMain returns or throws. MountExclusive instead calls DokanMain on
 * the caller's thread, single-threaded and in debug mode, without touching the table. Exceptions
 * go to TraceFactory, and some are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Dokan;
using RealtimeTrace;
using WinMergeFS.Common;

namespace WinMergeFS.API
{
    class ThreadManager : Itraceable
    {
        /// <summary>
        /// Used as DokanOptions.ThreadCount for drives mounted through MountProfile; MountExclusive
        /// uses 1 instead.
        /// </summary>
        private const int DokanThreadCount = 20;
        /// <summary>
        /// Static, so every ThreadManager shares one table of mounted drive letters; keyed by
        /// letter, so each letter holds at most one mount. Callers and worker threads use it only
        /// under a lock on the table itself.
        /// </summary>
        static private Dictionary<char,MountEntry> _mounts = new Dictionary<char,MountEntry>();
        DataProviderType _RealTimeTraceProvider = DataProviderType.Database;
        DumpType _PreferredDumpType = DumpType.PlainText;
        bool _HasErrors;
        string _LastError = string.Empty;
        string _Errors = string.Empty;
        LoggerEventHandler _logger;

        #region "trace related"
        private void InitializeRealTimeTrace()
        {
            RealTimeTraceProvider = DataProviderType.Database;
            PreferredDumpType = DumpType.PlainText;
        }

        public DataProviderType RealTimeTraceProvider
        {
            get { return _RealTimeTraceProvider; }
            set { _RealTimeTraceProvider = value; }
        }

        public DumpType PreferredDumpType
        {
            get { return _PreferredDumpType; }
            set { _PreferredDumpType = value; }
        }

        public bool HasErrors
        {
            get { return _HasErrors; }
            set { _HasErrors = value; }
        }

        public string LastError
        {
            get { return _LastError; }
            set
            {
                // Null is stored as an empty string, and the field starts empty, so this getter
                // never returns null.
                if (value == null) value = string.Empty;
                _LastError = value;
            }
        }

        public string Errors
        {
            get { return _Errors; }
            set
            {
                // Same null-to-empty rule as LastError.
                if (value == null) value = string.Empty;
                _Errors = value;
            }
        }
        #endregion

        public ThreadManager(LoggerEventHandler logger)
        {
            try
            {
                _logger = logger;
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns a new dictionary filled under the lock, so callers can read or change it without
        /// touching the shared table; any exception gives null instead.
        /// </summary>
        public Dictionary<char,Profile> MountedProfiles
        {
            get
            {
                try
                {
                    Dictionary<char, Profile> ret = new Dictionary<char, Profile>();
                    lock (_mounts)
                    {
                        foreach (MountEntry me in _mounts.Values)
                        {
                            ret.Add(me.Profile.DriveLetter, me.Profile);
                        }
                    }

                    return ret;
                }
                catch (Exception ex)
                {
                    TraceFactory.InsertTrace(this, ex);
                    return null;
                }
            }
            // The assigned value is discarded; the table changes only through MountProfile and
            // worker exit.
            set { }
        }

        public void MountProfile(Profile profile)
        {
            try
            {
                lock (_mounts)
                {
                    // The check and the Add share one lock, so two concurrent calls for the same
                    // letter cannot both start a thread; the second one throws.
                    if (_mounts.ContainsKey(profile.DriveLetter) == false)
                    {
                        _logger(string.Format("ThreadManager: Mounting device {0}", profile.DriveLetter), LogLevel.FullTrace);
                        Thread thread = new Thread(new ParameterizedThreadStart(ThreadMethode));
                        // The entry is added before the thread starts, so a worker whose DokanMain
                        // returns at once still finds its entry to remove, rather than racing
                        // ahead of the Add and leaving a stale letter behind.
                        _mounts.Add(profile.DriveLetter, MountEntry.NewEntry(thread, profile));
                        thread.Start(profile);
                    }
                    else
                    {
                        // Caught just below, traced with the profile and rethrown, so the caller
                        // sees the failure.
                        throw new ApplicationException("Driveletter already used");
                    }
                }
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile);
                throw;
            }
        }

        public void UnmountProfile(Profile profile)
        {
            try
            {
                // Returns without waiting, so the letter stays in MountedProfiles until the
                // worker's DokanMain returns. Exceptions are traced and not rethrown.
                DokanNet.DokanUnmount(profile.DriveLetter);
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile);
            }
        }

        public void UnmountAll()
        {
            try
            {
                // UnmountProfile only asks Dokan to unmount; each worker removes its own entry
                // later, on its own thread, so the loop runs over a copy of the entries.
                List<MountEntry> entries;
                // The copy is taken under the lock, but UnmountProfile runs outside it.
                lock (_mounts) { entries = new List<MountEntry>(_mounts.Values); }
                foreach (MountEntry me in entries)
                {
                    UnmountProfile(me.Profile);
                }
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex);
            }
        }

        /// <summary>
        /// Runs on the caller's thread with DebugMode on and ThreadCount 1, and no entry goes into
        /// the table, so MountProfile cannot see this letter as taken.
        /// </summary>
        public void MountExclusive(Profile profile)
        {
            try
            {
                DokanOptions opt = new DokanOptions();
                opt.DebugMode = true;
                opt.VolumeLabel = profile.VolumeID;
                opt.DriveLetter = profile.DriveLetter;
                opt.ThreadCount = 1;
                DokanNet.DokanMain(opt, new FSOperations(profile, _logger));
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile);
            }
        }

        /// <summary>
        /// The argument is the Profile handed to thread.Start in MountProfile.
        /// </summary>
        private void ThreadMethode(object profile )
        {
            try
            {
                Profile p = (Profile)profile;
                DokanOptions opt = new DokanOptions();
                opt.DebugMode = false;
                opt.VolumeLabel = p.VolumeID;
                opt.DriveLetter = p.DriveLetter;
                opt.ThreadCount = DokanThreadCount;

                _logger(string.Format("Thread: Mounting device: {0}", p.DriveLetter), LogLevel.FullTrace);
                DokanNet.DokanMain(opt, new FSOperations(p, _logger));
                // Runs only after DokanMain returns, i.e. once the drive is unmounted; this frees
                // the letter so the profile can be mounted again. If DokanMain throws, the catch
                // frees it.
                lock (_mounts) { _mounts.Remove(p.DriveLetter); }
                _logger(string.Format("Thread: Device unmounted: {0}", p.DriveLetter), LogLevel.FullTrace);
            }
            catch (Exception ex)
            {
                // The variable p is declared inside the try block and is out of scope here, so the
                // argument is cast again to find the letter to free.
                lock (_mounts) { _mounts.Remove(((Profile)profile).DriveLetter); }
                TraceFactory.InsertTrace(this, ex, profile);
            }
        }
    }
}
