using System.IO;
using System.Linq;
using System.Net;
using MxScout.Core;
using Xunit;

// The program's state is static (ConfigStore, Users): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MxScout.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Deleting the whole settings folder, .bak included, makes the next Load a first run.
        /// </summary>
        static void FreshConfig()
        {
            if (Directory.Exists(ConfigStore.Folder)) Directory.Delete(ConfigStore.Folder, true);
            ConfigStore.Load();
        }

        [Fact]   // J1: the settings file round trip, and the .bak when the main file is damaged
        public void ConfigStoreSavesAndLoadsBackFallingBackToBak()
        {
            FreshConfig();
            Assert.True(ConfigStore.IsFirstRun);
            var cfg = ConfigStore.Config;
            var cam = new Camera { Name = "Door", Host = "198.18.0.11", Mac = "00:03:C5:00:00:11" };
            cfg.Cameras.Add(cam);
            var layout = new NavNode { Name = "Front", Kind = NavKind.Layout, Grid = GridMode.Fixed, Columns = 2, Rows = 1 };
            // The empty id is an empty cell of the 2 by 1 grid, and it must survive the round
            // trip.
            layout.CameraIds.AddRange(new[] { cam.Id, "" });
            cfg.Layouts.Add(new NavNode { Name = "Site", Kind = NavKind.Folder, Children = { layout } });
            cfg.Settings.FpsSingle = 7;
            ConfigStore.SaveNow();
            cfg.Settings.FpsSingle = 9;
            ConfigStore.SaveNow();                       // the first save is now the .bak

            ConfigStore.Load();
            var back = ConfigStore.Config;
            Assert.False(ConfigStore.IsFirstRun);
            Assert.Equal(9, back.Settings.FpsSingle);
            var l = back.FindNode(layout.Id);
            Assert.Equal(new[] { cam.Id, "" }, l.CameraIds);
            Assert.Same(back.Layouts[0].Children, back.ParentListOf(l));
            Assert.Equal("Door", back.AssignedCameras(l).Single().Name);
            // Lookup by MAC ignores case and separator.
            Assert.Same(back.Cameras[0], back.FindCameraByMac("00-03-c5-00-00-11"));

            // Cut-off XML can't be read, so Load falls back to the .bak, which holds the first
            // save's 7.
            File.WriteAllText(ConfigStore.FilePath, "<AppConfig><Cam");
            ConfigStore.Load();
            Assert.Equal(7, ConfigStore.Config.Settings.FpsSingle);
            File.Delete(ConfigStore.FilePath);            // a save stopped after deleting the main file: no first run
            ConfigStore.Load();
            Assert.Equal((false, 7), (ConfigStore.IsFirstRun, ConfigStore.Config.Settings.FpsSingle));
        }

        [Fact]   // J2: --reset-users switches log-in off and keeps the accounts
        public void ResetUsersSwitchesLogInOffAndKeepsAccounts()
        {
            FreshConfig();
            var s = ConfigStore.Config.Settings;
            Users.Ensure();
            var u = new UserAccount { Name = "ann", GroupId = s.Groups[0].Id };
            s.Users.Add(u);
            s.UsersEnabled = true;
            s.AutoLogonUserId = u.Id;
            // Checked after a fresh Load, so ResetFromCommandLine has to save its change itself.
            Users.ResetFromCommandLine();
            ConfigStore.Load();
            Assert.False(Users.Enabled);
            Assert.Equal("", ConfigStore.Config.Settings.AutoLogonUserId);
            Assert.Equal("ann", ConfigStore.Config.Settings.Users.Single().Name);
        }

        [Fact]   // J5's typed ranges
        public void IpRangeReadsTheFourFormsAndRefusesOthers()
        {
            // The short form takes the first three parts of the end from the start address.
            Assert.Equal("10.0.5.20-10.0.5.80", IpRange.Parse("10.0.5.20-80").ToString());
            Assert.Equal("10.0.5.20-10.0.5.80", IpRange.Parse("10.0.5.20-10.0.5.80").ToString());
            Assert.Equal(1, IpRange.Parse("172.16.1.45").Count);
            var net = IpRange.Parse("192.168.10.77/24");
            // A prefix widens to the whole network, whatever host address was typed.
            Assert.Equal("192.168.10.0-192.168.10.255", net.ToString());
            Assert.True(net.Contains(IPAddress.Parse("192.168.10.255")) && !net.Contains(IPAddress.Parse("192.168.11.0")));
            Assert.Equal(65536, IpRange.Parse("10.1.0.0/16").Count);
            foreach (var r in new[] { "192.168.10.0/24", "10.0.5.20-80", "172.16.1.45" })
                Assert.Equal(IpRange.Parse(r).ToString(), IpRange.Parse(IpRange.Parse(r).ToString()).ToString());
            // Refused: missing parts, an end before the start, a prefix over 32 and a part over
            // 255.
            foreach (var bad in new[] { "", "camera", "10.0.5", "10.0.5.80-20", "10.0.5.1/33", "10.0.5.1-300" })
                Assert.Null(IpRange.Parse(bad));

            var big = IpRange.FromPrefix(IPAddress.Parse("10.1.200.9"), 16);
            // FromPrefix keeps at most 1024 addresses where Parse of a /16 gives all 65536, and
            // the range still holds the given address.
            Assert.Equal(1024, big.Count);
            Assert.True(big.Contains(IPAddress.Parse("10.1.200.9")) && IpRange.Parse("10.1.0.0/16").Contains(Net.ToIp(big.First)));
            // A /24 is under that limit and comes out whole, 256 addresses.
            Assert.Equal("198.18.0.0-198.18.0.255", IpRange.FromPrefix(IPAddress.Parse("198.18.0.1"), 24).ToString());
        }

        [Fact]
        public void GroupLimitedToSomeCamerasSeesOnlyTheirLayouts()
        {
            FreshConfig();
            var cfg = ConfigStore.Config;
            Users.Ensure();
            Camera a = new Camera { Host = "198.18.0.11" }, b = new Camera { Host = "198.18.0.12" };
            cfg.Cameras.AddRange(new[] { a, b });
            var group = new UserGroup { Id = "door", Name = "Door", AllCameras = false, CameraIds = { a.Id }, Rights = { "Live" } };
            cfg.Settings.Groups.Add(group);
            var u = new UserAccount { Name = "bob", GroupId = group.Id };
            Users.SetPassword(u, "pw");
            cfg.Settings.Users.Add(u);
            cfg.Settings.UsersEnabled = true;
            // seen shows a, so it is visible even though b is not; hidden has only b and an empty
            // cell, and an empty cell is no camera.
            NavNode seen = new NavNode { Kind = NavKind.Layout, CameraIds = { b.Id, a.Id } }, hidden = new NavNode { Kind = NavKind.Layout, CameraIds = { b.Id, "" } };
            // A folder is visible when any layout under it is.
            NavNode folderSeen = new NavNode { Kind = NavKind.Folder, Children = { hidden, seen } }, folderHidden = new NavNode { Kind = NavKind.Folder, Children = { new NavNode { Kind = NavKind.Layout, CameraIds = { b.Id } } } };
            cfg.Layouts.AddRange(new[] { folderSeen, folderHidden });
            Assert.Equal("", Users.LogIn("bob", "pw"));
            try
            {
                Assert.True(Users.CanSeeLayout(seen.Id));
                Assert.False(Users.CanSeeLayout(hidden.Id));
                Assert.True(Users.CanSeeLayout(folderSeen.Id));
                Assert.False(Users.CanSeeLayout(folderHidden.Id));
            }
            finally { Users.LogOff("test"); cfg.Settings.UsersEnabled = false; }
        }
    }
}
