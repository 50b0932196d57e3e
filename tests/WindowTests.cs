/*
 * Runs the main window, its dialogs and its camera jobs from xUnit tests, driving menus, buttons
 * and dialogs the way a user does. Every test body goes through OnUi, which queues it onto one
 * shared background STA thread and blocks the test thread until it finishes; afterwards every open
 * form is closed and messages are pumped, so each test starts with no windows. A dialog opened by
 * a later click is answered by Reply, whose WinForms timer polls the open forms from inside the
 * dialog's own message loop. OpenMain rebuilds the settings folder and opens MainForm on it, and
 * RunJob hosts a camera job under an opener window and reads back its step marks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;
using MxScout.UI;
using Xunit;

namespace MxScout.Tests
{
    /// <summary>The window's jobs, driven the way a user drives them (menus, dialogs), on one UI thread.</summary>
    public class WindowTests
    {
        // ---- the UI thread: WinForms wants one STA thread; each test body runs on it and pumps
        // messages while it waits, so modal dialogs and worker callbacks both get through ----
        static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        /// <summary>
        /// Being static, this runs once, so every test in the class shares this one consumer thread
        /// and its bodies run strictly one after another; IsBackground lets the process exit while
        /// the thread still waits on the queue.
        /// </summary>
        static WindowTests()
        {
            // GetConsumingEnumerable blocks until an action arrives, and the wrapper OnUi queues
            // catches the body's exceptions, so a failing test does not end this loop.
            var t = new Thread(() => { foreach (var a in Queue.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "test UI" };
            // The apartment state must be set before Start; WinForms controls and modal dialogs
            // need an STA thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Queues body onto the UI thread and waits for it, then rethrows any captured exception on
        /// the calling thread with the original kept as the inner exception, so xUnit reports the
        /// failure.
        /// </summary>
        internal static void OnUi(Action body)
        {
            // Written on the UI thread and read here only after done.Wait returns, and the event
            // orders the write before the read.
            Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                Queue.Add(() =>
                {
                    // The form list is copied first because closing a form changes
                    // Application.OpenForms; the 200 ms pump lets close handlers and queued
                    // messages run before the waiting test is released.
                    try { body(); } catch (Exception e) { err = e; }
                    finally { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) try { f.Close(); f.Dispose(); } catch { } Pump(200); done.Set(); }
                });
                // If a body never returns, for example a modal dialog nobody answers, the test
                // fails after four minutes; that body still holds the UI thread, so later tests
                // queue behind it.
                Assert.True(done.Wait(TimeSpan.FromMinutes(4)), "the UI thread hung");
            }
            if (err != null) throw new Exception("on the UI thread: " + err.Message, err);
        }

        /// <summary>
        /// Spins the message loop for about ms milliseconds, measured by wall clock, with 15 ms
        /// sleeps so the loop doesn't burn a core.
        /// </summary>
        static void Pump(int ms) { var end = DateTime.Now.AddMilliseconds(ms); while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(15); } }

        /// <summary>
        /// Polls cond while pumping messages, so results that workers post back to this UI thread
        /// can arrive; it must be called on the UI thread, because DoEvents only serves the calling
        /// thread's queue.
        /// </summary>
        internal static void WaitFor(Func<bool> cond, int seconds, string what)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!cond()) { Assert.True(DateTime.Now < end, "timed out waiting for " + what); Application.DoEvents(); Thread.Sleep(20); }
        }

        /// <summary>Answers the next window that handle accepts (a dialog or message box) once it shows.</summary>
        internal static void Reply(Func<Form, bool> handle)
        {
            // A WinForms timer ticks through the message loop, so it fires inside the nested loop
            // of ShowDialog as well as during Pump and WaitFor; Reply must therefore be set up
            // before the call that opens the dialog, because that call blocks. The timer keeps
            // ticking every 100 ms until handle returns true for some visible form, so a handle
            // that always returns false keeps answering.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The list is copied because handle may close a form while it is being enumerated.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Visible && handle(f)) { timer.Stop(); timer.Dispose(); return; }
            };
            timer.Start();
        }

        /// <summary>
        /// Depth first, each control followed by all its descendants, so First() calls elsewhere
        /// pick the earliest control in this order, such as the first TextBox.
        /// </summary>
        internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        internal static bool Click(Form f, string text)
        {
            // Mnemonic ampersands are stripped, so a button labelled "&OK" matches "OK"; a missing
            // button gives false, which makes a Reply handler's && chain fail and its timer keep
            // polling.
            var b = All(f).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == text);
            b?.PerformClick();
            return b != null;
        }

        static ToolStripMenuItem Menu(Form f, params string[] path)
        {
            // Only a MainForm has this menu strip; the cast throws for any other form.
            ToolStripItemCollection items = ((MainForm)f).MainMenuStrip.Items;
            ToolStripMenuItem m = null;
            // Each step descends into the drop-down of the item found; First throws when a step's
            // text is missing, so a renamed menu fails the test at once.
            foreach (var p in path) { m = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == p); items = m.DropDownItems; }
            return m;
        }

        /// <summary>
        /// Reaches private handlers and builders by reflection; a missing name makes GetMethod
        /// return null and Invoke fail, and exceptions thrown inside arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        internal static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);

        /// <summary>A settings file with the given cameras in one layout, then the main window on it.</summary>
        static MainForm OpenMain(out NavNode layout, params StandIn[] cams)
        {
            // Removing the whole settings folder and loading again means each test begins from a
            // fresh configuration.
            if (Directory.Exists(ConfigStore.Folder)) Directory.Delete(ConfigStore.Folder, true);
            ConfigStore.Load();
            var cfg = ConfigStore.Config;
            // These flags are set before the settings are saved, so the window reads them when it
            // starts.
            cfg.FirstRunDone = true; cfg.LastVersionSeen = "1.17.0"; cfg.Settings.AutoUpdate = false;
            layout = new NavNode { Name = "Front", Kind = NavKind.Layout };
            foreach (var c in cams)
            {
                // Each StandIn becomes a camera with its host, port and MAC, the admin user and a
                // protected password; its id goes into the layout in argument order.
                var cam = new Camera { Name = "Cam " + c.Ip, Host = c.Ip, Port = c.Port, User = "admin", PasswordProtected = Secrets.Protect("meinsm"), Mac = c.Mac };
                cfg.Cameras.Add(cam); layout.CameraIds.Add(cam.Id);
            }
            cfg.Layouts.Add(layout);
            // The layout is saved as the last one so the window opens on it.
            cfg.LastLayoutId = layout.Id;
            ConfigStore.SaveNow();
            // After saving and reloading, the layout is fetched again by id from the reloaded
            // configuration, so the caller holds the same object the window will show; the
            // Assert.Same checks depend on this.
            ConfigStore.Load();
            layout = ConfigStore.Config.FindNode(layout.Id);
            var f = new MainForm();
            f.Show();
            // Half a second of pumping lets the window lay out and start its cameras before the
            // test looks.
            Pump(500);
            return f;
        }

        /// <summary>
        /// Single fails the test unless the window holds exactly one grid.
        /// </summary>
        static CameraGrid GridOf(Form f) => All(f).OfType<CameraGrid>().Single();
        /// <summary>
        /// Item texts are joined with " | ", which the update test splits on '|' to pick out one
        /// item.
        /// </summary>
        static string Status(Form f) => string.Join(" | ", All(f).OfType<StatusStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).Select(i => i.Text));

        [Fact]   // J1: the main window opens on the last layout with the cameras running, and closing saves its place
        public void MainWindowOpensOnTheLastLayoutAndSavesItsPlaceOnClose()
        {
            using (var a = StandIn.Start("198.18.0.11", name: "Cam1"))
            using (var b = StandIn.Start("198.18.0.12", name: "Cam2"))
                OnUi(() =>
                {
                    var f = OpenMain(out var layout, a, b);
                    var grid = GridOf(f);
                    Assert.Same(layout, grid.Layout);
                    // Both cameras in the layout must have a tile.
                    Assert.Equal(2, grid.Tiles.Count(t => t.Camera != null));
                    Assert.Contains("Front", f.Text);
                    // The state is set to Normal first, so the bounds set next are the ones the
                    // window keeps.
                    f.WindowState = FormWindowState.Normal;
                    f.Bounds = new System.Drawing.Rectangle(37, 41, 1000, 700);
                    Pump(200);
                    f.Close();
                    Pump(200);
                    Assert.True(f.IsDisposed || !f.Visible);
                    // Reloading from disk shows that closing the window wrote the placement and
                    // the layout id.
                    ConfigStore.Load();
                    // The saved placement begins with left, top, width and height, 37, 41, 1000
                    // and 700 from the bounds above, followed by further fields.
                    Assert.StartsWith("37,41,1000,700,", ConfigStore.Config.WindowPlacement);
                    Assert.Equal(layout.Id, ConfigStore.Config.LastLayoutId);
                });
        }

        [Fact]   // J13: folder and layout made from the Layout menu, a camera added, a fixed grid, rename, duplicate, delete
        public void LayoutsAreMadeFilledShapedRenamedDuplicatedAndDeleted()
        {
            using (var a = StandIn.Start("198.18.0.11", name: "Cam1"))
                OnUi(() =>
                {
                    var f = OpenMain(out var front, a);
                    var cfg = ConfigStore.Config;
                    var grid = GridOf(f);
                    var tree = All(f).OfType<TreeView>().First();

                    // The assignment sits inside the && chain only to fill the name box; comparing
                    // it with null is always true, so the result depends on the dialog's type and
                    // title and on the OK click.
                    Reply(d => d is NewLayoutDialog && d.Text == "New Folder" && (All(d).OfType<TextBox>().First().Text = "Site") != null && Click(d, "OK"));
                    Menu(f, "Layout", "New Folder...").PerformClick();
                    // Single also checks that exactly one folder exists after the first dialog.
                    var site = cfg.Layouts.Single(n => n.IsFolder);
                    Assert.Equal("Site", site.Name);

                    Reply(d =>
                    {
                        if (!(d is NewLayoutDialog) || d.Text != "New Layout") return false;
                        All(d).OfType<TextBox>().First().Text = "Yard";
                        All(d).OfType<ComboBox>().First().SelectedIndex = 1;      // into "Site"
                        return Click(d, "OK");
                    });
                    Menu(f, "Layout", "New Layout...").PerformClick();
                    var yard = site.Children.Single();
                    Assert.Equal("Yard", yard.Name);
                    // The new layout is expected to be the one the grid now shows.
                    Assert.Same(yard, grid.Layout);

                    Assert.True(grid.AddCamera(cfg.Cameras[0].Id));
                    Assert.Equal(new[] { cfg.Cameras[0].Id }, yard.CameraIds);
                    // a flow layout whose list still starts with a deleted camera's id: removing the
                    // second tile removes that tile's camera
                    var later = new Camera { Name = "Later", Host = "198.18.0.19" };
                    cfg.Cameras.Add(later);
                    yard.CameraIds.Insert(0, "deleted");
                    Assert.True(grid.AddCamera(later.Id));
                    // Trace: the list starts as [cam0], becomes ["deleted", cam0] after the insert
                    // and ["deleted", cam0, later] after AddCamera, while the tiles show only cam0
                    // and later. Removing later's tile must remove later, not list entry 1, which
                    // is cam0, leaving ["deleted", cam0].
                    grid.RemoveTileCamera(grid.Tiles.Single(t => t.Camera == later));
                    Assert.Equal(new[] { "deleted", cfg.Cameras[0].Id }, yard.CameraIds);
                    // Both lists are put back so the duplicate below copies only the first camera.
                    yard.CameraIds.RemoveAt(0); cfg.Cameras.Remove(later);
                    int room = 0;   // width to spare past the prompt: under Mono this dialog of Wide rows once opened 24 px wide
                    Reply(d =>
                    {
                        if (!(d is InputDialog) || d.Text != "Custom Grid") return false;
                        // The dialog's client width minus the prompt label's preferred width; it
                        // must come out positive.
                        room = d.ClientSize.Width - All(d).OfType<Label>().First().PreferredWidth;
                        All(d).OfType<TextBox>().First().Text = "3x2";
                        return Click(d, "OK");
                    });
                    Menu(f, "Layout", "Grid", "Custom...").PerformClick();
                    Assert.True(room > 0, "Custom Grid opened narrower than its prompt");
                    Assert.Equal((GridMode.Fixed, 3, 2), (yard.Grid, yard.Columns, yard.Rows));
                    Menu(f, "Layout", "Grid", "2 x 2").PerformClick();
                    Assert.Equal((GridMode.Fixed, 2, 2), (yard.Grid, yard.Columns, yard.Rows));
                    // A fixed 2 x 2 grid always has four tiles, even with one camera in the
                    // layout.
                    Assert.Equal(4, grid.Tiles.Count);
                    Assert.Contains("2 x 2 grid", f.Text);

                    // Searches only top-level nodes and their direct children, which is deep
                    // enough for a folder holding one layout.
                    TreeNode Node(NavNode n) => All(f).OfType<TreeView>().First().Nodes.Cast<TreeNode>()
                        .SelectMany(x => new[] { x }.Concat(x.Nodes.Cast<TreeNode>())).First(x => x.Tag == n);
                    // The label is given with spaces on both sides to check that the saved name is
                    // trimmed.
                    Call(f, "Tree_AfterLabelEdit", tree, new NodeLabelEditEventArgs(Node(yard), " Back Yard "));
                    Assert.Equal("Back Yard", yard.Name);

                    // BuildTreeMenu returns the context menu a node would show, so its items can
                    // be clicked without opening it.
                    var menu = (ContextMenuStrip)Call(f, "BuildTreeMenu", Node(yard));
                    menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Duplicate Layout").PerformClick();
                    // The copy goes straight after the original, inside the same folder.
                    Assert.Equal(new[] { "Back Yard", "Back Yard (copy)" }, site.Children.Select(n => n.Name));
                    var copy = site.Children[1];
                    Assert.NotEqual(yard.Id, copy.Id);
                    Assert.Equal(yard.CameraIds, copy.CameraIds);
                    // Equal ids but a separate list, so editing one layout's cameras leaves the
                    // other's alone.
                    Assert.NotSame(yard.CameraIds, copy.CameraIds);
                    Assert.Equal((GridMode.Fixed, 2, 2), (copy.Grid, copy.Columns, copy.Rows));

                    // With the folder selected, Delete removes the folder together with both
                    // layouts in it.
                    tree.SelectedNode = Node(site);
                    var told = grid.ActiveTile;
                    Assert.NotNull(told);
                    // The handler records the tile each ActiveChanged reports, so told ends null
                    // only if the grid reported losing its active tile.
                    grid.ActiveChanged += t => told = t;
                    // Confirms the delete question with Yes once it shows.
                    Reply(d => d.Text == "Delete" && Click(d, "Yes"));
                    Menu(f, "Layout", "Delete").PerformClick();
                    Pump(100);
                    // Only the layout OpenMain made is left.
                    Assert.Equal(new[] { front }, cfg.Layouts);
                    Assert.Null(grid.Layout);
                    Assert.Null(told);              // the grid's listeners heard that its active tile went
                });
        }

        static Camera CamOf(StandIn s) => new Camera { Name = "Cam", Host = s.Ip, Port = s.Port, User = "admin", PasswordProtected = Secrets.Protect("meinsm"), Mac = s.Mac };
        static string Quality(Camera cam) => CameraConfig.ReadSection(cam, "jpeg", out _).Params.First(p => p.Name == "quality").Value;
        static void SetQuality(Camera cam, string v) =>
            Assert.True(CameraApi.Get(cam.Host, cam.Port, "/control/control?set&section=jpeg&quality=" + v, "admin", "meinsm", 10000, 65536).Ok);

        /// <summary>Runs a camera job from an opener window and waits for done; returns done's answer
        /// and the marks of the steps shown.</summary>
        static (bool ok, string marks) RunJob(Action<Form, Action<bool>> job)
        {
            // The job is given this opener window as owner, and the progress window must come up
            // owned by it.
            var owner = new Form { Text = "opener" };
            owner.Show();
            bool? result = null;
            // The done callback only records the answer; WaitFor then pumps up to 90 seconds until
            // it comes.
            job(owner, ok => result = ok);
            WaitFor(() => result.HasValue, 90, "the job to call done");
            Pump(300);
            // Exactly one progress window must be open after the job.
            var sp = Application.OpenForms.OfType<StageProgress>().Single();
            Assert.Same(owner, sp.Owner);
            // Picks the labels whose text is one of these five single characters, in control-tree
            // order, one per step; for example "✔✔–✔✔" for five steps.
            var marks = string.Concat(All(sp).OfType<Label>().Select(l => l.Text).Where(t => t.Length == 1 && "○▶✔✖–".Contains(t)));
            sp.Close(); owner.Close();
            return (result.Value, marks);
        }

        [Fact]   // J22/J24: store and restart keeps a setting; a plain restart loses it; a busy camera is left alone
        public void StoreAndRestartStoresRestartsAndWaitsForTheCamera()
        {
            // Camera jobs keep backups under the settings folder, so it is cleared first to make
            // History and Versions start empty.
            if (Directory.Exists(ConfigStore.Folder)) Directory.Delete(ConfigStore.Folder, true);
            ConfigStore.Load();
            using (var s = StandIn.Start("198.18.0.13", name: "Cam3"))
                OnUi(() =>
                {
                    var cam = CamOf(s);
                    // Set directly through the camera's HTTP control path, not through the window.
                    SetQuality(cam, "77");
                    // The first flag is the store choice: this run stores and restarts, and every
                    // step shows ✔.
                    var r = RunJob((o, done) => CameraJobs.StoreAndRestart(o, cam, true, true, done));
                    Assert.Equal((true, "✔✔✔✔✔"), r);
                    Assert.Equal("77", Quality(cam));                     // answers again, with the stored value
                    Assert.NotEmpty(ConfigRepo.History(cam));             // the backup before

                    SetQuality(cam, "55");
                    ChangeGuard.NoteOwnChange(ChangeGuard.KeyOf(cam));    // as MxScout's own, so the guard doesn't ask about it
                    r = RunJob((o, done) => CameraJobs.StoreAndRestart(o, cam, false, true, done));
                    // With store false the third step shows – and the camera comes back with the
                    // old value 77.
                    Assert.Equal((true, "✔✔–✔✔"), r);
                    Assert.Equal("77", Quality(cam));                     // not stored: gone with the restart

                    // While this guard is held the camera counts as busy; the job stops at its
                    // first step with ✖ and leaves the rest at ○, and the "Not now" message is
                    // answered with OK.
                    using (ChangeGuard.Begin(ChangeGuard.KeyOf(cam), "a test", out _))
                    {
                        Reply(d => d.Text.StartsWith("Not now") && Click(d, "OK"));
                        r = RunJob((o, done) => CameraJobs.StoreAndRestart(o, cam, true, false, done));
                    }
                    Assert.Equal((false, "✖○○○○"), r);
                });
        }

        [Fact]   // J22/J23: a saved configuration goes back into the camera and it restarts; a wrong file changes nothing
        public void RestoreWritesTheConfigurationRestartsAndRefusesAWrongFile()
        {
            if (Directory.Exists(ConfigStore.Folder)) Directory.Delete(ConfigStore.Folder, true);
            ConfigStore.Load();
            using (var s = StandIn.Start("198.18.0.14", name: "Cam4"))
                OnUi(() =>
                {
                    var cam = CamOf(s);
                    // Reads the camera's whole configuration as text, expected to hold the quality
                    // line set to 60.
                    string cfg = CameraConfig.DownloadConfig(cam, out string err);
                    Assert.NotNull(cfg);
                    Assert.Contains("quality=60", cfg);
                    // The downloaded text with quality changed from 60 to 42 is written back; all
                    // six steps succeed and the camera then reports 42.
                    var r = RunJob((o, done) => CameraJobs.Restore(o, cam, cfg.Replace("quality=60", "quality=42"), "a test file", done));
                    Assert.Equal((true, "✔✔✔✔✔✔"), r);
                    Assert.Equal("42", Quality(cam));
                    // The newest version recorded after the restore carries this reason.
                    Assert.Equal("after restoring a test file", ConfigRepo.Versions(cam)[0].Reason);   // a version after it

                    r = RunJob((o, done) => CameraJobs.Restore(o, cam, "just some text", "a wrong file", done));
                    // Plain text fails at the third step, the remaining three stay at ○, and the
                    // camera keeps 42.
                    Assert.Equal((false, "✔✔✖○○○"), r);
                    Assert.Equal("42", Quality(cam));

                    // the history window closed while it still reads the camera to compare with now
                    Exception lost = null;
                    // Exceptions nobody handles on any thread are recorded here for the assertion
                    // below, and the handler is removed afterwards.
                    UnhandledExceptionEventHandler note = (o, e) => lost = (Exception)e.ExceptionObject;
                    AppDomain.CurrentDomain.UnhandledException += note;
                    var h = new ConfigHistoryForm(new ToolTip(), cam);
                    h.Show();
                    // Ticking the single checkbox starts the read that compares the stored
                    // configuration with the camera.
                    All(h).OfType<CheckBox>().Single().Checked = true;
                    h.Close();
                    Thread.Sleep(1500);             // the answer comes back to the closed window
                    AppDomain.CurrentDomain.UnhandledException -= note;
                    Assert.Null(lost);
                });
        }

        [Fact]   // J22: Camera Settings keeps the edits the user keeps, asking once; a section picked during an apply waits for it
        public void SettingsSectionsKeepEditsAndWaitForAnApply()
        {
            if (Directory.Exists(ConfigStore.Folder)) Directory.Delete(ConfigStore.Folder, true);
            ConfigStore.Load();
            using (var s = StandIn.Start("198.18.0.18", name: "Cam8"))
                OnUi(() =>
                {
                    // Opened on the camera, the form lists sections on the left and loads the
                    // selected one into a table.
                    var f = new CameraSettingsForm(new ToolTip(), CamOf(s));
                    f.Show();
                    var sections = All(f).OfType<ListBox>().Single();
                    Func<string, bool> says = t => All(f).OfType<Label>().Any(l => l.Text.StartsWith(t));
                    // The label counts the settings of the loaded section; the first section is
                    // expected to be "ethernet" with four.
                    WaitFor(() => says("4 settings in \"ethernet\""), 30, "the first section");
                    sections.SelectedIndex = 1;
                    WaitFor(() => says("1 settings in \"general\""), 30, "the general section");
                    // The box is looked up again on each call, so it finds whatever text box the
                    // table holds at that moment.
                    TextBox name() => All(f).OfType<TableLayoutPanel>().Single().Controls.OfType<TextBox>().Single();
                    name().Text = "Renamed";

                    // No to throwing the edit away; Yes to any question after it, until asked is -1
                    int asked = 0;
                    // && binds tighter than ||: once asked is below zero any visible form stops
                    // the timer; otherwise a "Camera Settings" question gets No the first time and
                    // Yes after, and the trailing && false keeps the handler returning false, so
                    // the timer stays on to answer every later question.
                    Reply(d => asked < 0 || d.Text == "Camera Settings" && Click(d, asked++ == 0 ? "No" : "Yes") && false);
                    sections.SelectedIndex = 2;
                    Pump(300);
                    // Answering No kept the selection on section 1 with the edit, and the question
                    // was asked once.
                    Assert.Equal((1, 1, "Renamed"), (asked, sections.SelectedIndex, name().Text));

                    // The Apply Changes confirmation is answered with OK; the button's text counts
                    // the pending edits.
                    Reply(d => d.Text == "Apply Changes" && Click(d, "OK"));
                    Assert.True(Click(f, "Apply 1 Change..."));
                    sections.SelectedIndex = 2;     // while the apply runs
                    Pump(300);
                    // A section picked while the apply runs is not loaded and asks nothing; the
                    // selection stays on 1.
                    Assert.Equal((1, 1), (asked, sections.SelectedIndex));
                    WaitFor(() => says("✔ 1 setting(s) changed"), 60, "the apply");
                    // When the apply reports success the section is reloaded and shows the
                    // camera's new value.
                    Assert.Equal((1, "Renamed"), (sections.SelectedIndex, name().Text));     // the camera's new value
                    // A negative count lets the next tick accept any form and stop the timer, so
                    // it doesn't outlive the test.
                    asked = -1;
                    Pump(300);
                });
        }

        [Fact]   // J16: the editor takes a camera's own button in as a new one, edits it and saves the list
        public void SoftButtonEditorSavesTheButtonsAndTheSwitches()
        {
            // A fresh settings folder, one camera, and the default button list made by Ensure; its
            // count is the baseline for the check below.
            if (Directory.Exists(ConfigStore.Folder)) Directory.Delete(ConfigStore.Folder, true);
            ConfigStore.Load();
            var cam = new Camera { Name = "Door" };
            ConfigStore.Config.Cameras.Add(cam);
            SoftButtons.Ensure();
            int before = ConfigStore.Config.Settings.SoftButtons.Count;
            OnUi(() =>
            {
                // A button taken from the camera, handed to the editor as a new one to edit.
                var theirs = new SoftButton { Name = "Gate", Color = "#ff0000", Command = "rcontrol:action=ledson time=5", CameraId = cam.Id };
                using (var f = new SoftButtonsForm(new ToolTip(), cam, theirs))
                {
                    Reply(d =>
                    {
                        // Only the editor itself is answered; its text boxes come in the order
                        // name, colour, command.
                        if (d != f) return false;
                        var boxes = All(d).OfType<TextBox>().ToList();         // name, colour, command
                        Assert.Equal("Gate", boxes[0].Text);
                        boxes[0].Text = "Open Gate";
                        boxes[2].Text = "url:http://198.18.0.30/relay";
                        All(d).OfType<CheckBox>().First(c => c.Text.StartsWith("Ask")).Checked = true;
                        All(d).OfType<CheckBox>().First(c => c.Text.StartsWith("Also show")).Checked = false;
                        return Click(d, "Save");
                    });
                    // ShowDialog blocks here, which is why the Reply above was set up first; Save
                    // has to end it with OK.
                    Assert.Equal(DialogResult.OK, f.ShowDialog());
                }
            });
            var s = ConfigStore.Config.Settings;
            // Saving added exactly one button, with the edited name and command and the
            // confirmation ticked.
            Assert.Equal(before + 1, s.SoftButtons.Count);
            var b = s.SoftButtons.Last();
            Assert.Equal(("Open Gate", "url:http://198.18.0.30/relay", true, cam.Id), (b.Name, b.Command, b.Confirm, b.CameraId));
            Assert.True(s.SoftButtonsCustom);
            Assert.False(s.CameraSoftButtons);
        }

        /// <summary>A feed for the update check: serves one latest.json on 127.0.0.1.</summary>
        static HttpListener Feed(string json, out string url)
        {
            // The port is picked from 8790 to 8889, so two feeds started together usually land on
            // different ports.
            int port = 8790 + new Random().Next(100);
            url = "http://127.0.0.1:" + port + "/";
            var l = new HttpListener();
            l.Prefixes.Add(url);
            l.Start();
            // A background thread answers every request, whatever its path, with the same JSON;
            // disposing the listener makes GetContext throw, and the empty catch ends the thread.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = l.GetContext();
                        var b = Encoding.UTF8.GetBytes(json);
                        c.Response.ContentLength64 = b.Length;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return l;
        }

        [Fact]   // J29: Help > Check for Updates Now: an offer shows in the bar; none says up to date, or why not
        public void CheckForUpdatesOffersANewerVersionOrSaysWhy()
        {
            // One feed offers a newer version, the other offers 1.17.0, the version OpenMain
            // stores as last seen.
            using (var feed = Feed("{\"version\":\"1.18.0\",\"notes\":\"New things\",\"size\":10,\"sha256\":\"x\",\"url\":\"http://127.0.0.1:1/MxScout.exe\"}", out string url))
            using (var same = Feed("{\"version\":\"1.17.0\",\"url\":\"http://127.0.0.1:1/MxScout.exe\"}", out string sameUrl))
                OnUi(() =>
                {
                    var f = OpenMain(out _);
                    var bar = All(f).OfType<UpdateBar>().Single();
                    var check = Menu(f, "Help", "Check for Updates Now");
                    try
                    {
                        // The update check reads its address from this variable; the finally block
                        // clears it.
                        Environment.SetEnvironmentVariable("MXSCOUT_UPDATE_URL", sameUrl + "latest.json");
                        check.PerformClick();
                        // The status line reports checking at once, before the background answer
                        // arrives.
                        Assert.Contains("Checking for updates...", Status(f));
                        WaitFor(() => Status(f).Contains("up to date"), 20, "up to date");
                        Assert.False(bar.Visible);

                        // Nothing is expected to answer on loopback port 9, so the check fails and
                        // shows Updater.LastError.
                        Environment.SetEnvironmentVariable("MXSCOUT_UPDATE_URL", "http://127.0.0.1:9/latest.json");
                        check.PerformClick();
                        WaitFor(() => Status(f).Contains("Update check: "), 20, "the error");
                        // The status items are split back apart, and the one starting "Update
                        // check" must match the error text exactly.
                        Assert.Equal("Update check: " + Updater.LastError, Status(f).Split('|').Select(x => x.Trim()).First(x => x.StartsWith("Update check")));

                        Environment.SetEnvironmentVariable("MXSCOUT_UPDATE_URL", url + "latest.json");
                        check.PerformClick();
                        WaitFor(() => bar.Visible, 20, "the offer bar");
                        Assert.Contains(All(bar).OfType<Label>(), l => l.Text.Contains("MxScout 1.18.0 is available"));

                        // A user who may not change MxScout's settings can't install it from the bar: refused and logged.
                        var settings = ConfigStore.Config.Settings;
                        // A group with only Live and Playback rights and a user in it; once users
                        // are enabled and eve is logged in, installing from the bar is refused.
                        Users.Ensure();
                        var watch = new UserGroup { Id = "watch", Name = "Watch", Rights = { "Live", "Playback" } };
                        var eve = new UserAccount { Name = "eve", GroupId = watch.Id };
                        Users.SetPassword(eve, "pw");
                        settings.Groups.Add(watch); settings.Users.Add(eve); settings.UsersEnabled = true;
                        // An empty string from LogIn means the login succeeded.
                        Assert.Equal("", Users.LogIn("eve", "pw"));
                        All(bar).OfType<Button>().First(b => b.Text == "Install and Restart").PerformClick();
                        Assert.Contains(All(bar).OfType<Label>(), l => l.Text.StartsWith("Not allowed for eve"));
                        // The refusal is also written to the users' log file.
                        Assert.Contains("REFUSED  eve  install an update", File.ReadAllText(Users.LogFile));
                    }
                    finally { Environment.SetEnvironmentVariable("MXSCOUT_UPDATE_URL", null); Users.LogOff("test"); ConfigStore.Config.Settings.UsersEnabled = false; }
                });
        }

        [Fact]   // J30: Help > Camera Survey writes what the active camera answers to a file on the Desktop, without its password or pictures
        public void CameraSurveyLandsOnTheDesktop()
        {
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // GetFolderPath returns an empty string when there is no Desktop, so the path is
            // checked before old survey files are deleted.
            if (desk.Length > 0 && Directory.Exists(desk)) foreach (var old in Directory.GetFiles(desk, "MxScout Camera Survey*")) File.Delete(old);
            using (var a = StandIn.Start("198.18.0.15", name: "Cam5"))
                OnUi(() =>
                {
                    var f = OpenMain(out _, a);
                    var grid = GridOf(f);
                    // The survey covers the active camera, so the first tile is made active first.
                    grid.SetActive(grid.Tiles[0]);
                    Menu(f, "Help", "Camera Survey (for Belvelor)...").PerformClick();
                    WaitFor(() => Status(f).Contains("Camera Survey saved on your Desktop"), 60, "the survey");
                });
            desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string text = File.ReadAllText(Directory.GetFiles(desk, "MxScout Camera Survey*").Single());
            // Carriage returns are dropped so the check works with either line ending; each
            // request path is followed on the next line by its status code.
            Assert.Contains("/control/camerainfo\n   200", text.Replace("\r", ""));
            Assert.Contains("/cgi-bin/image.jpg\n   200   image/jpeg", text.Replace("\r", ""));
            // The survey must not contain the camera's password or the JFIF marker of JPEG picture
            // data.
            Assert.DoesNotContain("meinsm", text);
            Assert.DoesNotContain("JFIF", text);
        }
    }
}
