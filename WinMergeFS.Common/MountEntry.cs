/*
 * Pairs a profile with a thread; NewEntry fills both fields of a new struct and returns that copy.
 */
using RealtimeTrace;
using System.Threading;

namespace WinMergeFS.Common
{
    public struct MountEntry
    {
        public Thread Thread;
        public Profile Profile;

        public static MountEntry NewEntry(Thread thread, Profile profile)
        {
            MountEntry m = new MountEntry();
            m.Profile = profile;
            m.Thread = thread;
            return m;
        }

    }
}
