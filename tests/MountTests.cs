/*
 * Tests mounting and unmounting through the API: listed letters, refusal of a letter in use,
 * failed mounts freeing their letter, unmounting all drives, a blocking exclusive mount, and
 * errors recorded on the API object. Each test uses its own letters, so one test's mount never
 * collides with another's.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dokan;
using WinMergeFS.Common;
using Xunit;
using Api = WinMergeFS.API.WinMergeFS;

namespace WinMergeFSTests
{
    public class MountTests
    {
        [Fact]
        public void MountedLetterIsListedServedRefusedTwiceAndFreedByUnmount()
        {
            Profile first;
            using (Drive drive = new Drive('K', Drive.Diskspace(), new RootEntry(Drive.Root("a.txt"), false)))
            {
                first = drive.Profile;
                Assert.Same(first, drive.Api.MountedDrives['K']);
                Assert.Equal("a.txt", drive.Read("\\a.txt"));
                Assert.Contains("MergeFS: Mounting device: K", drive.Log);

                Profile second = new Profile("other", "OTHER", 'K', first.Roots, first.Plugins);
                // A second profile on a letter in use throws with this message and records an
                // error. The first profile and its operations stay in place.
                Assert.Equal("Driveletter already used", Assert.Throws<ApplicationException>(() => drive.Api.MountDrive(second)).Message);
                Assert.True(drive.Api.HasErrors);
                Assert.Same(first, drive.Api.MountedDrives['K']);
                Assert.Same(drive.Ops, DokanNet.MountedOperations('K'));
            }
            Assert.Null(DokanNet.MountedOperations('K'));
            // After Dispose the letter is gone from the mounted operations, and a fresh Api
            // doesn't list it either.
            Assert.True(Drive.Unmounted(new Api(), 'K'));
        }

        [Fact]
        public void FailedMountFreesItsLetterForALaterMount()
        {
            Api api = new Api();
            string root = Drive.Root() + "/missing";
            // The root folder doesn't exist, so the mount fails. The letter must drop out of
            // MountedDrives so the same letter can mount once the folder is created.
            api.MountDrive(new Profile("l", "L", 'L', new[] { new RootEntry(root, false) }.ToList(), Drive.Diskspace()));
            Assert.True(Drive.WaitFor(() => Drive.Unmounted(api, 'L')));
            Directory.CreateDirectory(root);
            using (Drive drive = new Drive('L', Drive.Diskspace(), new RootEntry(root, false)))
                Assert.Equal(0, drive.Write("\\new.txt", "x"));
        }

        [Fact]
        public void UnmountAllFreesEveryLetter()
        {
            Drive one = new Drive('N', Drive.Diskspace(), new RootEntry(Drive.Root(), false));
            Drive two = new Drive('O', Drive.Diskspace(), new RootEntry(Drive.Root(), false));
            // Unmounting through one Api is expected to free both letters, including O, which was
            // mounted through the other Api object.
            one.Api.UnmountAll();
            Assert.True(Drive.WaitFor(() => Drive.Unmounted(one.Api, 'N') && Drive.Unmounted(one.Api, 'O')));
            Assert.Null(DokanNet.MountedOperations('N'));
            Assert.Null(DokanNet.MountedOperations('O'));
        }

        [Fact]
        public void MountedDrivesAnswersWhileWorkersTakeTheirDrivesOff()
        {
            Api api = new Api();
            Profile profile = new Profile("y", "Y", 'Y', new[] { new RootEntry(Drive.Root(), false) }.ToList(), Drive.Diskspace());
            int nulls = 0;
            bool done = false;
            // Only this thread increments nulls, so no interlocked add is needed. It checks that
            // MountedDrives is never null while drives are taken on and off thirty times.
            Thread reader = new Thread(() => { while (!Volatile.Read(ref done)) if (api.MountedDrives == null) nulls++; }) { IsBackground = true };
            reader.Start();
            for (int i = 0; i < 30; i++)
            {
                api.MountDrive(profile);
                Assert.NotNull(Drive.WaitFor(() => DokanNet.MountedOperations('Y')));
                api.UnmountDrive(profile);
                Assert.True(Drive.WaitFor(() => Drive.Unmounted(api, 'Y')));
            }
            Volatile.Write(ref done, true);
            reader.Join();
            Assert.Equal(0, nulls);
        }

        [Fact]
        public void ExclusiveMountBlocksItsCallerUntilUnmountedAndIsNotListed()
        {
            Api api = new Api();
            Profile profile = new Profile("x", "X", 'X', new[] { new RootEntry(Drive.Root("a.txt"), false) }.ToList(), Drive.Diskspace());
            Thread caller = new Thread(() => api.MountDriveExclusive(profile));
            caller.Start();
            DokanOperations ops = Drive.WaitFor(() => DokanNet.MountedOperations('X'));
            Assert.NotNull(ops);
            // The caller is still blocked after 200 ms, and the exclusive mount isn't in
            // MountedDrives; UnmountDrive then releases it within five seconds.
            Assert.False(caller.Join(200));
            Assert.False(api.MountedDrives.ContainsKey('X'));
            api.UnmountDrive(profile);
            Assert.True(caller.Join(5000));
            Assert.Null(DokanNet.MountedOperations('X'));
        }

        [Fact]
        public void FailedCallsLeaveTheErrorStatusOnTheApi()
        {
            Api api = new Api();
            // UnmountDrive only records the failure, while MountDrive records it and rethrows;
            // both leave the exception's message in LastError.
            api.UnmountDrive(null);
            Assert.True(api.HasErrors);
            Assert.StartsWith("Object reference not set", api.LastError);

            api = new Api();
            Assert.Throws<NullReferenceException>(() => api.MountDrive(null));
            Assert.True(api.HasErrors);
            Assert.StartsWith("Object reference not set", api.LastError);
        }

        [Fact]
        public void VersionIsTheApiAssemblyVersion()
        {
            Assert.Equal(typeof(Api).Assembly.GetName().Version.ToString(), Api.Version);
        }
    }
}
