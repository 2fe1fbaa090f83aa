using RealtimeTrace;
using System;
using System.Collections.Generic;
using System.Linq;
using WinMergeFS.Common;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WinMergeFS.API
{
    /// <summary>
    /// This class represents the API to the WinMergeFS functionality
    /// </summary>
	public class WinMergeFS : Itraceable
	{
        #region RealtimeTrace

        /// <summary>
        /// Activation method for the RealtimeTrace functionality
        /// </summary>
        private void InitializeRealTimeTrace()
        {
            // Assigns the same defaults the fields already hold.
            RealTimeTraceProvider = DataProviderType.DebugView;
            PreferredDumpType = DumpType.Both;
        }
        private DataProviderType _RealTimeTraceProvider = DataProviderType.DebugView;
        /// <summary>
        /// The preferred type to visualize tracing information
        /// </summary>
        public DataProviderType RealTimeTraceProvider
        {
            get { return _RealTimeTraceProvider; }
            set { _RealTimeTraceProvider = value; }
        }

        private DumpType _PreferredDumpType = DumpType.Both;
        /// <summary>
        /// The preferred type for tracing information storage.
        /// </summary>
        public DumpType PreferredDumpType
        {
            get { return _PreferredDumpType; }
            set { _PreferredDumpType = value; }
        }


        #endregion

        #region RealtimeTrace properties

        private bool _HasErrors;
        /// <summary>
        /// Status indicator for program health.
        /// It is a fast method to determine if there have been any errors.
        /// </summary>
        public bool HasErrors
        {
            get { return _HasErrors; }
            set { _HasErrors = value; }
        }

        private string _LastError = string.Empty;
        /// <summary>
        /// The last error occured.
        /// </summary>
        public string LastError
        {
            get { return _LastError; }
            set
            {
                if (value == null)
                    value = string.Empty;
                _LastError = value;
            }
        }

        private string _Errors = string.Empty;
        /// <summary>
        /// Complete history of all errors.
        /// </summary>
        public string Errors
        {
            get
            {
                return _Errors;
            }
            set
            {
                if (value == null)
                    value = string.Empty;
                _Errors = value;
            }
        }

        #endregion

        private ThreadManager _tm;

        /// <summary>
        /// The main class of the WinMergeFS API
        /// </summary>
        public WinMergeFS()
        {
            try
            {
                // RaiseLogEvent is handed over as the logger, so messages from mounted profiles
                // reach whoever subscribed to Logger on this instance.
                _tm = new ThreadManager(RaiseLogEvent);
                // ProfileManager is static, so the most recently constructed WinMergeFS instance
                // receives its log messages; until one exists, its logger is null.
                ProfileManager._logger = RaiseLogEvent;
            }
            catch (Exception ex)
            {
                // A failure here is only traced, which leaves _tm null; every later call then
                // throws inside its own try and is traced as well.
                TraceFactory.InsertTrace(this, ex);
            }
        }

        /// <summary>
        /// Returns the version of the WinMergeFS API, which is the same like in the Application and can be determined from the assembly
        /// </summary>
        public static string Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            // The setter does nothing, so assigning Version never changes the value read back.
            set
            {
                //Supress the set to avoid serialization issues
                ;
            }
        }

        private LoggerEventHandler _LoggerEvent;
        /// <summary>
        /// Register for this to receive log events
        /// </summary>
        public event LoggerEventHandler Logger
        {
            // The add and remove accessors lock on this instance, so subscribing from several
            // threads does not lose handlers.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _LoggerEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _LoggerEvent -= value;
            }
        }

        /// <summary>
        /// Raises a logging event
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="level">The loglevel which indicates importance</param>
        public void RaiseLogEvent(string message, LogLevel level)
        {
            // With no subscribers the message is dropped silently. The handlers are read once, so
            // a handler removed on another thread after the check cannot leave a null to call.
            LoggerEventHandler handlers = _LoggerEvent;
            if (handlers != null)
                handlers(message, level);
        }

        /// <summary>
        /// Returns the a list of mounted WinMergeFS volumes
        /// </summary>
        public Dictionary<char, Profile> MountedDrives
        {
            get
            {
                try
                {
                    // A copy of the mount table, taken now; later mounts and unmounts do not
                    // change it.
                    return _tm.MountedProfiles;
                }
                catch (Exception ex)
                {
                    TraceFactory.InsertTrace(this, ex);
                    // Null means the lookup failed, which is different from an empty dictionary,
                    // where nothing is mounted.
                    return null;
                }
            }
            set
            {
                ;//Supress the set to avoid serialization issues
            }
        }

        /// <summary>
        /// Mounts a new volume as specified by the profile.
        /// </summary>
        /// <param name="profile">The profile configuration</param>
        public void MountDrive(Profile profile)
        {
            try
            {
                // The drive letter is read before the mount, so a null profile fails here and is
                // traced and rethrown like any other mount error.
                RaiseLogEvent("MergeFS: Mounting device: " + profile.DriveLetter, LogLevel.Information);
                _tm.MountProfile(profile);
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile);
                // Only MountDrive rethrows; the exclusive mount and both unmount methods swallow
                // errors after tracing them, so callers read HasErrors and LastError to tell.
                throw;
            }
        }

        /// <summary>
        /// Mounts a new volume as specified by the profile but will not share the volume for other users (network or same machine).
        /// </summary>
        /// <param name="profile">The profile configuration</param>
        public void MountDriveExclusive(Profile profile)
        {
            try
            {
                _tm.MountExclusive(profile);
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile);
            }
        }

        /// <summary>
        /// Unmounts a volume as specified by the profile.
        /// </summary>
        /// <param name="profile">The profile configuration</param>
        public void UnmountDrive(Profile profile)
        {
            try
            {
                RaiseLogEvent("MergeFS: Unmounting device: " + profile.DriveLetter, LogLevel.Verbose);
                _tm.UnmountProfile(profile);
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile);
            }
        }

        /// <summary>
        /// Unmounts all volumes.
        /// </summary>
        public void UnmountAll()
        {
            try
            {
                _tm.UnmountAll();
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex);
            }
        }
    }
}
