/*
 * Builds the main window: the menu, toolbar, navigator tree, camera grid, playback bar and status
 * bar. It wires grid, playback bar, camera watcher, configuration and updater events to UI
 * refreshes. Events that may arrive on other threads go through OnUi. Menu items get a right from
 * their text via RightFor and MI, are hidden when the current user lacks it, and their clicks are
 * re-checked by Guard; soft-button commands are checked the same way in RunMxAction. A 15-second
 * timer reads the system idle time and calls LockNow once the configured idle minutes pass, and
 * Tidy then hides separators and submenus left with nothing visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Fills a LASTINPUTINFO with the tick count of the last keyboard or mouse input;
        /// IdleMinutes reads it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>
        /// CharSet.Unicode makes the string lParam marshal as UTF-16, which is what EM_SETCUEBANNER
        /// expects when it sets a text box's grey placeholder text.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Not readonly, so assigned outside the constructor's field initialisers; on every
        /// ActiveChanged and ModesChanged it is bound to the grid's active tile.
        /// </summary>
        PtzPanel _ptz;
        SoftButtonPanel _soft;

        /// <summary>
        /// Deadline for _healMsg: one minute ahead for heal news, five minutes ahead for an outside
        /// configuration change.
        /// </summary>
        DateTime _healUntil;

        TreeNode _dropTarget;
        Font _boldToolFont;
        bool _playbackStarted;

        /// <summary>
        /// Turns a soft-button command into a required right, checks it, then dispatches. For
        /// example "page:admin" needs CameraConfig and ends in OpenCameraPage(cam, "admin"), while
        /// "home" and "view:..." map to no right and run unchecked.
        /// </summary>
        void RunMxAction(string what, CameraTile tile)
        {
            if (tile?.Camera == null) return;
            // Each button needs the right for what it does.
            var right = what.StartsWith("page:") || what == "interface" || what == "restart" ? (Perm?)Perm.CameraConfig
                      : what == "snapshot" ? (Perm?)Perm.Export
                      : what is "replay" or "events" or "lastevent" ? (Perm?)Perm.Playback
                      : what.StartsWith("zoom") || what == "center" ? (Perm?)Perm.Ptz
                      : what == "audio" ? (Perm?)Perm.Audio : null;
            // On refusal the reason goes to the status bar and nothing runs.
            if (right != null && !Users.Check(right.Value, "softbutton " + what))
            {
                _stCamera.Text = "Not allowed for " + Users.Who + ": needs the right \"" + Users.NameOf(right.Value) + "\".";
                return;
            }
            switch (what)
            {
                case "snapshot": Snapshot(tile); break;
                // The tile is made active first, so it is the active tile when InstantReplay(60)
                // runs.
                case "replay": _grid.SetActive(tile); InstantReplay(60); break;
                case "home": _ptz.HomeFor(tile); break;
                case "interface": OpenInterface(tile.Camera); break;
                case "restart": SaveAndRestart(tile.Camera, save: true); break;
                case "events": new CameraEventsForm(_tips, tile.Camera).Show(this); break;
                // Same window as "events", but with PlayFirst set.
                case "lastevent": new CameraEventsForm(_tips, tile.Camera) { PlayFirst = true }.Show(this); break;
                case "audio":
                {
                    // Hearing it means the sound is unmuted and opened again.
                    Core.ConfigStore.Config.Settings.SoundMuted = false;
                    tile.Camera.AudioMuted = false;
                    // Reopening the sound device runs on a background thread so the UI does not
                    // wait for it.
                    new System.Threading.Thread(() => Core.Sound.Reopen()) { IsBackground = true }.Start();
                    Core.ConfigStore.NotifyChanged("sound");
                    _grid.SetActive(tile);   // the mute button lives on the active tile
                    UpdateSoundUi();
                    UpdateSoundTarget();
                }
                    break;
                // All four zoom commands share PressZoom, which picks the camera call by name.
                case "zoomin": case "center": case "zoomout": case "zoom1":
                    PressZoom(tile, what);
                    break;
                default:
                    // Both prefixes are five characters long, so Substring(5) leaves the value:
                    // "view:fit" sets DisplayMode to "fit". Cameras are marked changed before the
                    // grid is rebuilt with the new mode; an unknown command falls through and does
                    // nothing.
                    if (what.StartsWith("view:")) { tile.Camera.DisplayMode = what.Substring(5); ConfigStore.NotifyChanged("cameras"); _grid.Rebuild(); }
                    else if (what.StartsWith("page:")) OpenCameraPage(tile.Camera, what.Substring(5));
                    break;
            }
        }

        // The zoom buttons send their step to the camera on a background thread; the tile is
        // repainted at once, and only a failure is reported back in the status bar.
        void PressZoom(CameraTile tile, string cmd)
        {
            var cam = tile.Camera;
            if (!cam.IsLive) { _ptz.HomeFor(tile); return; }   // in playback the buttons bring it back
            // Speed is read on the UI thread before the worker starts, so the thread captures a
            // fixed value.
            int speed = ConfigStore.Config.Settings.PtzSpeed;
            // Every command except "zoom1" leaves the camera away from home; the flag is set
            // before the repaint so the tile shows it at once.
            cam.PtzAway = cmd != "zoom1";
            tile.Invalidate();
            new System.Threading.Thread(() =>
            {
                string r = cmd == "zoom1" ? Ptz.Home(cam)
                         : cmd == "center" ? Ptz.CenterView(cam)
                         : Ptz.ZoomStep(cam, cmd == "zoomin", speed);
                // An empty result means success; any other text is posted back to the status bar
                // through OnUi.
                if (r.Length > 0) OnUi(() => _stCamera.Text = cam.Display + ": " + r);
            }) { IsBackground = true }.Start();
        }

        // The Admin and Setup menus are tried at a few addresses; the first one the camera
        // answers opens in the browser, otherwise the camera's start page does.
        void OpenCameraPage(Camera cam, string which)
        {
            // Admin and setup each get a list of candidate paths; any other value is tried as a
            // single path as given.
            string[] tries = which == "admin" ? new[] { "/admin/index.html", "/admin/", "/admin" }
                           : which == "setup" ? new[] { "/control/index.html", "/control/setup.html", "/control/", "/admin/setup.html" }
                           : new[] { which };
            new System.Threading.Thread(() =>
            {
                // The stored password is unprotected inside the worker thread, not on the UI
                // thread.
                string pw = Secrets.Unprotect(cam.PasswordProtected);
                string hit = null;
                // The first path whose request returns Ok wins and the loop stops; if none
                // answers, hit stays null.
                foreach (var path in tries)
                {
                    // Only to confirm the address is live on this firmware - the page itself opens
                    // in the browser.
                    if (CameraApi.Get(cam.Host, cam.Port, path, cam.User, pw, 6000, 64 * 1024).Ok)
                    { hit = path; break; }
                }
                OnUi(() =>
                {
                    // A null hit falls back to "/", the camera's start page; the URL is built by
                    // CameraProxy.UrlFor, and a failure to launch the browser is shown in a
                    // message box.
                    try { Browser.Open(CameraProxy.UrlFor(cam, hit ?? "/")); }
                    catch (Exception ex) { MessageBox.Show(this, "Couldn't open the camera's page: " + ex.Message, "Camera"); }
                    _stCamera.Text = cam.Display + ": opened " + (hit == null ? "the camera's start page" : which == "admin" ? "the Admin Menu" : which == "setup" ? "the Setup Menu" : hit) + " in your browser.";
                });
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Playback as soon as any tile in the grid is in playback, otherwise Live.
        /// </summary>
        ViewMode _mode => _grid.AnyPlayback ? ViewMode.Playback : ViewMode.Live;

        // --- Skeleton (themed panels, menu and toolbar, shortcuts) ---
        readonly ToolTip _tips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 500, ReshowDelay = 100, ShowAlways = true, UseAnimation = false, UseFading = false };
        /// <summary>
        /// Shared by every control that is given _tips; a tip stays up for 30 seconds.
        /// </summary>
        readonly MenuStrip _menu = new MenuStrip();
        readonly ToolStrip _tool = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = Dpi.Sz(24, 24), Padding = Dpi.Pad(4, 2, 4, 2) };
        readonly StatusStrip _statusBar = new StatusStrip();
        readonly PlaybackBar _bar;
        readonly UpdateBar _updateBar;
        readonly AboveTip _statusTips = new AboveTip();
        string _healMsg = "";
        readonly ToolStripStatusLabel _stLayout = new ToolStripStatusLabel { Spring = false, AutoSize = true };
        readonly ToolStripStatusLabel _stCamera = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        readonly ToolStripStatusLabel _stMode = new ToolStripStatusLabel { AutoSize = true };
        readonly ToolStripStatusLabel _stNet = new ToolStripStatusLabel { AutoSize = false, Width = Dpi.S(90), TextAlign = ContentAlignment.MiddleRight };
        readonly ToolStripStatusLabel _stClock = new ToolStripStatusLabel { AutoSize = false, Width = Dpi.S(190), TextAlign = ContentAlignment.MiddleRight };
        /// <summary>
        /// Panel1 holds the navigator and keeps its width when the window is resized; the grid's
        /// panel takes the change.
        /// </summary>
        readonly SplitContainer _main = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        readonly SplitContainer _nav = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        readonly TreeView _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, LabelEdit = true, AllowDrop = true, BorderStyle = BorderStyle.None, ShowLines = true, FullRowSelect = false, ItemHeight = Dpi.S(22) };
        readonly ListView _known = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable, MultiSelect = true };
        readonly TextBox _filter = new TextBox { Dock = DockStyle.Top };
        readonly CameraGrid _grid = new CameraGrid { Dock = DockStyle.Fill };
        /// <summary>
        /// _preFullState keeps the window state from before full screen so it can be restored.
        /// </summary>
        bool _fullScreen; FormWindowState _preFullState; bool _navHidden;
        /// <summary>
        /// Automatic update checks every 30 minutes, only while AutoUpdate is on.
        /// </summary>
        readonly Timer _updateTimer = new Timer { Interval = 30 * 60 * 1000 };
        readonly ImageList _treeIcons = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = Dpi.Sz(18, 18) };
        ToolStripButton _tbPending, _tbLive, _tbPlayback, _tbGridAuto, _tbGrid1, _tbGrid2, _tbGrid3, _tbGrid4;
        ToolStripMenuItem _miLive, _miPlayback, _miNames, _miStats, _miNavigator;
        long _lastBytes;
        bool _rebuildingTree;
        /// <summary>
        /// While true, MI records each guarded item in _guarded.
        /// </summary>
        bool _buildingMenu;
        ToolStripMenuItem _miSwitch, _miLock;
        bool _loginOpen;
        ToolStripButton _tbMute;
        TrackBar _volume;
        SectionBar _hdrLayouts, _hdrSourcesIn, _hdrSourcesOut;
        /// <summary>
        /// Once a second: network status and skipping recording gaps.
        /// </summary>
        readonly Timer _statusTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// The recording library is rescanned every 10 minutes on a background thread.
        /// </summary>
        readonly Timer _rescanTimer = new Timer { Interval = 10 * 60 * 1000 };
        /// <summary>
        /// Each guarded menu item with the right it needs, collected while the menu is built.
        /// </summary>
        readonly List<(ToolStripItem, Perm)> _guarded = new List<(ToolStripItem, Perm)>();
        readonly ToolStripStatusLabel _stUser = new ToolStripStatusLabel { AutoSize = true, IsLink = false };
        /// <summary>
        /// Every 15 seconds the idle time is compared with LockAfterMinutes.
        /// </summary>
        readonly Timer _idleTimer = new Timer { Interval = 15 * 1000 };
        string _knownSig = "";
        int _pendingShown = -1;

        /// <summary>
        /// The order matters: the chrome is built, then controls are added, then events are wired,
        /// and the layout opens only on Load once the handle exists.
        /// </summary>
        public MainForm()
        {
            // Before anything else: the sound is started.
            Core.Sound.Start(null);
            Text = "MxScout";
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9));
            AutoScaleMode = AutoScaleMode.None;   // Dpi.S already puts every size and position on its line
            KeyPreview = true;
            Size = Dpi.Sz(1500, 920); MinimumSize = Dpi.Sz(900, 560);
            StartPosition = FormStartPosition.CenterScreen;

            // Docked to the bottom of the grid's panel and hidden at first.
            _bar = new PlaybackBar(_tips) { Dock = DockStyle.Bottom, Visible = false };
            _updateBar = new UpdateBar(_tips);
            // Once an update is installed the app is restarted and this window closed.
            _updateBar.Installed += () => { Core.Updater.Restart(); Close(); };

            BuildMenu();
            BuildToolbar();
            BuildNavigator();
            BuildStatusBar();
            _menu.Font = _tool.Font = _statusBar.Font = new Font("Segoe UI", Dpi.Pt(9));

            _main.Panel2.Controls.Add(_grid);
            _main.Panel2.Controls.Add(_bar);
            // WinForms docks the last-added control first, so the status bar and menu take their
            // edges before the toolbar and update bar, and _main, added first, fills what remains.
            Controls.Add(_main);
            Controls.Add(_updateBar);
            Controls.Add(_tool);
            Controls.Add(_menu);
            Controls.Add(_statusBar);
            MainMenuStrip = _menu;

            _grid.ActiveChanged += t => UpdateTitleAndStatus();
            _grid.LayoutEdited += () => { ConfigStore.NotifyChanged("layouts"); RebuildTree(); };
            _grid.TileMenuRequested += ShowTileMenu;
            _grid.BackgroundMenuRequested += p => BuildGridMenu().Show(_grid, p);
            // A paused bar requests speed 0, so the grid seeks without playing.
            _bar.Moved += () => _grid.PlaybackRequest(_bar.Position, _bar.Playing ? _bar.Speed : 0, _bar.Scrubbing, false);
            _bar.LiveClicked += () => _grid.SetMode(ViewMode.Live);
            _bar.ExportClicked += ShowExport;
            // The archive of the active tile is asked for the next frame.
            _bar.FrameStepper = (t, dir) => _grid.ActiveTile?.Playback?.StepFrom(t, dir);
            _grid.ActiveChanged += t => UpdateTimelineArchives();
            _grid.SelectionChanged += OnTileSelectionChanged;
            _grid.SoundToggled += t => UpdateSoundTarget();
            _grid.ActiveChanged += t => _ptz.Bind(t);
            _grid.ActiveChanged += t => _soft.Bind(t);
            _grid.TileWheel += (t, d, p) => _ptz.Wheel(t, d, p);
            _grid.TilePictureClicked += (t, p) => _ptz.PictureClick(t, p);
            _grid.TileHomeClicked += t => _ptz.HomeFor(t);
            _grid.ActiveChanged += t => UpdateSoundTarget();
            // ModesChanged can arrive before the window has a handle; the refresh waits until one
            // exists.
            _grid.ModesChanged += () =>
            {
                if (IsHandleCreated)
                {
                    RefreshModeState();
                    UpdateSoundTarget();
                    _ptz.Bind(_grid.ActiveTile);
                    _soft.Bind(_grid.ActiveTile);
                }
            };
            // Configuration changes may come from any thread, so they are handled on the UI
            // thread.
            ConfigStore.Changed += what => OnUi(() => { OnConfigChanged(what); });

            // When the source list changed, the cameras are marked changed and the tree rebuilt;
            // the timeline archives and the known list are refreshed in any case.
            RecordingLibrary.Rescanned += () => OnUi(() => { if (RecordingSources.Sync()) { ConfigStore.NotifyChanged("cameras"); RebuildTree(); } UpdateTimelineArchives(); RebuildKnown(); });

            _statusTimer.Tick += (_, __) => { UpdateNetStatus(); SkipGapsIfNeeded(); };
            _statusTimer.Start();
            _rescanTimer.Tick += (_, __) => new System.Threading.Thread(() => RecordingLibrary.Rescan()) { IsBackground = true }.Start();
            _rescanTimer.Start();

            Core.Updater.Checked += (info, asked) => OnUi(() => OnUpdateChecked(info, asked));
            // One-shot timer: the first update check runs 8 seconds after start, and the timer
            // stops itself on its first tick.
            var first = new Timer { Interval = 8000 };
            first.Tick += (_, __) => { first.Stop(); if (ConfigStore.Config.Settings.AutoUpdate) Core.Updater.CheckAsync(false); };
            first.Start();
            _updateTimer.Tick += (_, __) => { if (ConfigStore.Config.Settings.AutoUpdate) Core.Updater.CheckAsync(false); };
            _updateTimer.Start();
            CameraWatcher.PendingChanged += () => OnUi(UpdatePendingButton);
            CameraWatcher.StatusChanged += () => OnUi(() => { RebuildKnown(); UpdateTitleAndStatus(); _grid.Invalidate(true); });
            CameraWatcher.HealNews += (cam, text) => OnUi(() => { _healMsg = "Healing: " + cam.Display + " " + text; _healUntil = DateTime.Now.AddMinutes(1); UpdateTitleAndStatus(); });
            CameraWatcher.Start();
            ConfigRepo.StartAuto();
            // v.Changes is the number of settings changed; the message stays current for five
            // minutes.
            ConfigRepo.ChangedOutside += (cam, v) => OnUi(() =>
            {
                _healMsg = $"Configuration: {cam.Display}'s settings were changed outside MxScout ({v.Changes} setting(s)) - see Configuration History.";
                _healUntil = DateTime.Now.AddMinutes(5);
                UpdateTitleAndStatus();
            });
            // Camera proxies are stopped once the window has closed.
            FormClosed += (_, __) => CameraProxy.StopAll();

            RestorePlacement();
            RebuildTree();
            RebuildKnown();
            Load += (_, __) => OpenStartLayout();
            Shown += (_, __) => { ShowNotesIfNew(); FirstRun(); };
            // The grid is told when the window is minimised and when it comes back.
            Resize += (_, __) => _grid.SetMinimized(WindowState == FormWindowState.Minimized);
            FormClosing += (_, e) =>
            {
                // Only a close by the user is checked; a restart or a Windows shutdown is never
                // held up by the Exit right.
                if (e.CloseReason == CloseReason.UserClosing && !Program.Restarting && !Users.Check(Perm.Exit, "close MxScout"))
                {
                    e.Cancel = true;
                    MessageBox.Show(this, Users.Who + " may not close MxScout.\n\nLog in as a user who may (Ctrl+U), then close it.",
                        "MxScout", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            // Genuine close only.
            FormClosing += (_, e) =>
            {
                // The rights handler above runs first and may already have cancelled; nothing is
                // saved then.
                if (e.Cancel) return;
                SavePlacement();
                Core.Sound.Target = null;
            };

            // Rights are enforced by who is logged in, and that can change from any thread or
            // window - so MainForm listens once and switches the chrome.
            Users.Changed += () => OnUi(ApplyRights);
            // Also applied on Shown, so the chrome matches the user logged in at start.
            Shown += (_, __) => ApplyRights();
            _idleTimer.Tick += (_, __) =>
            {
                // Zero or less turns the idle lock off; it also needs users switched on and
                // someone logged in.
                int after = ConfigStore.Config.Settings.LockAfterMinutes;
                if (Users.Enabled && after > 0 && Users.Current != null && IdleMinutes() >= after)
                    LockNow("locked after " + after + " idle minutes");
            };
            _idleTimer.Start();
        }

        void OnUi(Action a)
        {
            // An action for a disposed or not-yet-created window is dropped.
            if (IsDisposed || !IsHandleCreated) return;
            // BeginInvoke can still fail if the handle goes away between the check and the call;
            // that failure is swallowed.
            if (InvokeRequired) { try { BeginInvoke(a); } catch { } }
            else a();
        }

        // --- Rights on the chrome ---
        // A menu item gets the right its text names. Without that right it is hidden, and its
        // click checks the right again at the moment it arrives.
        static Perm? RightFor(string text)
        {
            // "&Export" becomes "Export" and "User && Password" becomes "User & Password", so the
            // patterns match the visible text.
            string t = (text ?? "").Replace("&&", "\x1").Replace("&", "").Replace("\x1", "&");   // "&&" is a literal '&', not the accelerator
            bool Is(string pattern) => System.Text.RegularExpressions.Regex.IsMatch(t, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The tests run in order and the first match wins; "Camera Settings" gets CameraConfig
            // before "^Settings" is reached, and "Export Playback" would get Export.
            if (Is(@"^Exit$")) return Perm.Exit;
            if (Is(@"Users and Rights")) return Perm.ManageUsers;
            if (Is(@"Scan for Cameras|Add Camera|Pending Adoption|Camera Properties|User & Password|Remove from MxScout|Recording Locations|Show Files in Explorer")) return Perm.ManageCameras;
            if (Is(@"Camera Settings|Restart Camera|Configuration History|Camera Logs|Open Camera Interface|Support Report|Camera Survey|Save Settings Permanently")) return Perm.CameraConfig;
            if (Is(@"Export|Snapshot|Copy Picture")) return Perm.Export;
            if (Is(@"Playback|Play Back|^Play |Faster|Go to Date|Instant Replay|Camera Events")) return Perm.Playback;
            // The layout grid sizes such as "2 x 2" or "3 x 3" need EditLayouts.
            if (Is(@"New Layout|New Folder|^Rename|^Delete|Duplicate Layout|^Remove from |Auto grid|^\d+ x \d+$|^Custom")) return Perm.EditLayouts;
            if (Is(@"^Settings|Check for Updates")) return Perm.AppSettings;
            if (Is(@"^Sound On")) return Perm.Audio;
            // No right found: the item is always available and its click is not wrapped.
            return null;
        }

        /// <summary>
        /// With no right or no handler the click comes back unchanged; otherwise the wrapper checks
        /// the right again at click time, because rights can change after the menu was built.
        /// </summary>
        EventHandler Guard(Perm? need, string what, EventHandler click)
        {
            if (need == null || click == null) return click;
            return (s, e) =>
            {
                if (Users.Check(need.Value, what.Replace("&", ""))) { click(s, e); return; }
                // Refused: say why in the status bar and beep.
                _stCamera.Text = "Not allowed for " + Users.Who + ": needs the right \"" + Users.NameOf(need.Value) + "\".";
                System.Media.SystemSounds.Beep.Play();
            };
        }

        /// <summary>
        /// The right comes from the item's text through RightFor.
        /// </summary>
        ToolStripMenuItem MI(string text, string icon, Keys keys, EventHandler click, string tip = null)
            => MI(text, icon, keys, click, tip, RightFor(text));

        ToolStripMenuItem MI(string text, string icon, Keys keys, EventHandler click, string tip, Perm? need)
        {
            var m = new ToolStripMenuItem(text, icon != null ? Icons.Get(icon, Dpi.S(16)) : null, Guard(need, text, click));
            if (keys != Keys.None)
            {
                m.ShortcutKeys = keys;
                // The comma key would otherwise be shown by its key name.
                if ((keys & Keys.KeyCode) == Keys.Oemcomma) m.ShortcutKeyDisplayString = "Ctrl+,";
            }
            if (tip != null) m.ToolTipText = tip;
            if (need != null)
            {
                // Available = false hides the item and takes it out of the layout, unlike Enabled.
                m.Available = Users.Can(need.Value);
                if (_buildingMenu) _guarded.Add((m, need.Value));
            }
            return m;
        }

        // --- The lock screen: who may use MxScout at all ---
        // Off until someone sets a user up, so nothing changes for anyone who doesn't want it.
        void ShowUsers()
        {
            // If the dialog is cancelled, users are not refreshed.
            using (var f = new UsersForm(_tips))
                if (f.ShowDialog(this) != DialogResult.OK) return;
            Users.Refresh();
            // If users were just switched on with no one logged in, the locked login box opens at
            // once.
            if (Users.Enabled && Users.Current == null) AskLogIn(LoginForm.Kind.Locked);
        }

        // User > Switch user... - open to anyone, so it's never a trap.
        void SwitchUser()
        {
            if (!Users.Enabled) { MessageBox.Show(this, "Log in isn't switched on. Set up users in File > Users and Rights.", "MxScout"); return; }
            // With no one logged in, the locked form is shown; otherwise the switch form.
            AskLogIn(Users.Current == null ? LoginForm.Kind.Locked : LoginForm.Kind.Switch);
        }

        void AskLogIn(LoginForm.Kind kind)
        {
            if (_loginOpen) return;   // the lock timer and a press of the button can both arrive
            _loginOpen = true;
            // The finally clears the flag even if the dialog throws, so later login requests are
            // not blocked.
            try { using (var f = new LoginForm(kind)) f.ShowDialog(this); }
            finally { _loginOpen = false; }
        }

        // When the screen locks: log off, and put the user who may log on without a password
        // back in, if one is set. If none, show the login box.
        void LockNow(string why)
        {
            if (!Users.Enabled || _loginOpen) return;
            // An auto-logon user who is already current stays logged in. Otherwise the current
            // user is logged off, auto-logon is tried, and only if it fails does the locked login
            // box appear.
            var auto = ConfigStore.Config.Settings.AutoLogonUserId;
            if (auto.Length > 0 && Users.Current?.Id == auto) return;   // already back in
            Users.LogOff(why);
            if (auto.Length > 0 && Users.AutoLogIn()) return;
            AskLogIn(LoginForm.Kind.Locked);
        }

        // GetLastInputInfo reports the last time anything typed or moved - mouse included.
        static double IdleMinutes()
        {
            try
            {
                // cbSize must be the struct's size: two 4-byte uints, 8 bytes.
                var i = new LASTINPUTINFO { cbSize = 8 };
                if (!GetLastInputInfo(ref i)) return 0;
                // Unsigned subtraction wraps, so the difference stays right across TickCount's
                // rollover: now 5 and last 4294967290 give 11 ms.
                uint now = (uint)Environment.TickCount, last = i.dwTime;
                // Milliseconds to minutes: 90000 ms is 1.5 minutes.
                return (now - last) / 60000d;
            }
            catch { return 0; }
        }

        // A separator shows only with something available above and below it; a submenu with
        // nothing available in it is hidden.
        static void Tidy(ToolStripItemCollection items)
        {
            // pending is a separator waiting for a visible item below it; anyAbove records whether
            // a visible item has been seen above.
            ToolStripSeparator pending = null;
            bool anyAbove = false;
            foreach (ToolStripItem it in items)
            {
                // Every separator is hidden first, and it only waits to be shown if something
                // visible is above it; so a separator at the top or bottom, or a second one in a
                // row, stays hidden.
                if (it is ToolStripSeparator sep) { sep.Available = false; if (anyAbove) pending = sep; continue; }
                if (!it.Available) continue;
                var before = pending;
                if (pending != null) { pending.Available = true; pending = null; }   // only when something follows it
                anyAbove = true;
                if (it is ToolStripMenuItem m && m.HasDropDownItems)
                {
                    // The submenu is tidied first, so its own separators are settled before
                    // deciding whether it has anything left.
                    Tidy(m.DropDownItems);
                    if (!m.DropDownItems.Cast<ToolStripItem>().Any(i => i.Available && i is not ToolStripSeparator))
                    {
                        m.Available = false;
                        // The separator restored for this submenu waits again for a visible item.
                        if (before != null) { before.Available = false; pending = before; }
                        // anyAbove is worked out again from the visible items before the hidden
                        // submenu. In [A, separator, empty submenu] the separator is hidden again
                        // and waits, and anyAbove stays true because of A.
                        anyAbove = items.Cast<ToolStripItem>().Any(i => i != m && i.Available && i is not ToolStripSeparator && items.IndexOf(i) < items.IndexOf(m));
                    }
                }
            }
        }
    }
}
