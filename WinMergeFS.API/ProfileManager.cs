/*
 * Reads and writes profiles as XML through a DataSet with three tables: general (one row holding
 * drive letter, volume id and description), roots (a path and read-only flag per root) and plugins
 * (id, position, multiply and parameter per plugin). Loading and saving both start from
 * GetDataSet, which declares the tables and typed columns. Since WriteXml writes no schema,
 * loading relies on that declared schema to restore the column types. Failures are logged through
 * the static _logger and traced, then returned as null or false; GetDataSet rethrows into those
 * catches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using WinMergeFS.Common;
using RealtimeTrace;

namespace WinMergeFS.API
{
    /// <summary>
    /// Manages available profiles
    /// </summary>
    public static class ProfileManager
    {
        /// <summary>
        /// Shared by every call and assigned in the WinMergeFS constructor. Both file methods call
        /// it on failure, so it must be set before they run.
        /// </summary>
        public static LoggerEventHandler _logger;

        /// <summary>
        /// Loads a profile from a given filename
        /// </summary>
        /// <param name="Filename">The filename to import</param>
        /// <returns>Returns a valid profile if the import was sucessfull, otherwise returns null</returns>
        public static Profile LoadProfileFromFile(string Filename)
        {
            try
            {
                // The schema is built before ReadXml so values land in typed columns. Without it,
                // inferred columns hold strings and the bool, int and char casts below throw.
                DataSet _d = GetDataSet();
                if (!File.Exists(Filename))
                {
                    _logger("ProfileManager: Cannot load profile: " + Filename + " doesn't exist.", LogLevel.Error);
                    return null;
                }
                _d.ReadXml(Filename);
                List<RootEntry> _roots = new List<RootEntry>();
                // Rows are read in file order, so each root keeps the index it had when saved.
                // Rating handlers address roots by that index.
                for (int i = 0; i < _d.Tables["roots"].Rows.Count; i++)
                {
                    _roots.Add(new RootEntry((string)_d.Tables["roots"].Rows[i]["path"], (bool)_d.Tables["roots"].Rows[i]["readonly"]));
                }
                // Keyed by plugin id. A file listing the same id twice makes Add throw, which ends
                // in the catch with a null result.
                Dictionary<string, ProfilePluginEntry> _plugins = new Dictionary<string, ProfilePluginEntry>();
                for (int i = 0; i < _d.Tables["plugins"].Rows.Count; i++)
                {
                    _plugins.Add(
                        (string)_d.Tables["plugins"].Rows[i]["pluginid"],
                        new ProfilePluginEntry(
                        (string)_d.Tables["plugins"].Rows[i]["pluginid"],
                        (int)_d.Tables["plugins"].Rows[i]["position"],
                        (int)_d.Tables["plugins"].Rows[i]["multiply"],
                        (int)_d.Tables["plugins"].Rows[i]["parameter"]
                        ));
                }

                // Only the first general row is read; a file without one throws here and also
                // yields null.
                return new Profile((string)_d.Tables["general"].Rows[0]["description"],
                    (string)_d.Tables["general"].Rows[0]["volumeid"],
                    (char)_d.Tables["general"].Rows[0]["driveletter"],
                    _roots, _plugins);
            }
            catch (Exception ex)
            {
                // Every parse problem ends here, such as a missing general row, a value that does
                // not convert, or a duplicate plugin id.
                _logger("ProfileManager: Could not load profile: Make sure the xml file is ok.", LogLevel.Error);
                TraceFactory.InsertTrace(null, ex, Filename);
                return null;
            }
        }

        /// <summary>
        /// Saves a profile to a file
        /// </summary>
        /// <param name="Profile">The profile to save</param>
        /// <param name="Filename">The filename for the new file</param>
        /// <returns>Returns true if the operation was sucessfull</returns>
        public static bool SaveProfileToFile(Profile Profile, string Filename)
        {
            try
            {
                DataSet _Dataset = GetDataSet();
                // Exactly one general row is written, matching the single row the loader reads.
                DataRow _dr = _Dataset.Tables["general"].NewRow();
                _dr["driveletter"] = Profile.DriveLetter;
                _dr["description"] = Profile.Description;
                _dr["volumeid"] = Profile.VolumeID;
                _Dataset.Tables["general"].Rows.Add(_dr);
                // Roots are written in list order, so their positions survive a reload.
                for (int i = 0; i < Profile.Roots.Count; i++)
                {
                    DataRow _drroot = _Dataset.Tables["roots"].NewRow();
                    _drroot["path"] = Profile.Roots[i].RootPath;
                    _drroot["readonly"] = Profile.Roots[i].ReadOnly;
                    _Dataset.Tables["roots"].Rows.Add(_drroot);
                }
                // Row order follows the dictionary and carries no meaning: the loader re-keys rows
                // by id, and rating order comes from Position.
                foreach (ProfilePluginEntry _plugin in Profile.Plugins.Values)
                {
                    DataRow _drplugins = _Dataset.Tables["plugins"].NewRow();
                    _drplugins["pluginid"] = _plugin.PluginID;
                    _drplugins["position"] = _plugin.Position;
                    _drplugins["multiply"] = _plugin.Multiply;
                    _drplugins["parameter"] = _plugin.Parameter;
                    _Dataset.Tables["plugins"].Rows.Add(_drplugins);
                }
                // Only data is written, with no inline schema, which is why loading needs
                // GetDataSet's column types.
                _Dataset.WriteXml(Filename);
                return true;
            }
            catch (Exception ex)
            {
                _logger("ProfileManager: Could not save profile to file.", LogLevel.Error);
                TraceFactory.InsertTrace(null, ex, Filename);
                return false;
            }
        }

        /// <summary>
        /// Returns a new profile based on the passed paramters.
        /// </summary>
        /// <param name="Description">The profile description</param>
        /// <param name="VolumeID">The volume ID</param>
        /// <param name="DriveLetter">The drive letter</param>
        /// <param name="Roots">The list of roots</param>
        /// <param name="Plugins">A list of activated plugins, indexed by the plugin id</param>
        /// <returns>A valid profile based on the passed arguments.</returns>
       public static Profile NewProfile(string Description, string VolumeID, char DriveLetter, List<RootEntry> Roots, Dictionary<string, ProfilePluginEntry> Plugins)
        {

               // Unlike the file methods, this does not call _logger; a constructor exception is
               // only traced and returned as null.
               try
               {
                   return new Profile(Description, VolumeID, DriveLetter, Roots, Plugins);
               }
               catch (Exception ex)
               {
                   TraceFactory.InsertTrace(null, ex, Description, VolumeID, DriveLetter, Roots, Plugins);
                   return null;
               }
        }

       /// <summary>
       /// Returns an empty dataset according for the internal use.
       /// </summary>
       /// <returns>A plain prepared dataset</returns>
       private static DataSet GetDataSet()
       {
           // These table and column names must match the strings used in load and save; a mismatch
           // fails at run time, not at compile time.
           try
           {
               DataSet _Dataset = new DataSet();
               _Dataset.Tables.Add("general");
               _Dataset.Tables["general"].Columns.Add("driveletter", Type.GetType("System.Char"));
               _Dataset.Tables["general"].Columns.Add("volumeid", Type.GetType("System.String"));
               _Dataset.Tables["general"].Columns.Add("description", Type.GetType("System.String"));
               _Dataset.Tables.Add("roots");
               _Dataset.Tables["roots"].Columns.Add("path", Type.GetType("System.String"));
               _Dataset.Tables["roots"].Columns.Add("readonly", Type.GetType("System.Boolean"));
               _Dataset.Tables.Add("plugins");
               _Dataset.Tables["plugins"].Columns.Add("pluginid", Type.GetType("System.String"));
               _Dataset.Tables["plugins"].Columns.Add("position", Type.GetType("System.Int32"));
               _Dataset.Tables["plugins"].Columns.Add("multiply", Type.GetType("System.Int32"));
               _Dataset.Tables["plugins"].Columns.Add("parameter", Type.GetType("System.Int32"));
               return _Dataset;
           }
           catch (Exception ex)
           {
               TraceFactory.InsertTrace(null, ex);
               // Rethrown so the calling method's catch handles it and returns null or false.
               throw;
           }
       }

    }
}
