using RealtimeTrace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WinMergeFS.Common;

namespace WinMergeFS.API
{
    /// <summary>
    /// This class handles loaded plugins and creates a fresh instance on a per-thread level.
    /// </summary>
    class RootSelectManager : Itraceable
    {
        #region Tracing

        private void InitializeRealTimeTrace()
        {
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
        
        /// <summary>
        /// The path depends on the process working directory when the manager is built, not on
        /// where the assembly lives.
        /// </summary>
        private string Plugin_Dir = Environment.CurrentDirectory + "\\Plugins\\";

        private Dictionary<string, RootSelectPluginDelegate> _fileratinghandler = new Dictionary<string, RootSelectPluginDelegate>();
        private Dictionary<string, RootSelectPluginDelegate> _dirratinghandler = new Dictionary<string, RootSelectPluginDelegate>();

        private List<IRootSelectPlugin> _plugins = new List<IRootSelectPlugin>();

        /// <summary>
        /// Initializes a new RootSelectManager
        /// </summary>
        /// <param name="profile">The profile to use one thread-guard</param>
        /// <param name="logger">The logging to notify profile-based messages</param>
        public RootSelectManager(Profile profile, LoggerEventHandler logger)
        {
            try
            {
                // The fields must be set before the plugins load, because every PluginRegister
                // call receives them.
                _profile = profile;
                _logger = logger;
                _rootselecthelper = new RootSelectHelper(_profile);
                // The built-in plugin registers first, so its ids "force", "diskspace" and
                // "minfreespace" take precedence. An external plugin that reuses one of them
                // throws from Dictionary.Add.
                InitializeInbuildPlugins();
                InitializeExternPlugins();
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this,ex,profile,logger);
                throw;
            }
        }

        Profile _profile;
        LoggerEventHandler _logger;
        RootSelectHelper _rootselecthelper;

        /// <summary>
        /// Return a list of all currently loaded and usable plugins.
        /// </summary>
        public List<IRootSelectPlugin> LoadedPlugins
        {
            get
            {
                return _plugins;
            }
            set
            {
                ;//Surpress set to avoid data contract issues
            }
        }

        /// <summary>
        /// Inital load of builtin plugins.
        /// </summary>
        private void InitializeInbuildPlugins()
        {
            try
            {
                IRootSelectPlugin _p = new RootSelectInbuildPlugin();
                _p.PluginRegister(_profile, _logger, ref _fileratinghandler, ref _dirratinghandler);
                _plugins.Add(_p);
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex);
            }
        }

        /// <summary>
        /// Initial load of external extension plugins.
        /// </summary>
        private void InitializeExternPlugins()
        {
            try
            {
                _logger("InitializeExternPlugins: Scanning for plugins in " + Plugin_Dir, LogLevel.Information);
                if (!Directory.Exists(Plugin_Dir))
                {
                    _logger("InitializeExternPlugins: No external plugins found.", LogLevel.Information);
                    return;
                }
                // The files are listed from the same Plugin_Dir the existence check above uses.
                string[] files = Directory.GetFiles(Plugin_Dir , "*.dll");
                if (files.Length == 0)
                {
                    _logger("InitializeExternPlugins: No external plugins found.", LogLevel.Information);
                    return;
                }
                foreach (string s in files)
                {
                    _logger("InitializeExternPlugins: Loading " + s, LogLevel.Verbose);
                    Assembly assembly = Assembly.LoadFrom(s);
                    foreach (Type type in assembly.GetTypes())
                    {
                        _logger("InitializeExternPlugins: Trying to load class " + type.ToString(), LogLevel.Verbose);
                        // Any concrete type that implements IRootSelectPlugin is instantiated
                        // through its parameterless constructor. One DLL can therefore add several
                        // plugins.
                        if (type.IsAbstract || !typeof(IRootSelectPlugin).IsAssignableFrom(type))
                            continue;
                        IRootSelectPlugin plugin = (IRootSelectPlugin)Activator.CreateInstance(type);
                        plugin.PluginRegister(_profile, _logger, ref _fileratinghandler, ref _dirratinghandler);
                        _plugins.Add(plugin);
                    }
                }
            }
            catch (Exception ex)
            {
                // One bad assembly or plugin ends the loop, so the plugins after it are never
                // loaded. The ones already registered stay in place.
                TraceFactory.InsertTrace(this, ex);
                _logger("InitializeExternPlugins: " + ex.ToString() + " - " + ex.Message + " --- " + ex.StackTrace, LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns the root number wich should be used for the new file
        /// </summary>
        /// <param name="filename">The filename to be created</param>
        /// <returns>Returns the rootnumber with the highest rating</returns>
        public int GetRootForCreateOP(string filename)
        {
            return GetRootForCreateOP(filename, false);
        }

        /// <summary>
        /// Returns the root number wich should be used for the new file
        /// </summary>
        /// <param name="filename">The filename to be created</param>
        /// <param name="isDirectory">Specifies an directory event</param>
        /// <returns>Returns the rootnumber with the highest rating</returns>
        public int GetRootForCreateOP(string filename, bool isDirectory)
        {
            try
            {
                _logger("Plugins: Evaluating rootrating for file " + filename, LogLevel.Debug);
                // Read-only roots and roots whose path is missing start at -1, so no plugin rates
                // them and they can never be chosen. Usable roots start at 0.
                List<int> _rootrating = new List<int>();
                for (int i = 0; i < _profile.Roots.Count; i++)
                {
                    if (_profile.Roots[i].ReadOnly || !Directory.Exists(_profile.Roots[i].RootPath))
                    {
                        _rootrating.Add(-1);
                    }
                    else
                    {
                        _rootrating.Add(0);
                    }
                }
                if (!isDirectory)
                {
                    foreach (ProfilePluginEntry _p in _profile.Plugins.Values.OrderBy(e => e.Position))
                    {
                        if (_fileratinghandler.ContainsKey(_p.PluginID))
                        {
                            _fileratinghandler[_p.PluginID](_profile, ref _rootrating, filename);
                        }
                        else
                        {
                            _logger("RootSelectManager: File-Plugin not found " + _p.PluginID, LogLevel.Error);
                        }
                        // Once a root is forced with -2, later plugins are skipped so they cannot
                        // change the choice.
                        if (_rootrating.Contains(-2))
                            break;
                    }
                    return CalcBestRoot(_rootrating);
                }
                foreach (ProfilePluginEntry _p in _profile.Plugins.Values.OrderBy(e => e.Position))
                {
                    if (_dirratinghandler.ContainsKey(_p.PluginID))
                    {
                        _dirratinghandler[_p.PluginID](_profile, ref _rootrating, filename);
                    }
                    else
                    {
                        _logger("RootSelectManager: Dir-Plugin not found " + _p.PluginID, LogLevel.Error);
                    }
                    if (_rootrating.Contains(-2))
                        break;
                }
                return CalcBestRoot(_rootrating);
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, filename, isDirectory);
                return -1;
            }
        }

        /// <summary>
        /// A forced root wins outright. Otherwise the first root with the highest rating is picked,
        /// but only if that rating is above zero. When all ratings are zero, as when no plugin adds
        /// anything, the result is -1, which means no root. With no roots at all, Max throws and
        /// the catch also returns -1.
        /// </summary>
        private int CalcBestRoot(List<int> _rootrating)
        {
            try
            {
                if (_rootrating.Contains(-2))
                    return _rootrating.IndexOf(-2);
                int _maxrating = _rootrating.Max();
                if (_maxrating > 0)
                    return _rootrating.IndexOf(_maxrating);
                return -1;
            }
            catch (Exception ex)
            {
                TraceFactory.InsertTrace(this, ex, _rootrating);
                return -1;
            }
        }

    }
}
