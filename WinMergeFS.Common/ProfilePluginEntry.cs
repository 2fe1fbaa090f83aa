/*
 * Holds one plugin's settings inside a profile: its ID and three integers, Position, Multiply and
 * Parameter. The constructor sets them, and plain properties read or replace them with no range
 * checks.
 */
namespace WinMergeFS.Common
{
    public class ProfilePluginEntry
    {
        private int _multiply;
        private int _parameter;
        private string _pluginid;
        private int _position;

        public ProfilePluginEntry(string PluginID, int Position, int Multiply, int Parameter)
        {
            _pluginid = PluginID;
            _position = Position;
            _multiply = Multiply;
            _parameter = Parameter;
        }

        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Nothing ties this ID to the key the entry is stored under in Profile.Plugins, so the two
        /// can differ.
        /// </summary>
        public string PluginID
        {
            get { return _pluginid; }
            set { _pluginid = value; }
        }

        public int Multiply
        {
            get { return _multiply; }
            set { _multiply = value; }
        }

        public int Parameter
        {
            get { return _parameter; }
            set { _parameter = value; }
        }
    }
}
