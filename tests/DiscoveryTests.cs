/*
 * Tests run Discovery, Readdress and CameraWatcher against cameras that StandIn.Start serves, each
 * from a fresh temporary home set up by FreshHome, which ChangeGuardTests also uses. Scans report
 * through the Found, Updated and Progress events. The handlers write into concurrent collections
 * or under a lock, and the asserts read the results after the scan returns. CheckSingle returns a
 * device or null, and TryLogins updates a given device in place. FindKnown matches against
 * ConfigStore.Config.Cameras, and the watcher's private sweep is called through reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MxScout.Core;
using Xunit;

namespace MxScout.Tests
{
    // On the test LAN (stubs/testlan.sh): stand-in cameras on 198.18.0.11 and up.
    public class DiscoveryTests
    {
        // A settings folder and configuration repository of its own, never the real ones.
        internal static string FreshHome()
        {
            // The assert checks that ConfigStore.Folder now lies under the fresh home, so the Load
            // that follows reads and writes only there.
            string home = TempHome.Fresh("disc");
            Assert.StartsWith(home, ConfigStore.Folder);
            ConfigStore.Load();
            // The repository folder is set after Load so that the loaded configuration carries it.
            ConfigStore.Config.Settings.ConfigRepoFolder = Path.Combine(home, "repo");
            return home;
        }

        [Fact]   // J5: a scan of 198.18.0.1-30 finds both cameras, logs in where it can
        public void RunFindsCamerasWithFactoryLoginOrNeedingPassword()
        {
            FreshHome();
            using (StandIn.Start("198.18.0.11", name: "Cam1", mac: "00:03:C5:00:00:11"))
            using (StandIn.Start("198.18.0.12", name: "Cam2", mac: "00:03:C5:00:00:12", password: "secret"))
            {
                // TryFactoryLogin lets the scan try the default login, which is how the first
                // camera ends Ready with admin and meinsm.
                var disc = new Discovery { TryFactoryLogin = true };
                var found = new ConcurrentDictionary<string, FoundDevice>();
                var updatedSame = new ConcurrentBag<bool>();
                int lastDone = 0, lastTotal = 0;
                disc.Found += d => found[d.Ip] = d;
                // Updated should hand back the very object Found gave for that address, so each
                // call records whether the two are the same instance.
                disc.Updated += d => updatedSame.Add(found.TryGetValue(d.Ip, out var f) && ReferenceEquals(f, d));
                // Progress keeps the largest done count seen, since reports may come out of order.
                // The lock keeps done and total paired.
                disc.Progress += (done, total) => { lock (found) { lastDone = Math.Max(lastDone, done); lastTotal = total; } };

                // The range covers 30 addresses, so Progress should end at 30 of 30, and Found
                // should fire only for the two served hosts.
                disc.Run(new List<IpRange> { IpRange.Parse("198.18.0.1-30") }, CancellationToken.None);

                Assert.Equal(new[] { "198.18.0.11", "198.18.0.12" }, found.Keys.OrderBy(k => k));
                // There is one Updated per camera found, each on the same object Found delivered.
                Assert.Equal(2, updatedSame.Count);
                Assert.All(updatedSame, Assert.True);
                Assert.Equal(30, lastTotal);
                Assert.Equal(30, lastDone);

                var c1 = found["198.18.0.11"];
                Assert.Equal(DeviceState.Ready, c1.State);
                Assert.Equal(("admin", "meinsm"), (c1.User, c1.Password));
                // The factory address read from the camera differs from the address it answers on.
                Assert.Equal(("00:03:C5:00:00:11", "Cam1", "10.0.0.17"), (c1.Mac, c1.Name, c1.FactoryIp));
                Assert.NotEqual("", c1.Model);
                Assert.NotNull(c1.Snapshot);

                var c2 = found["198.18.0.12"];
                Assert.True(c2.IsMobotix);
                // The camera with its own password is still recognised as a camera but stays
                // NeedsPassword with no snapshot, because the default login fails.
                Assert.Equal(DeviceState.NeedsPassword, c2.State);
                Assert.Null(c2.Snapshot);
            }
        }

        [Fact]   // J6: one camera by address, one by name:port; nothing there gives null
        public void CheckSingleByAddressAndByNameAndPort()
        {
            FreshHome();
            using (StandIn.Start("198.18.0.11", name: "Cam1", mac: "00:03:C5:00:00:11"))
            using (StandIn.Start("127.0.0.1", name: "Local", mac: "00:03:C5:00:00:21", port: 8081))
            {
                var disc = new Discovery { TryFactoryLogin = true };
                var byIp = disc.CheckSingle("198.18.0.11", 80, CancellationToken.None);
                Assert.Equal((DeviceState.Ready, "Cam1", "00:03:C5:00:00:11"), (byIp.State, byIp.Name, byIp.Mac));

                // A host name works as well as an address: Ip keeps the name given, here
                // localhost, together with the port.
                var byName = disc.CheckSingle("localhost", 8081, CancellationToken.None);
                Assert.Equal(("localhost", 8081, DeviceState.Ready, "Local"), (byName.Ip, byName.Port, byName.State, byName.Name));

                // A host that doesn't answer gives null rather than a device.
                Assert.Null(disc.CheckSingle("198.18.0.13", 80, CancellationToken.None));
                // Without the factory login a camera that wants one needs its password.
                Assert.Equal(DeviceState.NeedsPassword, new Discovery().CheckSingle("198.18.0.11", 80, CancellationToken.None).State);
            }
        }

        [Fact]   // J7: a remote site's port range, with one camera on one port of it
        public void RunPortsFindsTheCameraOnItsPort()
        {
            FreshHome();
            using (StandIn.Start("198.18.0.13", name: "Remote", mac: "00:03:C5:00:00:13", port: 8082))
            {
                var disc = new Discovery { TryFactoryLogin = true };
                var found = new ConcurrentBag<FoundDevice>();
                int lastDone = 0;
                disc.Found += found.Add;
                disc.Progress += (done, total) => Interlocked.Exchange(ref lastDone, Math.Max(lastDone, done));

                // RunPorts returns an empty string on success and a message on failure. Ports 8080
                // to 8085 are 6 ports, which matches the final done count of 6.
                Assert.Equal("", disc.RunPorts("198.18.0.13", 8080, 8085, CancellationToken.None));
                var d = Assert.Single(found);
                Assert.Equal(("198.18.0.13", 8082, DeviceState.Ready, "Remote"), (d.Ip, d.Port, d.State, d.Name));
                Assert.Equal(6, lastDone);

                // A host under .invalid doesn't resolve, so RunPorts returns a nonempty message.
                Assert.NotEqual("", disc.RunPorts("no-such-site.invalid", 8080, 8081, CancellationToken.None));
            }
        }

        [Fact]   // J8: Set Password turns a locked camera Ready; a wrong one keeps it locked
        public void TryLoginsWithTheRightPasswordMakesItReady()
        {
            FreshHome();
            using (StandIn.Start("198.18.0.12", name: "Cam2", mac: "00:03:C5:00:00:12", password: "secret"))
            {
                var disc = new Discovery { TryFactoryLogin = true };
                var d = disc.CheckSingle("198.18.0.12", 80, CancellationToken.None);
                Assert.Equal(DeviceState.NeedsPassword, d.State);

                // With the default login turned off, TryLogins tries only the User and Password
                // set on the device.
                disc.TryFactoryLogin = false;
                d.User = "admin"; d.Password = "wrong";
                disc.TryLogins(d, null);
                Assert.Equal(DeviceState.NeedsPassword, d.State);

                d.Password = "secret";
                disc.TryLogins(d, null);
                // A successful login makes the device Ready, fills Name and Mac, and clears Note.
                Assert.Equal((DeviceState.Ready, "Cam2", "00:03:C5:00:00:12"), (d.State, d.Name, d.Mac));
                Assert.Equal("", d.Note);
            }
        }

        [Fact]   // J9: known cameras by MAC, then by host; recordings never by MAC
        public void FindKnownMatchesByMacThenHostAndRecordingsByPathOnly()
        {
            FreshHome();
            var cfg = ConfigStore.Config;
            var moved = new Camera { Name = "Door", Host = "198.18.0.40", Mac = "00:03:C5:00:00:11" };
            var byHost = new Camera { Name = "Yard", Host = "198.18.0.12" };
            var folder = new Camera { Kind = "folder", RecordingFolder = "/rec/10_0_0_17" };
            cfg.Cameras.AddRange(new[] { moved, byHost, folder });

            // A MAC match ignores case and accepts dashes for colons, and it wins over the host.
            // The device at .12 gives Door, not Yard, though Yard sits at .12.
            Assert.Same(moved, Discovery.FindKnown(new FoundDevice { Ip = "198.18.0.12", Mac = "00-03-c5-00-00-11" }));
            // With an unknown MAC the host decides.
            Assert.Same(byHost, Discovery.FindKnown(new FoundDevice { Ip = "198.18.0.12", Mac = "00:03:C5:00:00:99" }));
            // The same host on port 8080 matches nothing, so the host match includes the port.
            Assert.Null(Discovery.FindKnown(new FoundDevice { Ip = "198.18.0.12", Port = 8080 }));

            // A recording matches only by source path. Its MAC equals Door's, yet another path
            // gives null, while the folder's path with a trailing slash matches.
            var rec = new FoundDevice { State = DeviceState.Recording, SourceKind = "folder", Mac = "00:03:C5:00:00:11", SourcePath = "/rec/other" };
            Assert.Null(Discovery.FindKnown(rec));
            rec.SourcePath = "/rec/10_0_0_17/";
            Assert.Same(folder, Discovery.FindKnown(rec));
        }

        [Fact]   // J10: Set Network Address moves a camera to the free address SuggestFree picks
        public void ReaddressMovesTheCameraToTheSuggestedFreeAddress()
        {
            FreshHome();
            using (StandIn.Start("198.18.0.11", name: "Cam1", mac: "00:03:C5:00:00:11"))
            {
                var lan = Net.ListNetworks().Single(n => n.AdapterName == "lan0");
                // A scan just before leaves an unanswered ARP lookup for .250: it is still free.
                Assert.Null(new Discovery().CheckSingle("198.18.0.250", 80, CancellationToken.None));
                // SuggestFree is told that the camera's current address is taken. It picks .250,
                // which the CheckSingle just before found unanswered.
                string free = Readdress.SuggestFree(lan, new[] { "198.18.0.11" }, CancellationToken.None);
                Assert.Equal("198.18.0.250", free);

                List<SettingChange> shown = null;
                var job = new Readdress.Job
                {
                    CamIp = "198.18.0.11", User = "admin", Pass = "meinsm", NewIp = free, NewMask = "255.255.255.0",
                    CamName = "Cam1", CamMac = "00:03:C5:00:00:11", WaitNewSeconds = 40,   // no new gateway given
                    Confirm = p => { shown = p; return true; }
                };
                // Run returns an empty string when the move succeeds. Confirm receives the planned
                // changes, and returning true lets Run go on.
                Assert.Equal("", job.Run(CancellationToken.None));

                var change = Assert.Single(shown);
                // Only ip_address changes because no gateway was given. The camera then answers at
                // the new address with its name and its old gateway.
                Assert.Equal(("ethernet", "ip_address", "198.18.0.11", free), (change.Section, change.Key, change.Old, change.New));
                Assert.Equal("Cam1", CameraApi.ReadInfo(free, 80, "admin", "meinsm").Name);
                Assert.Contains("Gateway: 198.18.0.1\n", CameraApi.Get(free, 80, "/control/camerainfo", "admin", "meinsm", 5000, 65536).Text);   // kept
                // Run leaves a backup file and releases its ChangeGuard hold on the old address.
                Assert.True(File.Exists(job.BackupFile));
                Assert.Equal("", ChangeGuard.BusyWith("198.18.0.11"));
            }
        }

        [Fact]   // J11: a new camera waits in Pending; a known camera's MAC at a new address heals it
        public void WatcherHealsAMovedCameraAndHoldsANewOnePending()
        {
            FreshHome();
            var s = ConfigStore.Config.Settings;
            using (StandIn.Start("198.18.0.11", name: "Cam1", mac: "00:03:C5:00:00:11"))
            using (StandIn.Start("198.18.0.12", name: "Cam2", mac: "00:03:C5:00:00:12"))
            {
                // Door is configured at an address where nothing answers, but with Cam1's MAC.
                // Hunt finds that MAC at .11 in the watch range and rewrites Host.
                var door = new Camera { Name = "Door", Host = "198.18.0.19", Mac = "00:03:C5:00:00:11", User = "admin", PasswordProtected = Secrets.Protect("meinsm") };
                ConfigStore.Config.Cameras.Add(door);
                s.WatchRanges = new List<string> { "198.18.0.11-12" };

                string healedTo = null;
                Action<Camera, string, string> onHealed = (c, from, to) => healedTo = to;
                // Healed is static, so the handler is removed in finally to keep it from outliving
                // the test.
                CameraWatcher.Healed += onHealed;
                try { CameraWatcher.Hunt(new List<Camera> { door }); }
                finally { CameraWatcher.Healed -= onHealed; }
                Assert.Equal("198.18.0.11", door.Host);
                Assert.Equal("198.18.0.11", healedTo);

                // One pass of the minute sweep, as Start's timer runs it (the timers themselves
                // would go on running through the other tests); again while a window test's own sweep is busy.
                var sweep = typeof(CameraWatcher).GetMethod("SweepTick", BindingFlags.NonPublic | BindingFlags.Static);
                CameraWatcher.Pending.ForEach(CameraWatcher.Remove);   // what earlier tests' cameras left there
                // The loop makes up to 150 passes 200 ms apart, about 30 s, and stops once Pending
                // holds anything.
                for (int i = 0; i < 150 && CameraWatcher.Pending.Count == 0; i++) { sweep.Invoke(null, null); Thread.Sleep(200); }
                var pending = Assert.Single(CameraWatcher.Pending);
                // Cam2's MAC matches no configured camera, so it waits in Pending rather than
                // being added. It is Ready there because a login succeeded.
                Assert.Equal(("198.18.0.12", "Cam2", DeviceState.Ready), (pending.Ip, pending.Name, pending.State));
            }
        }
    }
}
