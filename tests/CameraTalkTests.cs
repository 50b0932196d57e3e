using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using MxScout.Core;
using MxScout.UI;
using Xunit;

namespace MxScout.Tests
{
    /// <summary>The camera menu's back ends through CameraApi against the stand-in camera: actions
    /// (J24), settings (J22), vPTZ (J15), soft buttons (J16) and the log pages (J25).</summary>
    public class CameraTalkTests
    {
        /// <summary>
        /// Path of the temporary HOME, kept so the support report can be written inside it.
        /// </summary>
        readonly string _home;

        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own fresh HOME and
        /// password store.
        /// </summary>
        public CameraTalkTests()
        {
            // settings, presets and the password store (Secrets) live under a temporary HOME
            _home = TempHome.Fresh("talk");
        }

        static Camera Cam(StandIn s, string user = "admin", string pw = "meinsm")
            => new Camera { Name = "Cam", Host = s.Ip, Port = s.Port, User = user, PasswordProtected = Secrets.Protect(pw) };

        /// <summary>
        /// Reads the whole section from the camera again on every call, so the result shows what
        /// the camera holds now, not a locally edited ConfigParam; Single throws if the name is
        /// missing or occurs twice.
        /// </summary>
        static ConfigParam Param(Camera cam, string section, string name)
            => CameraConfig.ReadSection(cam, section, out _).Params.Single(p => p.Name == name);

        [Fact]  // J24
        public void Actions_RunAndSupportReport()
        {
            using (var s = StandIn.Start("198.18.0.13"))
            {
                var cam = Cam(s);
                var user = Cam(s, "user", "user");
                // Skips null menu entries; First throws if the action is not in the menu, so a
                // removed menu item fails the test.
                CameraAction Menu(string action) => CameraActions.Menu.First(a => a != null && a.Action == action);

                Assert.Equal((true, "OK: LEDs on for 10 s"), CameraActions.Run(cam, Menu("ledson")));
                var temp = CameraActions.Run(cam, Menu("gettemp"));
                Assert.True(temp.Item1);
                Assert.Matches(@"temperature: \d+\.\d C", temp.Item2);
                // An action that is in no menu is still sent, and the camera's ERR answer comes
                // back as a failure.
                var unknown = CameraActions.Run(cam, new CameraAction { Action = "nosuchaction" });
                Assert.False(unknown.Item1);
                Assert.StartsWith("ERR", unknown.Item2);
                Assert.True(CameraActions.Run(cam, Menu("errorack")).Item1);
                // The same action that worked with admin is refused for the user login.
                var refused = CameraActions.Run(user, Menu("errorack"));
                Assert.False(refused.Item1);
                Assert.Contains("needs an admin login", refused.Item2);

                // A null return means the report was written; otherwise the return is the error
                // text.
                string file = Path.Combine(_home, "report.dmp");
                Assert.Null(CameraActions.DownloadSupportReport(cam, file));
                Assert.True(new FileInfo(file).Length > 0);
                Assert.Contains("needs an admin login", CameraActions.DownloadSupportReport(user, file));
            }
        }

        [Fact]  // J22's back end: sections, a section's values/specs/labels, apply, store, download, restore
        public void Settings_ReadApplyStoreDownloadRestore()
        {
            using (var s = StandIn.Start("198.18.0.13"))
            {
                var cam = Cam(s);
                Assert.Contains("eventcontrol", CameraConfig.ListSections(cam, out string err));
                Assert.Equal("", err);
                var sec = CameraConfig.ReadSection(cam, "eventcontrol", out err);
                var arming = sec.Params.Single(p => p.Name == "arming");
                Assert.Equal(("enable", ParamKind.Choice, "Arming"), (arming.Value, arming.Kind, arming.Label));
                Assert.Equal(new[] { "enable", "disable" }, arming.Choices);
                Assert.Equal("Disabled", arming.LabelFor("disable"));
                var timer = sec.Params.Single(p => p.Name == "event_timer");
                // Min and Max are compared as long values, hence 0L and 3600L.
                Assert.Equal((ParamKind.Range, 0L, 3600L, "30"), (timer.Kind, timer.Min, timer.Max, timer.Value));

                // one value the camera takes, one its spec refuses: the ERR line and the read-back both say so
                arming.NewValue = "disable";
                // 9999 is above the spec's maximum of 3600, so the camera refuses it.
                timer.NewValue = "9999";
                // Arming is taken and adds no entry, so both problems belong to the refused timer.
                var problems = CameraConfig.Apply(cam, "eventcontrol", new List<ConfigParam> { arming, timer });
                Assert.Equal(2, problems.Count);
                Assert.StartsWith("ERR", problems[0]);
                Assert.Contains("kept \"30\"", problems[1]);
                // Arming changed even though another value in the same Apply failed.
                Assert.Equal("disable", Param(cam, "eventcontrol", "arming").Value);

                // a changed network section needs a restart once stored
                var gw = Param(cam, "ethernet", "gateway");
                gw.NewValue = "198.18.0.254";
                Assert.Empty(CameraConfig.Apply(cam, "ethernet", new List<ConfigParam> { gw }));
                // An empty return means the values were stored; the out list names the sections
                // that need a restart.
                Assert.Equal("", CameraConfig.StorePermanently(cam, out var reboot));
                Assert.Equal(new[] { "ethernet" }, reboot);

                // The downloaded text keeps only the SECTION lines and their values, without the
                // exec echo or OK lines.
                var cfg = CameraConfig.DownloadConfig(cam, out err);
                Assert.StartsWith("SECTION ", cfg);
                Assert.Contains("gateway=198.18.0.254\r\n", cfg);
                Assert.DoesNotContain("#exec", cfg);
                Assert.DoesNotContain("\r\nOK\r\n", cfg);

                // Restoring the text with arming flipped back reports, through rb, that a reboot
                // is needed.
                Assert.Equal("", CameraConfig.RestoreConfig(cam, cfg.Replace("arming=disable", "arming=enable"), out bool rb));
                Assert.True(rb);
                Assert.Equal("enable", Param(cam, "eventcontrol", "arming").Value);
                // A value outside the choices makes the whole restore fail with an "ERROR:"
                // prefix.
                Assert.StartsWith("ERROR:", CameraConfig.RestoreConfig(cam, cfg.Replace("arming=disable", "arming=maybe"), out rb));
                Assert.Null(CameraConfig.DownloadConfig(Cam(s, "user", "user"), out err));
                Assert.Contains("admin user is needed", err);
            }
        }

        [Fact]  // J15: zoom step, centre on a point, preset saved, Home, preset gone to
        public void Ptz_ZoomCenterPresetHome()
        {
            using (var s = StandIn.Start("198.18.0.14"))
            {
                var cam = Cam(s);
                // Starting from Home's 1000, a step of 2 sends zoomrel=250, so the first value
                // Query returns is 1250.
                Assert.Equal("", Ptz.ZoomStep(cam, true, 2));           // zoomrel=250
                Assert.Equal(new[] { 1250, 0, 0 }, Ptz.Query(cam, out string err));
                // x 960 lies right of the middle 640 of a 1280-wide picture and y 480 is exactly
                // the middle of 960, so only the second value becomes non-zero.
                Assert.Equal("", Ptz.CenterOn(cam, 960, 480));          // right of the middle of 1280x960
                var at = Ptz.Query(cam, out err);
                Assert.True(at[1] > 0 && at[2] == 0, string.Join(",", at));
                Ptz.Save(cam, new Ptz.Preset { Number = 1, A = at[0], B = at[1], C = at[2] });
                Assert.Equal("", Ptz.Home(cam));
                // Home puts the three values back to 1000, 0, 0.
                Assert.Equal(new[] { 1000, 0, 0 }, Ptz.Query(cam, out err));
                var p = Ptz.Find(cam, 1, "camera");
                // Going to the saved preset must bring back exactly the position read before Home.
                Assert.Equal("", Ptz.GoTo(cam, (int)p.A, (int)p.B, (int)p.C));
                Assert.Equal(at, Ptz.Query(cam, out err));

                // Send returns the ERR text even though the HTTP status was 200.
                Assert.StartsWith("ERR", Ptz.Send(cam, "bogus=1"));      // a 200 answer with an ERR line
                // A wrong password gives a readable refusal instead of an HTTP status.
                Assert.Contains("isn't allowed to use PTZ", Ptz.ZoomStep(Cam(s, "admin", "wrong"), true, 1));

                WindowTests.OnUi(() =>
                {
                    var f = new Form { ClientSize = new Size(420, 700) };
                    var tile = new CameraTile { Bounds = new Rectangle(0, 0, 400, 320) };
                    var ptz = new PtzPanel(new ToolTip(), () => tile);
                    f.Controls.Add(tile); f.Controls.Add(ptz);
                    f.Show();
                    tile.UpdateProfile(1);
                    tile.SetCamera(cam, ViewMode.Live);
                    // WaitFor fails the test with "a picture" if no picture time is ever set.
                    WindowTests.WaitFor(() => tile.PictureTime > DateTime.MinValue, 20, "a picture");
                    // In MxScout zoom on a picture that is no longer refreshed: the middle of the
                    // tile is the middle of the zoomed view
                    tile.StopSources();
                    tile.SetDigitalZoom(2, 0.25f, 0.25f);
                    // The tile is 320 high with the name bar on top, so the picture's middle row
                    // is NameBarHeight + (320 - NameBarHeight) / 2 = 160 + NameBarHeight / 2;
                    // .Value throws if the point falls outside the picture.
                    var mid = tile.PicturePoint(new Point(200, 160 + CameraTile.NameBarHeight / 2)).Value;
                    Assert.InRange(mid.X, 0.24f, 0.26f);
                    Assert.InRange(mid.Y, 0.24f, 0.26f);

                    // a camera preset saved while the camera is slow to say where it looks, and the
                    // window closed meanwhile: its late answer is dropped
                    var slow = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                    slow.Start();
                    // Port 0 on the listener lets the system pick a free port, which is read back
                    // here.
                    var away = new Camera { Name = "Slow", Host = "127.0.0.1", Port = ((System.Net.IPEndPoint)slow.LocalEndpoint).Port, User = "admin", PasswordProtected = Secrets.Protect("meinsm") };
                    tile.SetCamera(away, ViewMode.Live);
                    ConfigStore.Config.Settings.PtzMode = "";             // camera vPTZ, whatever a window of an earlier test chose
                    ptz.Bind(tile);
                    Exception lost = null;
                    // Only exceptions whose text names PtzPanel are kept; such an exception would
                    // come from the late answer reaching the closed panel.
                    UnhandledExceptionEventHandler seen = (o, e) => { if (e.ExceptionObject.ToString().Contains(nameof(PtzPanel))) lost = (Exception)e.ExceptionObject; };
                    AppDomain.CurrentDomain.UnhandledException += seen;
                    WindowTests.Call(ptz, "SavePreset", 1);
                    // The panel shows that it is waiting for the camera's position before the
                    // window is closed.
                    Assert.Contains(WindowTests.All(ptz).OfType<Label>(), l => l.Text.StartsWith("Asking the camera"));
                    f.Close(); f.Dispose();
                    slow.Stop();                                           // the query now fails at once
                    // The two seconds give the failed query time to come back to the disposed
                    // panel.
                    System.Threading.Thread.Sleep(2000);
                    AppDomain.CurrentDomain.UnhandledException -= seen;
                    Assert.Null(lost);
                    // The dropped answer must not leave a preset stored for the slow camera.
                    Assert.Null(Ptz.Find(away, 1, "camera"));
                });
            }
        }

        [Fact]  // J16: rcontrol, set, path and url buttons, and the camera's own buttons
        public void SoftButtons_RunEachKind_AndCameraOwnButtons()
        {
            using (var s = StandIn.Start("198.18.0.14"))
            {
                var cam = Cam(s);
                // Only Command is set, so each button's behaviour comes from its prefix:
                // rcontrol:, set:, path: or url:.
                SoftButton B(string command) => new SoftButton { Command = command };

                Assert.Equal((true, "OK: LEDs on for 5 s"), SoftButtons.Run(cam, B("rcontrol:action=ledson time=5")));
                // an admin action named under /control/ is tried again under /admin/
                Assert.Equal((true, "OK: error acknowledged"), SoftButtons.Run(cam, B("rcontrol:action=errorack")));
                Assert.True(SoftButtons.Run(cam, B("set:section=eventcontrol arming=disable")).Ok);
                Assert.Equal("disable", Param(cam, "eventcontrol", "arming").Value);
                // "maybe" is not one of the arming choices, so the set button fails.
                Assert.False(SoftButtons.Run(cam, B("set:section=eventcontrol arming=maybe")).Ok);
                // path: buttons use the camera's login and report the page's text.
                Assert.Equal((true, "Model: MX-StandIn"), SoftButtons.Run(cam, B("path:/control/camerainfo")));
                // url: buttons carry no login: through the camera's relay they get the page, straight at the camera a 401
                Assert.Equal((true, "Model: MX-StandIn"), SoftButtons.Run(cam, B("url:" + CameraProxy.UrlFor(cam, "/control/camerainfo"))));
                // WebUrl points straight at the camera with no login, so the answer is a 401.
                Assert.Equal((false, "The device answered 401"), SoftButtons.Run(cam, B("url:" + cam.WebUrl("/control/camerainfo"))));

                // FromConfig reads the camera's own buttons from the downloaded configuration, in
                // the order the camera lists them.
                var own = SoftButtons.FromConfig(CameraConfig.DownloadConfig(cam, out _));
                Assert.Equal(new[] { "rcontrol:action=ledson time=5", "set:section=eventcontrol arming=enable", "rcontrol:action=trigger event=SB" },
                             own.Select(b => b.Command));
                // The second own button sets arming back to enable after the earlier disable.
                Assert.True(SoftButtons.Run(cam, own[1]).Ok);
                Assert.Equal("enable", Param(cam, "eventcontrol", "arming").Value);
            }
        }

        [Fact]  // J25: each log tab finds its page as CameraLogsForm.Discover does; the system messages parse
        public void Logs_PagesFound_SystemMessagesParsed()
        {
            using (var s = StandIn.Start("198.18.0.13"))
            {
                // For each log page, Item2 holds the candidate paths; the first one that answers
                // OK with non-image content is kept, or null if none does.
                var found = CameraLogsForm.Pages.Select(p => p.Item2.FirstOrDefault(path =>
                {
                    var r = CameraApi.Get(s.Ip, s.Port, path, "admin", "meinsm", 6000, 65536);
                    return r.Ok && !r.ContentType.StartsWith("image");
                })).ToList();
                Assert.DoesNotContain(null, found);

                // The longer timeout and the 4 MiB limit fetch the whole log page rather than a
                // cut-off part.
                var page = CameraApi.Get(s.Ip, s.Port, found[0], "admin", "meinsm", 15000, 4 * 1024 * 1024);
                // The body is decoded as ISO-8859-1 and stripped of HTML before parsing; the first
                // message is expected to be the boot entry.
                var msgs = SystemMessages.Parse(CameraApi.HtmlToText(Encoding.GetEncoding("ISO-8859-1").GetString(page.Body)));
                var boot = msgs.First();
                Assert.Equal(("BOOT", MsgLevel.Ok), (boot.Service, boot.Level));
                Assert.StartsWith("boot[", boot.Process);
                Assert.StartsWith("camera started", boot.Text);
                // The same log page refuses the non-admin login with a 401.
                Assert.Equal(401, CameraApi.Get(s.Ip, s.Port, found[0], "user", "user", 6000, 65536).Status);
            }
        }
    }
}
