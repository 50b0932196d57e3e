/*
 * Builds the main window's menu bar, toolbar, status bar and sound controls, and re-applies user
 * rights to all of them. TB makes each toolbar button and records the buttons that need a right in
 * _guarded. ApplyRights walks _guarded to show or hide those items, hides top menus left with
 * nothing in them, then rebuilds the tree, the source list and the grid and rebinds the panels to
 * the active tile. Sound state lives in ConfigStore.Config.Settings. The mute button, the volume
 * slider and the menu items change it, call ConfigStore.NotifyChanged("sound") and then
 * UpdateSoundUi to redraw the speaker icons. UpdateSoundTarget lets only the active tile be heard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public partial class MainForm : Form
    {
        /// <summary>A new user logged in: rebuild everything.</summary>
        private void ApplyRights()
        {
            // Each recorded item takes its availability from the current user's right. Setting
            // Available, not Visible, keeps the item's own state even while its menu or toolbar is
            // not on screen.
            foreach (var (item, perm) in _guarded)
                item.Available = Users.Can(perm);
            bool auth = Users.Enabled;
            // Switch User and Lock only apply when user management is switched on. The chained
            // assignment gives both items the same value.
            _miSwitch!.Available = _miLock!.Available = auth;
            // whole menus with nothing left in them disappear
            foreach (ToolStripMenuItem top in _menu.Items.OfType<ToolStripMenuItem>())
            {
                // Each dropdown is tidied first, then the emptiness check runs on what is left.
                Tidy(top.DropDownItems);
                // A top menu stays only if at least one entry other than a separator is still
                // available. A menu left with nothing but separators is hidden.
                top.Available = top.DropDownItems.Cast<ToolStripItem>().Any(i => i.Available && !(i is ToolStripSeparator));
            }
            Tidy(_tool.Items);
            _stUser.Visible = auth;
            if (auth)
            {
                var g = Users.CurrentGroup;
                // With no current user the status label reads "Locked". Otherwise it reads, for
                // example, "User: Operator1  (Operators)", and drops the group part when there is
                // no group.
                _stUser.Text = Users.Current == null ? "Locked" :
                    "User: " + Users.Current.Name + (g != null ? "  (" + g.Name + ")" : "");
                _stUser.ToolTipText = "Who is logged in to MxScout, and their group.\nCtrl+U: switch user.   Ctrl+Shift+U: lock.";
            }
            // a tile can't be in playback without the playback right
            if (!Users.Can(Perm.Playback) && _grid.AnyPlayback)
                _grid.SetTilesMode(_grid.Tiles.ToList(), ViewMode.Live);
            _soft!.Visible = Users.Can(Perm.SoftButtons);
            _knownSig = null;   // force redraw of VIDEO SOURCES
            // These rebuilds run after the rights, menus and tidy-up above, so they see the new
            // user's rights.
            RebuildTree();
            RebuildKnown();
            _grid.Rebuild();
            // Binding follows _grid.Rebuild, so the PTZ and soft-button panels attach to whichever
            // tile is active after the rebuild.
            _ptz!.Bind(_grid.ActiveTile);
            _soft.Bind(_grid.ActiveTile);
            // The audio right may have changed with the user, so the sound target is worked out
            // again.
            UpdateSoundTarget();
            UpdateTitleAndStatus();
        }

        // ---------- Menu ----------

        private void BuildMenu()
        {
            _menu.ShowItemToolTips = true;
            // The flag stays true while the items are created and is cleared only after they are
            // all added to _menu.
            _buildingMenu = true;
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add(MI("&Scan for Cameras...", "scan", Keys.Control | Keys.F, (s, e) => ShowScan(),
                "Find MOBOTIX cameras on your network(s), log in to them and add them (MxCC's \"Add Video Sources\")."));
            file.DropDownItems.Add(MI("Add Camera by &Address...", "addcam", Keys.None, (s, e) => AddCameraByAddress(),
                "Add one camera by its IP address or DNS name (for cameras the scan can't reach)."));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(MI("&Recording Locations...", "recordings", Keys.None, (s, e) => ShowSettings(2), 
                "Tell MxScout where your cameras save their recordings (NAS / file server share)."));
            file.DropDownItems.Add(MI("Se&ttings...", "settings", Keys.Control | Keys.Oemcomma, (s, e) => ShowSettings(0), null));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(MI("&Users and Rights...", null, Keys.None, (s, e) => ShowUsers(),
                "Who may use MxScout and what each may do: users, groups (Administrators, Operators, Viewers or your own), rights, which cameras each group sees, automatic log in for a wall monitor, locking when idle, and the access log. Off until you switch it on."));
            // Switch User and Lock are kept in fields so ApplyRights can show them only when user
            // management is on.
            _miSwitch = MI("S&witch User / Log In...", null, Keys.Control | Keys.U, (s, e) => SwitchUser(), "Log in as someone else - e.g. an administrator on a wall monitor that runs as a Viewer. Cancel keeps the current user.");
            _miLock = MI("Loc&k MxScout", null, Keys.Control | Keys.Shift | Keys.U, (s, e) => LockNow("locked by hand"), "Log off now: back to the automatic user if there is one, otherwise the pictures are hidden until someone logs in.");
            file.DropDownItems.Add(_miSwitch); file.DropDownItems.Add(_miLock);
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(MI("E&xit", null, Keys.Alt | Keys.F4, (s, e) => Close(), null));

            var view = new ToolStripMenuItem("&View");
            _miLive = MI("&Live", "live", Keys.F5, (s, e) => SetMode(ViewMode.Live), "Switch the selected tile(s) back to live video.");
            _miPlayback = MI("&Playback", "playback", Keys.F6, (s, e) => SetMode(ViewMode.Playback), "Play back the selected tile(s); the other tiles stay live.");
            view.DropDownItems.Add(_miLive);
            view.DropDownItems.Add(_miPlayback);
            view.DropDownItems.Add(new ToolStripSeparator());
            view.DropDownItems.Add(MI("&Full Screen", "fullscreen", Keys.F11, (s, e) => ToggleFullScreen(), "Fill the whole screen with the grid. Esc or F11 to come back."));
            _miNavigator = MI("Show &Navigator", null, Keys.Control | Keys.N, (s, e) => ToggleNavigator(), null);
            // The Navigator item starts checked.
            _miNavigator.Checked = true;
            view.DropDownItems.Add(_miNavigator);
            // These two items only flip the stored setting and raise a "settings" notice. Their
            // check marks are set when the View menu opens.
            _miNames = MI("Show Camera &Names on Tiles", null, Keys.None, (s, e) =>
            {
                ConfigStore.Config.Settings.ShowNames = !ConfigStore.Config.Settings.ShowNames;
                ConfigStore.NotifyChanged("settings");
            }, null);
            _miStats = MI("Show &Technical Info on Tiles", null, Keys.None, (s, e) =>
            {
                ConfigStore.Config.Settings.ShowStats = !ConfigStore.Config.Settings.ShowStats;
                ConfigStore.NotifyChanged("settings");
            }, null);
            view.DropDownItems.Add(_miNames);
            view.DropDownItems.Add(_miStats);
            // The check marks are read from the config each time the View menu opens, so they also
            // reflect changes made outside this menu.
            view.DropDownOpening += (s, e) =>
            {
                _miNames.Checked = ConfigStore.Config.Settings.ShowNames;
                _miStats.Checked = ConfigStore.Config.Settings.ShowStats;
            };

            var layout = new ToolStripMenuItem("&Layout");
            layout.DropDownItems.Add(MI("&New Layout...", "newlayout", Keys.Control | Keys.L, (s, e) => NewLayout(null, null), null));
            layout.DropDownItems.Add(MI("New &Folder...", "newfolder", Keys.None, (s, e) => NewFolder(null), null));
            layout.DropDownItems.Add(MI("&Rename", "rename", Keys.F2, (s, e) => { if (_tree.SelectedNode?.Tag is NavNode) _tree.SelectedNode.BeginEdit(); }, null));
            layout.DropDownItems.Add(MI("&Delete", "delete", Keys.None, (s, e) => DeleteSelectedNode(), null));
            layout.DropDownItems.Add(new ToolStripSeparator());
            var grid = new ToolStripMenuItem("&Grid");
            grid.DropDownItems.Add(MI("&Auto grid", "gridauto", Keys.None, (s, e) => SetGrid(GridMode.Auto, 0, 0), null));
            // Each pair is (columns, rows): the "4 x 5" entry calls SetGrid(GridMode.Fixed, 4, 5).
            foreach (var (c, r) in new[] { (1, 1), (2, 2), (3, 3), (4, 3), (4, 4), (4, 5), (5, 5), (6, 6) })
            {
                // The pair is copied into locals, and each item's lambda captures its own copy.
                var (cc, rr) = (c, r);
                // Each grid size gets its own menu item.
                grid.DropDownItems.Add(MI($"{c} x {r}", null, Keys.None, (s, e) => SetGrid(GridMode.Fixed, cc, rr), null));
            }
            // Any other grid size is handled by CustomGrid.
            grid.DropDownItems.Add(MI("Custom...", null, Keys.None, (s, e) => CustomGrid(), null));
            layout.DropDownItems.Add(grid);
            layout.DropDownItems.Add(new ToolStripSeparator());
            var pb = new ToolStripMenuItem("&Playback");
            // The transport items call EnsurePlayback before they act on _bar. Keep that order
            // when adding items.
            pb.DropDownItems.Add(MI("Play / &Pause", "play", Keys.None, (s, e) => { EnsurePlayback(); _bar.TogglePlay(); }, "Space bar also works."));
            pb.DropDownItems.Add(MI("Play &Backwards", "reverse", Keys.None, (s, e) => { EnsurePlayback(); _bar.Play(-1); }, null));
            pb.DropDownItems.Add(MI("&Faster", "ffwd", Keys.None, (s, e) => { EnsurePlayback(); _bar.Faster(1); }, null));
            pb.DropDownItems.Add(MI("Go to &Date and Time...", "calendar", Keys.Control | Keys.G, (s, e) => GoToDate(), null));
            // 60 is the number of seconds to jump back, matching the "1 minute ago" label.
            pb.DropDownItems.Add(MI("&Instant Replay (1 minute ago)", "replay", Keys.Control | Keys.R, (s, e) => InstantReplay(60), null));
            pb.DropDownItems.Add(new ToolStripSeparator());
            pb.DropDownItems.Add(MI("&Export...", "export", Keys.Control | Keys.E, (s, e) => ShowExport(), null));
            pb.DropDownItems.Add(MI("Take &Snapshot of Active Camera", "snapshot", Keys.Control | Keys.S, (s, e) => Snapshot(_grid.ActiveTile), null));
            pb.DropDownItems.Add(MI("Sound On / Off", null, Keys.Control | Keys.M, (s, e) => ToggleMute(), "Mute or unmute all sound. You hear the active tile's camera; click the speaker on a tile's name bar to mute just that camera."));
            pb.DropDownItems.Add(MI("Sound Check...", null, Keys.None, (s, e) => new SoundCheckForm(_tips).Show(this), "No sound? Shows where it stops and plays a test beep."));

            var help = new ToolStripMenuItem("&Help");
            help.DropDownItems.Add(MI("&Keyboard Shortcuts", "help", Keys.F1, (s, e) => ShowShortcuts(), null));
            help.DropDownItems.Add(MI("Sound &Check...", null, Keys.None, (s, e) => new SoundCheckForm(_tips).Show(this), "No sound? Shows live where it stops (no sound device, muted, no tile selected, camera not sending), plays a test beep, and reconnects the sound output after you plug in headphones or a speaker."));
            help.DropDownItems.Add(MI("&What's New (Release Notes)", "survey", Keys.None, (s, e) => ShowNotes(), "Everything that changed in each version of MxScout."));
            // The status text is set before the check starts. CheckAsync is called with true.
            help.DropDownItems.Add(MI("Check for &Updates Now", "export", Keys.None, (s, e) => { _stCamera.Text = "Checking for updates..."; Updater.CheckAsync(true); },
                "Ask Belvelor right now whether a newer MxScout is available. (MxScout also checks by itself at start-up and every 6 hours - see Settings > Start-up.)"));
            help.DropDownItems.Add(MI("Camera &Survey (for Belvelor)...", "survey", Keys.None, (s, e) => CameraSurvey(), "Writes a report about what the active camera's web interface offers (no passwords or pictures), so Belvelor can add playback straight from a camera's own SD card. Saved on your Desktop."));
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add(MI("&About MxScout", null, Keys.None, (s, e) => { using var f = new AboutForm(); f.ShowDialog(this); }, null));

            // The top menus appear in this order, left to right.
            _menu.Items.AddRange(new ToolStripItem[] { file, view, layout, pb, help });
            _buildingMenu = false;
        }

        /// <summary>
        /// Looks up the right a button needs from its label through RightFor, and Guard wraps the
        /// click handler with that right. The icon is 24 pixels, scaled by Dpi.S. The tooltip is
        /// the label, a blank line, then the description. AutoToolTip is off so the button's label
        /// is not used in its place. Only buttons with showText set show their label next to the
        /// icon.
        /// </summary>
        private ToolStripButton TB(string icon, string text, string tip, EventHandler click, bool showText = false)
        {
            Perm? req = RightFor(text);
            var b = new ToolStripButton(text, Icons.Get(icon, Dpi.S(24)), Guard(req, text, click))
            {
                DisplayStyle = showText ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Image,
                ToolTipText = text + "\n\n" + tip,
                AutoToolTip = false
            };
            _tool.Items.Add(b);
            // Only buttons that need a right are recorded, so ApplyRights shows or hides only
            // these. Buttons with no right are left as they are.
            if (req != null) _guarded.Add((b, req.Value));
            return b;
        }

        /// <summary>Sound buttons on the toolbar: every picture can have sound - the active tile's camera,
        /// or a camera whose speaker is switched on (live: microphone / playback: recorded sound).</summary>
        private void BuildSoundControls()
        {
            // The speaker icon is drawn to match the stored mute state when the toolbar is built.
            _tbMute = new ToolStripButton("Sound", Icons.Speaker(Dpi.S(22), ConfigStore.Config.Settings.SoundMuted))
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image, AutoToolTip = false,
                ToolTipText = "Sound on / off (Ctrl+M)\n\nMutes or unmutes all sound.\n\n" +
                    "How sound works in MxScout:\n" +
                    "  - You hear ONE camera: the active tile (the one you clicked). Its name bar shows a speaker.\n" +
                    "  - Live tiles play the camera's microphone as it happens; tiles in playback play the recording's sound,\n" +
                    "    in step with the picture at 1x to 4x (faster sounds higher). Above 4x, backwards, paused or while\n" +
                    "    dragging the timeline it's silent.\n" +
                    "  - Click the speaker on a tile's name bar to mute just that camera (shown crossed out).\n" +
                    "  - Only cameras with a microphone (or audio module) that has sound switched on in the camera give sound."
            };
            // The button and Ctrl+M both go through ToggleMute.
            _tbMute.Click += (s, e) => ToggleMute();
            _tool.Items.Add(_tbMute);
            _volume = new TrackBar
            {
                Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, AutoSize = false,
                Width = Dpi.S(110), Height = Dpi.S(26),
                Value = Math.Max(0, Math.Min(100, ConfigStore.Config.Settings.SoundVolume)),
                SmallChange = 5, LargeChange = 10
            };
            // Moving the slider saves the value at once. Any value above zero also unmutes, so
            // dragging to 30 while muted turns sound back on. Dragging to 0 does not mute.
            _volume.ValueChanged += (s, e) =>
            {
                ConfigStore.Config.Settings.SoundVolume = _volume.Value;
                if (_volume.Value > 0 && ConfigStore.Config.Settings.SoundMuted)
                    ConfigStore.Config.Settings.SoundMuted = false;
                ConfigStore.NotifyChanged("sound");
                UpdateSoundUi();
            };
            // The hosted slider gets the same explanation text as the mute button, after a short
            // volume line.
            var host = new ToolStripControlHost(_volume) { AutoToolTip = false,
                ToolTipText = "Volume\n\nDrag to make the camera sound louder or quieter - it changes straight away.\n\n" +
                    "How sound works in MxScout:\n  - You hear ONE camera: the active tile (the one you clicked). Its name bar shows a speaker.\n" +
                    "  - Live tiles play the camera's microphone as it happens; tiles in playback play the recording's sound,\n" +
                    "    in step with the picture at 1x to 4x (faster sounds higher). Above 4x, backwards, paused or while\n" +
                    "    dragging the timeline it's silent.\n  - Click the speaker on a tile's name bar to mute just that camera (shown crossed out).\n" +
                    "  - Only cameras with a microphone (or audio module) that has sound switched on in the camera give sound." };
            // The same text is also registered on the slider control through _tips.
            _tips.SetToolTip(_volume, host.ToolTipText);
            _tool.Items.Add(host);
        }

        private void ToggleMute()
        {
            // Muting and unmuting only flip the stored flag. NotifyChanged and UpdateSoundUi then
            // pass the change on.
            ConfigStore.Config.Settings.SoundMuted = !ConfigStore.Config.Settings.SoundMuted;
            if (!ConfigStore.Config.Settings.SoundMuted)
                // unmuting = the sound output must be usable NOW: rebuild it in case its device vanished
                new Thread(() => Sound.Reopen()) { IsBackground = true }.Start();
            ConfigStore.NotifyChanged("sound");
            UpdateSoundUi();
        }

        /// <summary>Point the sound output at the active tile's camera; every other tile goes quiet.</summary>
        private void UpdateSoundTarget()
        {
            // Without the audio right, active is null: no tile is audible and Sound.Target becomes
            // null.
            CameraTile? active = Users.Can(Perm.Audio) ? _grid.ActiveTile : null;
            foreach (var t in _grid.Tiles)
                t.Audible = ReferenceEquals(t, active) && t.Camera != null;
            // The output is pointed at the active tile's AudioSource, or at null when there is no
            // active tile.
            Sound.Target = active?.AudioSource;
        }

        /// <summary>The speaker button and the tile icons, right after a change.</summary>
        private void UpdateSoundUi()
        {
            bool muted = ConfigStore.Config.Settings.SoundMuted;
            // The new icon is put in place before the old one is disposed, so the button never
            // holds a disposed image. Disposing frees the replaced bitmap.
            var old = _tbMute!.Image; _tbMute.Image = Icons.Speaker(Dpi.S(22), muted); old?.Dispose();
            // The button shows as pressed while muted.
            _tbMute.Checked = muted;
            foreach (var t in _grid.Tiles)
            {
                // Only tiles that are audible or whose camera is muted show a speaker, so only
                // those are redrawn. A tile with no camera counts as not muted.
                if (!t.Audible && !(t.Camera?.AudioMuted ?? false)) continue;
                t.Dirty = true;   // the speaker's on-state changed
                t.Invalidate();
            }
        }

        private void BuildToolbar()
        {
            _tool.ShowItemToolTips = true;
            // Scan, Pending Adoption, Live and Playback show their labels next to their icons. The
            // other buttons show only an icon.
            TB("scan", "Scan for Cameras", "Find the MOBOTIX cameras on your network(s), enter their passwords and add them to MxScout, optionally with a ready-made layout (Ctrl+F).", (s, e) => ShowScan(), true);
            _tbPending = TB("camera", "Pending Adoption", "MOBOTIX cameras MxScout found on your network that it doesn't manage yet - brand-new cameras, or cameras that were removed from MxScout. Like UniFi: click to see them and Adopt them (or Ignore them).\n\nMxScout keeps watching for them all the time (every 3 seconds, plus a full sweep every minute). The number shows how many are waiting.", (s, e) => ShowPending(), true);
            TB("addcam", "Add Camera by Address", "Add a single camera by typing its IP address or DNS name.", (s, e) => AddCameraByAddress());
            _tool.Items.Add(new ToolStripSeparator());
            TB("newlayout", "New Layout", "Make a new, empty layout (a page of cameras) in the Layouts tree. Then drag cameras onto it from VIDEO SOURCES (Ctrl+L).", (s, e) => NewLayout(null, null));
            TB("newfolder", "New Folder", "Make a folder in the Layouts tree to group layouts, e.g. one per dealership.", (s, e) => NewFolder(null));
            _tool.Items.Add(new ToolStripSeparator());
            // The grid and mode buttons are kept in fields.
            _tbGridAuto = TB("gridauto", "Auto Grid", "Arrange the layout automatically: MxScout picks the rows and columns that make every picture as big as possible.", (s, e) => SetGrid(GridMode.Auto, 0, 0));
            _tbGrid1 = TB("grid1", "1 x 1", "Show the layout one camera at a time (the first camera; drag another into it to swap).", (s, e) => SetGrid(GridMode.Fixed, 1, 1));
            _tbGrid2 = TB("grid2", "2 x 2", "Fixed 2 x 2 grid (4 tiles).", (s, e) => SetGrid(GridMode.Fixed, 2, 2));
            _tbGrid3 = TB("grid3", "3 x 3", "Fixed 3 x 3 grid (9 tiles).", (s, e) => SetGrid(GridMode.Fixed, 3, 3));
            _tbGrid4 = TB("grid4", "4 x 4", "Fixed 4 x 4 grid (16 tiles). More shapes (4x5, 6x6, custom) in Layout > Grid.", (s, e) => SetGrid(GridMode.Fixed, 4, 4));
            _tool.Items.Add(new ToolStripSeparator());
            _tbLive = TB("live", "Live", "Switch the SELECTED tile(s) back to live video (F5).\nSelect a tile by clicking it; Ctrl+click to select several, Ctrl+A for all.", (s, e) => SetMode(ViewMode.Live), true);
            _tbPlayback = TB("playback", "Playback", "Play back the recordings of the SELECTED tile(s) (F6) - the other tiles keep showing live video.\nSelect a tile by clicking it (yellow frame); Ctrl+click to select several, Ctrl+A for all.\nThe play controls and timeline appear below the grid and move the selected tiles that are in playback.\nEach tile's name bar says LIVE or PLAYBACK.", (s, e) => SetMode(ViewMode.Playback), true);
            TB("replay", "Instant Replay", "Jump back one minute and play (Ctrl+R) - for \"what just happened?\".", (s, e) => InstantReplay(60));
            TB("export", "Export", "Save recordings to MP4 or the original MOBOTIX .MXG (Ctrl+E).", (s, e) => ShowExport());
            _tool.Items.Add(new ToolStripSeparator());
            TB("snapshot", "Snapshot", "Save the active camera's current picture as a JPEG in Pictures\\MxScout Snapshots (Ctrl+S).", (s, e) => Snapshot(_grid.ActiveTile));
            TB("fullscreen", "Full Screen", "Fill the whole screen with the cameras (F11). Esc to come back.", (s, e) => ToggleFullScreen());
            _tool.Items.Add(new ToolStripSeparator());
            // The sound controls sit between two separators, after Full Screen and before
            // Settings.
            BuildSoundControls();
            _tool.Items.Add(new ToolStripSeparator());
            TB("settings", "Settings", "Frame rates, bandwidth saving, tile look, recording locations. Changes apply immediately.", (s, e) => ShowSettings(0));
            TB("help", "Keyboard Shortcuts", "List of keyboard shortcuts (F1).", (s, e) => ShowShortcuts());
            // UpdateModeButtons runs last, once the Live and Playback buttons exist.
            UpdateModeButtons();
        }

        private void BuildStatusBar()
        {
            // The status items appear in this order, left to right, with separators between the
            // groups.
            _statusBar.Items.AddRange(new ToolStripItem[]
            {
                _stLayout, new ToolStripSeparator(), _stCamera, _stMode,
                new ToolStripSeparator(), _stNet, new ToolStripSeparator(), _stUser, _stClock
            });
            // The status bar items get their tooltips through _statusTips.
            _statusTips.Attach(_statusBar);
            // The network label's tooltip is set here, after the items are added.
            _stNet.ToolTipText = "Video data arriving from all cameras right now (live mode).";
        }

        private void ToggleSources()
        {
            var set = ConfigStore.Config.Settings;
            // Only the stored flag is flipped here. ApplySections then lays the sections out again
            // from the settings.
            set.NavSourcesOpen = !set.NavSourcesOpen;
            ApplySections();
        }

        private void FitKnownColumns()
        {
            // With fewer than three columns there is nothing to fit.
            if (_known.Columns.Count < 3) return;
            int client = _known.ClientSize.Width - 2;
            int miss = Dpi.S(100), rec = Dpi.S(56);
            _known.Columns[1].Width = miss;
            _known.Columns[2].Width = rec;
            // Columns 1 and 2 get fixed, DPI-scaled widths, and column 0 takes the rest but never
            // less than Dpi.S(80). At 100% scaling with a 400-pixel client area: 398 - 100 - 56 =
            // 242 for column 0. With 200 pixels, 198 - 156 = 42, which is raised to 80.
            _known.Columns[0].Width = Math.Max(Dpi.S(80), client - miss - rec);
        }

        /// <summary>One folding section of the left-hand column: click to fold.</summary>
        private SectionBar SectionHeader(string text, Func<bool> open, Action toggle)
        {
            var bar = new SectionBar(text);
            // Tag holds a refresh action that reads open() into bar.Open. The bar's fold state
            // changes only when that action runs.
            bar.Tag = new Action(() => bar.Open = open());
            // A click only calls toggle. The bar does not change its own Open state here.
            bar.Click += (s, e) => toggle();
            _tips.SetToolTip(bar, "Click to fold this section away (or open it again) - the other sections get the room. Remembered.");
            return bar;
        }
    }
}
