/*
 * Supplies the built-in rating handlers "force", "diskspace" and "minfreespace". RootSelectManager
 * runs them in order of each profile plugin entry's Position, and each handler adjusts one integer
 * rating per root. Ratings start at -1 for unusable roots and 0 otherwise. Handlers leave negative
 * ratings alone, except Force, which writes -2, the value that makes the manager stop and pick
 * that root. Each handler catches and traces its own exceptions, leaving any ratings changed so
 * far in place.
 */
using RealtimeTrace;
using System;
using System.Collections.Generic;
using System.Linq;
using WinMergeFS.Common;

namespace WinMergeFS.API
{
    /// <summary>
    /// Implements the inbuild plugin for the RootSelectManager class.
    /// </summary>
    class RootSelectInbuildPlugin : IRootSelectPlugin
    {
        /// <summary>
        /// Set by PluginRegister. The handlers use _logger and _rootselecthelper, so they must not
        /// run before registration.
        /// </summary>
        Profile _profile;
        LoggerEventHandler _logger;
        RootSelectHelper _rootselecthelper;

        #region IRootSelectPlugin Members

        /// <summary>
        /// The author, description, ID and version all read as empty strings and ignore assignment.
        /// Handlers are found by the keys added in PluginRegister, not by this ID.
        /// </summary>
        string IRootSelectPlugin.PluginAuthor
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        string IRootSelectPlugin.PluginDescription
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        string IRootSelectPlugin.PluginID
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        string IRootSelectPlugin.PluginVersion
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        /// <summary>
        /// Each handler goes into both dictionaries under the same key, which must match a profile
        /// plugin entry's id. Add throws if a key already exists, so registering twice into the
        /// same dictionaries fails.
        /// </summary>
        void IRootSelectPlugin.PluginRegister(Profile profile, LoggerEventHandler logger, ref Dictionary<string, RootSelectPluginDelegate> fileratinghandler, ref Dictionary<string, RootSelectPluginDelegate> dirratinghandler)
        {
            _profile = profile;
            _logger = logger;
            _rootselecthelper = new RootSelectHelper(_profile);
            fileratinghandler.Add("force", Force);
            dirratinghandler.Add("force", Force);
            fileratinghandler.Add("diskspace", Diskspace);
            dirratinghandler.Add("diskspace", Diskspace);
            fileratinghandler.Add("minfreespace", MinFreeSpace);
            dirratinghandler.Add("minfreespace", MinFreeSpace);
        }

        #endregion

        public void Force(Profile profile, ref List<int> rootrating, string filename)
        {
            try
            {
                // Parameter is a root index: with three roots and Parameter 1, ratings become [x,
                // -2, y], even if root 1 was read-only. An index outside the list throws, is
                // traced, and leaves ratings unchanged.
                rootrating[profile.Plugins["force"].Parameter] = -2;
                _logger("Plugin_force: " + profile.Plugins["force"].Parameter.ToString(), LogLevel.Debug);
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile, rootrating, filename);
            }
        }

        public void Diskspace(Profile profile, ref List<int> rootrating, string filename)
        {
            try
            {
                //Calculate diskspace available and rate properly
                List<ulong> _space = new List<ulong>();
                for (int i = 0; i < profile.Roots.Count; i++)
                {
                    // Free space comes from the helper built over the registered profile, looked
                    // up by root position.
                    _space.Add(_rootselecthelper.GetSpaceInfo(i).FreeSpaceAvailable);
                }
                // Max throws on an empty root list, which ends in the catch with ratings
                // unchanged.
                ulong _maxspace = _space.Max();
                for (int i = 0; i < profile.Roots.Count; i++)
                {
                    // Adds a share scaled to the root with the most free space. With Multiply 100
                    // and 50 GB and 200 GB free, the ratings gain 25 and 100.
                    if (rootrating[i] >= 0)
                        rootrating[i] = rootrating[i] + (int)(profile.Plugins["diskspace"].Multiply * (1.0 * _space[i]) / _maxspace);
                    _logger("Plugin_diskspace: (" + i + ") Free: " + _space[i] + ", Rating: " + rootrating[i], LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile, rootrating, filename);
            }
        }

        public void MinFreeSpace(Profile profile, ref List<int> rootrating, string filename)
        {
            try
            {
                //Calculate diskspace available and rate properly
                List<ulong> _space = new List<ulong>();
                // Parameter is in megabytes; 1000 becomes 1,048,576,000 bytes.
                ulong _minspace = (ulong)(profile.Plugins["minfreespace"].Parameter) * 1024 * 1024; //Convert MB to byte
                for (int i = 0; i < profile.Roots.Count; i++)
                {
                    _space.Add(_rootselecthelper.GetSpaceInfo(i).FreeSpaceAvailable);
                }
                for (int i = 0; i < profile.Roots.Count; i++)
                {
                    // Cuts the rating by the fraction of the minimum that is missing. With a 1000
                    // MB minimum, 250 MB free and rating 80, the shortfall is 0.75, so 60 is
                    // subtracted, leaving 20. A rating still at 0 stays 0, so this only reduces
                    // what earlier handlers added.
                    if (rootrating[i] >= 0 && _space[i] < _minspace)
                        rootrating[i] = rootrating[i] - (int)Math.Round(((1.0 * _minspace - _space[i]) / _minspace) * rootrating[i], 0);
                    _logger("Plugin_minfreespace: (" + i + ") Free: " + _space[i] + ", Rating: " + rootrating[i], LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, profile, rootrating, filename);
            }
        }
    }
}
