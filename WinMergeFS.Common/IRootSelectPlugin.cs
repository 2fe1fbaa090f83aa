/*
 * Defines how root-rating plugins plug in. A plugin gets the profile and a logger callback in
 * PluginRegister. It then adds delegates to two dictionaries keyed by string, one for files and
 * one for directories. Each delegate gets the profile, a rating list it may change in place, and a
 * file name.
 */
using System.Collections.Generic;



namespace WinMergeFS.Common
{
    //delegates for logging
    public delegate void LoggerEventHandler(string message, LogLevel level);

    public enum LogLevel
    {
        none = 0,
        error = 1,
        info = 2,
        verbose = 3,
        debug = 4,
        /// <summary>
        /// Capitalized names alias the lowercase values 1 to 4, so both spellings give the same
        /// number; FullTrace (5) has no lowercase twin.
        /// </summary>
        Error = 1,
        Information = 2,
        Verbose = 3,
        Debug = 4,
        FullTrace = 5
    }

    //declare the delegate plugins have to implement
    public delegate void RootSelectPluginDelegate(Profile profile, ref List<int> rootrating, string filename);

    public interface IRootSelectPlugin
    {
        void PluginRegister(Profile profile, LoggerEventHandler logger, ref Dictionary<string, RootSelectPluginDelegate> fileratinghandler, ref Dictionary<string, RootSelectPluginDelegate> dirratinghandler);

        string PluginAuthor { get; set; }
        string PluginDescription { get; set; }
        string PluginID { get; set; }

        string PluginVersion { get; set; }
    }
}
