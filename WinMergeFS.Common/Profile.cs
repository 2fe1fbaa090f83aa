/*
 * Describes one mount: a drive letter, description, volume ID, an ordered list of root directories
 * and plugin settings keyed by string. Every property reads or writes its backing field directly,
 * with no checks or copying.
 */
using RealtimeTrace;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WinMergeFS.Common
{
    public class Profile
    {
        private char _driveletter;
        private string _description;
        private string _volumeid;
        private List<RootEntry> _roots;
        private Dictionary<string, ProfilePluginEntry> _plugins;


        /// <summary>
        /// The list and dictionary are kept by reference, so later changes the caller makes to them
        /// show up in the profile.
        /// </summary>
        public Profile(string Description, string VolumeID, char DriveLetter, List<RootEntry> Roots, Dictionary<string, ProfilePluginEntry> Plugins)
        {
            _description = Description;
            _volumeid = VolumeID;
            _driveletter = DriveLetter;
            _roots = Roots;
            _plugins = Plugins;
        }

        public string VolumeID
        {
            get { return _volumeid; }
            set { _volumeid = value; }
        }

        public char DriveLetter
        {
            get { return _driveletter; }
            set { _driveletter = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        /// <summary>
        /// Order matters: RootSelectHelper scans roots from index 0 and takes the first match, so
        /// an earlier root shadows a later one with the same name.
        /// </summary>
        public List<RootEntry> Roots
        {
            get { return _roots; }
            set { _roots = value; }
        }

        public Dictionary<string, ProfilePluginEntry> Plugins
        {
            get { return _plugins; }
            set { _plugins = value; }
        }


    }
}
