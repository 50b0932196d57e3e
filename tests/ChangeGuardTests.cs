/*
 * Checks that ChangeGuard grants one hold per camera key, lists setting differences, and warns
 * only of camera changes this program didn't note as its own. The hold and diff tests call
 * ChangeGuard directly. The repository test starts from DiscoveryTests.FreshHome so its cameras
 * and versions stay in a temporary folder. It then alternates ConfigRepo.Snapshot, outside writes
 * through CameraApi.RemoteConfig, NoteOwnChange and ChangeGuard.Check. The order matters because
 * Check compares the camera's settings with the versions kept and the changes noted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MxScout.Core;
using Xunit;

namespace MxScout.Tests
{
    public class ChangeGuardTests
    {
        // An outside change: another program writes and stores a setting on the camera.
        static void ChangeOutside(string ip, string section, string keyValue)
        {
            // The commands go in order: write, the section's opening line, the single key=value,
            // its closing line, then store. The assert shows r.Error as the failure message when
            // the camera refuses.
            var r = CameraApi.RemoteConfig(ip, 80, "admin", "meinsm", new[] { "write", "SECTION " + section, keyValue, "ENDSECTION " + section, "store" }, 15000);
            Assert.True(r.Ok, r.Error);
        }

        [Fact]
        public void BeginRefusesASecondHoldAndKeysPort80ByTheBareHost()
        {
            var cam = new Camera { Host = "198.18.0.11" };
            // A camera with no port set keys to its bare host. Any other port is added after a
            // colon, so 8080 gives a key of its own.
            Assert.Equal("198.18.0.11", ChangeGuard.KeyOf(cam));
            Assert.Equal("198.18.0.11:8080", ChangeGuard.KeyOf("198.18.0.11", 8080));

            var hold = ChangeGuard.Begin(ChangeGuard.KeyOf(cam), "restoring its settings", out string busy);
            Assert.NotNull(hold);
            // A second Begin on a held key returns null and reports, through busy, the purpose the
            // current hold was taken for.
            Assert.Null(ChangeGuard.Begin("198.18.0.11", "changing its network address", out busy));
            Assert.Equal("restoring its settings", busy);
            // The 8080 key is granted although the bare host is still held, so holds on different
            // ports don't block each other.
            using (var other = ChangeGuard.Begin("198.18.0.11:8080", "other port", out _)) Assert.NotNull(other);   // another camera

            // Disposing the hold frees the key: BusyWith then returns an empty string, and a new
            // Begin succeeds.
            hold.Dispose();
            Assert.Equal("", ChangeGuard.BusyWith("198.18.0.11"));
            using (var again = ChangeGuard.Begin("198.18.0.11", "again", out _)) Assert.NotNull(again);
        }

        [Fact]
        public void DifferencesListChangedNewAndRemovedSettings()
        {
            // Between a and b, camera_name and uptime change, resolution is only in a, motionjpeg
            // only in b, and quality stays at 60.
            string a = "SECTION general\r\ncamera_name=Door\r\nuptime=100\r\nENDSECTION general\r\nSECTION jpeg\r\nquality=60\r\nresolution=640x480\r\nENDSECTION jpeg\r\n";
            string b = "SECTION general\r\ncamera_name=Gate\r\nuptime=200\r\nENDSECTION general\r\nSECTION jpeg\r\nquality=60\r\nmotionjpeg=enable\r\nENDSECTION jpeg\r\n";
            // There is one line per changed, removed or new key, written as section / key. No line
            // appears for uptime, though it went from 100 to 200.
            Assert.Equal(new[]
            {
                "general / camera_name:  Door -> Gate",
                "jpeg / resolution:  640x480 removed",
                "jpeg / motionjpeg:  (new) enable",
            }, ChangeGuard.Differences(a, b));
            // Changing uptime alone gives no differences and the same HashOf, so neither the diff
            // nor the repository's hash counts that key.
            Assert.Empty(ChangeGuard.Differences(a, a.Replace("uptime=100", "uptime=5")));
            Assert.Equal(ConfigRepo.HashOf(a), ConfigRepo.HashOf(a.Replace("uptime=100", "uptime=5")));
        }

        [Fact]   // J23's back end, and Check's warning after a change made outside the program
        public void RepositoryKeepsChangedVersionsAndCheckWarnsOfOutsideChanges()
        {
            DiscoveryTests.FreshHome();
            using (StandIn.Start("198.18.0.11", name: "Cam1", mac: "00:03:C5:00:00:11"))
            {
                var cam = new Camera { Name = "Door", Host = "198.18.0.11", Mac = "00:03:C5:00:00:11", User = "admin", PasswordProtected = Secrets.Protect("meinsm") };
                ConfigStore.Config.Cameras.Add(cam);

                // The first snapshot keeps a version. After it, Check finds nothing, and a second
                // snapshot of unchanged settings keeps none.
                var first = ConfigRepo.Snapshot(cam, "when adopted", out string err);
                Assert.True(first.NewVersion, err);
                Assert.Empty(ChangeGuard.Check(cam.Host, 80, "admin", "meinsm"));
                Assert.False(ConfigRepo.Snapshot(cam, "daily check", out _).NewVersion);

                ChangeOutside(cam.Host, "jpeg", "quality=70");
                var warnings = ChangeGuard.Check(cam.Host, 80, "admin", "meinsm");
                // Quality went from 60 to 70 behind the program's back, so Check gives exactly one
                // warning that names it.
                Assert.Contains("jpeg / quality:  60 -> 70", Assert.Single(warnings));

                var daily = ConfigRepo.Snapshot(cam, "daily check", out _);
                Assert.True(daily.NewVersion);
                Assert.Contains("outside", daily.Reason);
                // Changes counts the differing keys, and Summary lists them.
                Assert.Equal((1, "jpeg / quality:  60 -> 70"), (daily.Changes, daily.Summary));
                // History records every snapshot taken, including the one that kept no version.
                // Versions lists only the kept files, newest first.
                Assert.Equal(new[] { true, false, true }, ConfigRepo.History(cam).Select(v => v.NewVersion));
                Assert.Equal(new[] { daily.File, first.File }, ConfigRepo.Versions(cam).Select(v => v.File));

                // A change this program notes as its own is no warning...
                ChangeOutside(cam.Host, "jpeg", "quality=80");
                // Waits for the start of the next second. For example, at 300 ms it sleeps 700 ms,
                // leaving the rest of that second for the note and the snapshot.
                Thread.Sleep(1000 - DateTime.Now.Millisecond);   // the own change and its version in one second
                // Noting the change under the camera's key makes Check take the quality 80 setting
                // as the program's own.
                ChangeGuard.NoteOwnChange(ChangeGuard.KeyOf(cam));
                Assert.Empty(ChangeGuard.Check(cam.Host, 80, "admin", "meinsm"));

                // ...but an outside change after the version kept after it is, though the history keeps whole seconds.
                Assert.True(ConfigRepo.Snapshot(cam, "after changing jpeg", out _).NewVersion);
                ChangeOutside(cam.Host, "jpeg", "quality=90");
                Assert.Contains("jpeg / quality:  80 -> 90", Assert.Single(ChangeGuard.Check(cam.Host, 80, "admin", "meinsm")));

                // The daily check goes on past a camera whose history can't be written.
                var broken = new Camera { Name = "Broken", Host = cam.Host, Mac = "00:03:C5:00:00:98", User = "admin", PasswordProtected = cam.PasswordProtected };
                var next = new Camera { Name = "Next", Host = cam.Host, Mac = "00:03:C5:00:00:99", User = "admin", PasswordProtected = cam.PasswordProtected };
                Directory.CreateDirectory(ConfigRepo.FolderFor(broken));
                File.WriteAllText(Path.Combine(ConfigRepo.FolderFor(broken), "versions"), "");   // a file where its versions folder goes
                ConfigStore.Config.Cameras.AddRange(new[] { broken, next });
                // AutoTick runs the snapshot pass over the configured cameras. The single history
                // entry for Next shows the pass went on after Broken failed.
                ConfigRepo.AutoTick();
                Assert.Single(ConfigRepo.History(next));
            }
        }
    }
}
