/*
 * Tests saving a profile to XML and loading it back field by field. Also tests the null result and
 * logged error for a missing file or a file without the general row.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WinMergeFS.API;
using WinMergeFS.Common;
using Xunit;
using Api = WinMergeFS.API.WinMergeFS;

namespace WinMergeFSTests
{
    public class ProfileTests
    {
        [Fact]
        public void SavedProfileLoadsBackFieldByField()
        {
            // A WinMergeFS object must exist before ProfileManager is used, since ProfileManager
            // logs through the newest one.
            new Api();
            string file = Drive.Root() + "/profile.xml";
            var roots = new List<RootEntry> { new RootEntry("/data/one", false), new RootEntry("/data/two", true) };
            var plugins = Drive.Plugins(new ProfilePluginEntry("diskspace", 0, 100, 0), new ProfilePluginEntry("force", 1, 2, 1));
            Assert.True(ProfileManager.SaveProfileToFile(ProfileManager.NewProfile("desc", "VOL", 'M', roots, plugins), file));

            Profile loaded = ProfileManager.LoadProfileFromFile(file);
            Assert.Equal("desc", loaded.Description);
            Assert.Equal("VOL", loaded.VolumeID);
            Assert.Equal('M', loaded.DriveLetter);
            // Roots are compared in order as path plus read-only flag, so "/data/two" with true
            // becomes "/data/twoTrue".
            Assert.Equal(roots.Select(r => r.RootPath + r.ReadOnly), loaded.Roots.Select(r => r.RootPath + r.ReadOnly));
            Assert.Equal(plugins.Keys, loaded.Plugins.Keys);
            // Plugin entries must keep their order and every field after the round trip.
            Assert.Equal(plugins.Values.Select(p => new { p.PluginID, p.Position, p.Multiply, p.Parameter }),
                loaded.Plugins.Values.Select(p => new { p.PluginID, p.Position, p.Multiply, p.Parameter }));
        }

        [Fact]
        public void MissingFileOrMissingGeneralRowGivesNullAndAnError()
        {
            Api api = new Api();
            var log = new List<KeyValuePair<LogLevel, string>>();
            api.Logger += (message, level) => log.Add(new KeyValuePair<LogLevel, string>(level, message));
            string folder = Drive.Root();
            // The file has a roots table but no general row, which is what makes the load fail.
            File.WriteAllText(folder + "/nogeneral.xml", "<NewDataSet><roots><path>/data</path><readonly>false</readonly></roots></NewDataSet>");

            Assert.Null(ProfileManager.LoadProfileFromFile(folder + "/missing.xml"));
            Assert.Null(ProfileManager.LoadProfileFromFile(folder + "/nogeneral.xml"));
            // Each failed load logs exactly one Error message, in call order.
            Assert.Equal(new[] {
                new KeyValuePair<LogLevel, string>(LogLevel.Error, "ProfileManager: Cannot load profile: " + folder + "/missing.xml doesn't exist."),
                new KeyValuePair<LogLevel, string>(LogLevel.Error, "ProfileManager: Could not load profile: Make sure the xml file is ok.") }, log);
        }
    }
}
