/*
 * A settings window whose four tabs bind check boxes, number boxes and a text box directly to the
 * shared settings object. Each change is written into that object and announced through
 * ConfigStore as it happens, so there is no apply or cancel step. Small helpers build the
 * two-column tab pages and the bound controls, attach tooltips from the caller's ToolTip, and
 * clamp stored numbers into each box's range. On the recordings tab, adding or removing a location
 * saves it, redraws the list and starts a background library rescan; the library's Rescanned event
 * then rewrites the status line on the UI thread. The start-up tab can copy the configuration
 * repository to a new folder before pointing the setting at it, and ShareDialog collects a network
 * share path and an optional login.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// All controls are built once in the constructor. Each bound control closes over a setter
    /// lambda that writes to S, so the form keeps no copy of the settings and closing it discards
    /// nothing.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Read again on every access, so setter lambdas created at construction write to whatever
        /// Settings object ConfigStore.Config holds at the moment of the change.
        /// </summary>
        private AppSettings S => ConfigStore.Config.Settings;
        /// <summary>
        /// One row per entry of RecordingLocations, in the same order. The Remove button relies on
        /// the selected row index being the index into that list.
        /// </summary>
        private readonly ListBox _locs = new ListBox { IntegralHeight = false, Height = Dpi.S(130), Width = Dpi.S(520) };
        /// <summary>
        /// Status line under the location list, rewritten by Rescan and SetStatusText. A maximum
        /// width with height 0 lets long text wrap onto more lines instead of growing sideways.
        /// </summary>
        private readonly Label _locStatus = new Label { AutoSize = true, MaximumSize = Dpi.Sz(560, 0), ForeColor = Color.DimGray };
        /// <summary>
        /// Tooltip owner supplied by the caller; every helper here registers its tips on it.
        /// </summary>
        private readonly ToolTip _tips;

        public SettingsForm(ToolTip tips)
        {
            _tips = tips;
            Text = "MxScout - Settings (changes apply immediately)";
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9));
            // Sizes and the font already come from the Dpi helpers, so automatic form scaling is
            // switched off.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = Dpi.Sz(680, 560);
            MinimumSize = Dpi.Sz(600, 480);
            ShowInTaskbar = false;

            // Tabs appear in the order they are added: Live View, Tiles, Recordings, Start-up.
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(LiveTab());
            tabs.TabPages.Add(TilesTab());
            tabs.TabPages.Add(RecordingsTab());
            tabs.TabPages.Add(StartupTab());
            Controls.Add(tabs);

            // The fill-docked tab control was added first, so WinForms docks this bottom panel
            // before it and the tabs take only the space left above. RightToLeft flow puts Close
            // at the right edge with the note to its left.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = Dpi.Pad(8) };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK, MinimumSize = Dpi.Sz(90, 0) };
            bottom.Controls.Add(close);
            bottom.Controls.Add(new Label { Text = "Every change is saved and used right away.", AutoSize = true, ForeColor = Color.DimGray, Padding = Dpi.Pad(0, 6, 20, 0) });
            Controls.Add(bottom);
            // Enter and Esc both close the form with OK, because every edit is already saved and
            // there is nothing to cancel.
            AcceptButton = close;
            CancelButton = close;

            // The event handler may be reached while a rescan started from anywhere is running.
            // OnRescanned therefore checks the form's handle state before touching controls.
            RecordingLibrary.Rescanned += OnRescanned;
            // Unhooked on close so the library's event no longer reaches this form after it is
            // gone.
            FormClosed += (s, e) => RecordingLibrary.Rescanned -= OnRescanned;
        }

        /// <summary>
        /// Called after every setter. The "settings" tag separates these notifications from the
        /// "cameras" one sent by ImportCameras.
        /// </summary>
        private static void Changed() => ConfigStore.NotifyChanged("settings");

        /// <summary>
        /// Two columns, so a label and its control fill one row. AutoScroll lets long pages scroll
        /// in a small window.
        /// </summary>
        private TableLayoutPanel Page() => new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = Dpi.Pad(12), AutoScroll = true };

        /// <summary>
        /// Adds the label first and the control second, so they land in columns 0 and 1 of the next
        /// row. The same tip goes on both so hovering either one shows it.
        /// </summary>
        private void Add(TableLayoutPanel p, string label, Control c, string tip)
        {
            var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Padding = Dpi.Pad(0, 5, 8, 0) };
            p.Controls.Add(l);
            p.Controls.Add(c);
            _tips.SetToolTip(l, tip);
            _tips.SetToolTip(c, tip);
        }

        /// <summary>
        /// Spans both columns so check boxes, buttons and rows take a full line. The tip is
        /// optional and skipped when null.
        /// </summary>
        private void AddWide(TableLayoutPanel p, Control c, string tip = null)
        {
            p.SetColumnSpan(c, 2);
            p.Controls.Add(c);
            if (tip != null) _tips.SetToolTip(c, tip);
        }

        /// <summary>
        /// Checked is set in the initializer before the handler is attached, so building the box
        /// neither writes nor notifies. After that, each toggle calls set and then Changed.
        /// </summary>
        private CheckBox Check(string text, bool value, Action<bool> set)
        {
            var c = new CheckBox { Text = text, Checked = value, AutoSize = true };
            c.CheckedChanged += (s, e) => { set(c.Checked); Changed(); };
            return c;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value, and Value is clamped, because NumericUpDown
        /// throws for a value outside its range. Example: a stored FpsSingle of 50 with range 1-30
        /// shows as 30, though the setting stays 50 until the box is changed.
        /// </summary>
        private NumericUpDown Num(int min, int max, int value, Action<int> set)
        {
            var n = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = Dpi.S(70) };
            // Fires on each step or edit. DecimalPlaces is left at 0, so the cast drops nothing.
            n.ValueChanged += (s, e) => { set((int)n.Value); Changed(); };
            return n;
        }

        // ---- Live View ---------------------------------------------------------

        private TabPage LiveTab()
        {
            var tab = new TabPage("Live View");
            var p = Page();
            tab.Controls.Add(p);

            AddWide(p, Check("Auto-throttle: smaller pictures and fewer frames per second when many cameras are on screen", S.AutoThrottle, v => S.AutoThrottle = v),
                "Recommended. With auto-throttle on, each tile asks its camera for a picture just big enough for the tile:\n" +
                "  - one camera filling the screen: the full picture at the 'single camera' rate\n" +
                "  - medium tiles: 640x480 previews;  small tiles: 320x240 previews\n" +
                "and lower frame rates on bigger grids. A 30-camera wall then uses a fraction of the network a 'full everything' wall would.\n\n" +
                "Off: every camera always sends full pictures at the single-camera rate (heavy on the network with many cameras).");
            // The four frame-rate boxes cover one camera, 2-4, 5-16 and 17 or more cameras. Each
            // is limited to 1-30.
            Add(p, "Frames/second, one camera:", Num(1, 30, S.FpsSingle, v => S.FpsSingle = v),
                "Frame rate when one camera fills the grid (double-click a tile, or click a camera in the tree).");
            Add(p, "Frames/second, 2-4 cameras:", Num(1, 30, S.FpsSmallGrid, v => S.FpsSmallGrid = v),
                "Frame rate per camera when 2 to 4 cameras are on screen.");
            Add(p, "Frames/second, 5-16 cameras:", Num(1, 30, S.FpsMediumGrid, v => S.FpsMediumGrid = v),
                "Frame rate per camera when 5 to 16 cameras are on screen.");
            Add(p, "Frames/second, 17+ cameras:", Num(1, 30, S.FpsLargeGrid, v => S.FpsLargeGrid = v),
                "Frame rate per camera when more than 16 cameras are on screen.");
            // JPEG quality is limited to 10-100, matching the range the tooltip states.
            Add(p, "Preview picture quality:", Num(10, 100, S.PreviewQuality, v => S.PreviewQuality = v),
                "JPEG quality (10-100) the cameras use for the smaller preview pictures. Lower = less network, blockier picture. 60 is a good balance.\n" +
                "Full-size pictures always use the camera's own quality setting.");
            AddWide(p, Check("Stop video while MxScout is minimized (saves network)", S.PauseWhenMinimized, v => S.PauseWhenMinimized = v),
                "When MxScout is minimized to the taskbar it stops pulling video from the cameras, and picks up again instantly when you restore it.");
            return tab;
        }

        // ---- Tiles -------------------------------------------------------------

        private TabPage TilesTab()
        {
            var tab = new TabPage("Tiles");
            var p = Page();
            tab.Controls.Add(p);
            AddWide(p, Check("Show the camera name bar on each tile", S.ShowNames, v => S.ShowNames = v),
                "The dark bar at the top of each tile with the camera's name, and LIVE or the recording's date and time.");
            AddWide(p, Check("Keep the picture's shape (black bars) instead of stretching it to fill the tile", S.KeepAspect, v => S.KeepAspect = v),
                "On: pictures keep their real proportions, with black bars if the tile is a different shape.\nOff: pictures are stretched to fill each tile completely.");
            AddWide(p, Check("Show technical info on tiles (stream size, frames per second, data used)", S.ShowStats, v => S.ShowStats = v),
                "Adds a small line at the bottom of each live tile: the picture size and frame rate being asked for, the frame rate actually arriving, and how much data that camera has sent. Handy for checking bandwidth.");
            // A gap of 0 to 20 pixels, where 0 means tiles touch.
            Add(p, "Gap between tiles (pixels):", Num(0, 20, S.TileGap, v => S.TileGap = v),
                "Thin dark line between tiles. 0 = tiles touch.");
            return tab;
        }

        // ---- Recordings --------------------------------------------------------

        private TabPage RecordingsTab()
        {
            var tab = new TabPage("Recordings");
            var p = Page();
            tab.Controls.Add(p);

            AddWide(p, new Label
            {
                AutoSize = true,
                MaximumSize = Dpi.Sz(600, 0),
                Text = "Where your MOBOTIX cameras save their recordings (a NAS / file-server share, a mapped drive, or a local folder). " +
                       "Add the folder that holds the camera folders (named like 10_12_154_52). MxScout matches each camera to its folder by itself."
            });
            // Filled before the list box is added, so its rows exist when the tab is first shown.
            RefreshLocs();
            AddWide(p, _locs, "Recording locations MxScout looks in. Select one and click Remove to forget it.");
            var buttons = new FlowLayoutPanel { AutoSize = true };
            var add = new Button { Text = "Add Folder / Drive...", AutoSize = true };
            var addShare = new Button { Text = "Add Network Share...", AutoSize = true };
            var remove = new Button { Text = "Remove", AutoSize = true };
            var rescan = new Button { Text = "Look Again", AutoSize = true };
            var importBtn = new Button { Text = "Add Cameras Found in Recordings...", AutoSize = true };
            // The buttons sit in one flow row spanning both columns. Their handlers are wired
            // further down, after the status label is placed.
            buttons.Controls.AddRange(new Control[] { add, addShare, remove, rescan, importBtn });
            AddWide(p, buttons);
            _tips.SetToolTip(add, "Pick a folder or drive letter (e.g. Z:\\ mapped to the NAS) that holds the camera folders.");
            _tips.SetToolTip(addShare, "Type a network share like \\\\NAS01\\Mobotix, with an optional user name and password if the share needs its own login.\n" +
                                       "(If Windows can already open the share, leave the login blank.)");
            _tips.SetToolTip(remove, "Forget the selected location. Nothing on the server is touched.");
            _tips.SetToolTip(rescan, "List the camera folders in every location again (new cameras appear automatically every time MxScout starts, too).");
            _tips.SetToolTip(importBtn, "Add every camera that has recordings but isn't in your Video Sources yet, using the name and IP address stored with its recordings. Handy to get all your cameras into MxScout in one go.");
            AddWide(p, _locStatus);

            add.Click += (s, e) =>
            {
                var dlg = new FolderBrowserDialog { Description = "Pick the folder or drive that holds the MOBOTIX camera folders (named like 10_12_154_52)." };
                // The dialog is disposed by the using statement. Only an OK result adds the picked
                // path as a location without a login.
                using (dlg) if (dlg.ShowDialog(this) == DialogResult.OK)
                    AddLocation(new RecordingLocation { Path = dlg.SelectedPath });
            };
            addShare.Click += (s, e) => AddShare();
            remove.Click += (s, e) =>
            {
                // SelectedIndex is -1 when nothing is selected, so there is nothing to remove.
                if (_locs.SelectedIndex < 0) return;
                // Safe as an index only because RefreshLocs keeps the rows in RecordingLocations
                // order.
                S.RecordingLocations.RemoveAt(_locs.SelectedIndex);
                Changed();
                RefreshLocs();
                // A rescan follows so the status line reflects only the remaining locations.
                Rescan();
            };
            rescan.Click += (s, e) => Rescan();
            importBtn.Click += (s, e) => ImportCameras();
            // Runs during construction, before the form has a window handle. OnRescanned therefore
            // fills the status label directly instead of through BeginInvoke.
            OnRescanned();

            AddWide(p, Check("Add every camera folder found here to Video Sources automatically", S.AutoAddRecordingFolders, v => S.AutoAddRecordingFolders = v),
                "On (recommended): every camera folder in your recording locations shows up in Video Sources by itself.\n" +
                "  - A folder that belongs to one of your cameras is linked to that camera - its recordings play on that camera's tile.\n" +
                "  - A folder with no camera in MxScout (an old or replaced camera, or one on another network) is added as recordings only, with a film icon.\n" +
                "  - When you later add the camera itself, its recordings-only entry is merged into it, and your layouts follow.\n\n" +
                "Off: only cameras you add yourself show their recordings.");
            var unignore = new Button { Text = "Bring Back Removed Recording Folders", AutoSize = true };
            _tips.SetToolTip(unignore, "Recording folders you removed from Video Sources are not added again automatically. Click to add them back.");
            unignore.Click += (s, e) =>
            {
                // The count is taken before clearing so the message can say how many folders come
                // back; with 0 it reports that none were removed.
                int n = S.IgnoredRecordingFolders.Count;
                S.IgnoredRecordingFolders.Clear();
                Changed();
                MessageBox.Show(this, n == 0 ? "No recording folders were removed." : n + " recording folder(s) will be added back.", "Recordings");
            };
            AddWide(p, unignore);
            AddWide(p, Check("Include the camera's sound in MP4 exports", S.ExportSound, v => S.ExportSound = v),
                "MOBOTIX cameras with a microphone record sound along with the video. Untick to make silent MP4s.");
            var exp = new TextBox { Width = Dpi.S(380), Text = S.ExportFolder };
            // Trimmed and saved on every keystroke, so each typed character sends a notification.
            exp.TextChanged += (s, e) => { S.ExportFolder = exp.Text.Trim(); Changed(); };
            var expRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var expLabel = new Label { Text = "Export folder:", AutoSize = true, Padding = Dpi.Pad(0, 5, 8, 0) };
            expRow.Controls.Add(expLabel);
            expRow.Controls.Add(exp);
            // The label and the whole row share this tip, so hovering either part shows it.
            _tips.SetToolTip(expLabel, "Where exported videos are saved. Leave blank for  Videos\\MxScout Exports.");
            AddWide(p, expRow, "Where exported videos are saved. Leave blank for  Videos\\MxScout Exports.");
            return tab;
        }

        // A plain recursive copy (used to move the configuration repository; the destination may not exist yet).
        private static void CopyTree(string from, string to)
        {
            // The destination is created first, so it exists even when the source is missing and
            // the method returns early.
            System.IO.Directory.CreateDirectory(to);
            if (!System.IO.Directory.Exists(from)) return;
            // Directories are recreated before any file is copied, so empty folders are kept and
            // every copy has a parent folder.
            foreach (string d in System.IO.Directory.GetDirectories(from, "*", System.IO.SearchOption.AllDirectories))
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(to, d.Substring(from.Length).TrimStart('\\', '/')));
            foreach (string f in System.IO.Directory.GetFiles(from, "*", System.IO.SearchOption.AllDirectories))
            {
                // The relative part comes from cutting off the source prefix and any leading
                // separator. Example: from C:\Repo, file C:\Repo\cam1\v2.txt becomes cam1\v2.txt
                // under the destination.
                string dest = System.IO.Path.Combine(to, f.Substring(from.Length).TrimStart('\\', '/'));
                // Files that already exist at the destination are left as they are, not
                // overwritten.
                if (!System.IO.File.Exists(dest)) System.IO.File.Copy(f, dest);
            }
        }

        private void AddShare()
        {
            // The dialog is disposed after its values are read. A result other than OK adds
            // nothing.
            using (var dlg = new ShareDialog(_tips))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The password is stored only in the form Secrets.Protect returns, never as
                    // typed.
                    var loc = new RecordingLocation { Path = dlg.Path, User = dlg.User, PasswordProtected = Secrets.Protect(dlg.Password) };
                    // Connect returns a message. A non-empty one is shown as a warning, but the
                    // location is still added so it can work once the share is reachable.
                    string why = ShareLogin.Connect(loc);
                    if (why.Length > 0) MessageBox.Show(this, why, "Network Share", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    AddLocation(loc);
                }
        }

        private void AddLocation(RecordingLocation loc)
        {
            // Duplicates are ignored by comparing paths case-insensitively without trailing
            // backslashes. Example: Z:\Recordings\ and z:\recordings count as the same location.
            if (S.RecordingLocations.Any(l => l.Path.TrimEnd('\\').Equals(loc.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) return;
            S.RecordingLocations.Add(loc);
            Changed();
            RefreshLocs();
            // Save, redraw the list, then rescan, in that order, so the status line describes the
            // new set of locations.
            Rescan();
        }

        private void RefreshLocs()
        {
            // The list is rebuilt from scratch each time, keeping row order equal to
            // RecordingLocations.
            _locs.Items.Clear();
            foreach (var l in S.RecordingLocations)
                _locs.Items.Add(l.Path + (l.User.Length > 0 ? "   (login: " + l.User + ")" : ""));
        }

        private void Rescan()
        {
            // Placeholder shown until the Rescanned event leads to SetStatusText replacing it.
            _locStatus.Text = "Looking for camera folders...";
            // The scan runs off the UI thread. IsBackground keeps an unfinished scan from holding
            // the process open after the app exits.
            var t = new System.Threading.Thread(() => RecordingLibrary.Rescan()) { IsBackground = true };
            t.Start();
        }

        private void OnRescanned()
        {
            // Once the form is disposed, a handle that still exists means nothing is done. With no
            // handle yet, as during construction, the text is set directly on the calling thread.
            if (IsDisposed || !IsHandleCreated) { if (!IsHandleCreated) SetStatusText(); return; }
            // BeginInvoke queues SetStatusText onto the UI thread. An exception, for example if
            // the handle is destroyed between the check and the call, is swallowed.
            try { BeginInvoke(new Action(SetStatusText)); } catch { }
        }

        private void SetStatusText()
        {
            var cams = RecordingLibrary.Cameras;
            var cfg = ConfigStore.Config;
            // A configured camera counts as linked when RecordingLibrary.Match finds a folder for
            // it.
            int matched = cfg.Cameras.Count(c => RecordingLibrary.Match(c) != null);
            // With no locations the line reads only "No locations yet.". Otherwise it gives the
            // folder count and linked count, plus any LastError text on a second line.
            _locStatus.Text = S.RecordingLocations.Count == 0
                ? "No locations yet."
                : $"Found {cams.Count} camera folder(s) with recordings. {matched} of your {cfg.Cameras.Count} camera(s) are linked to their recordings."
                  + (RecordingLibrary.LastError.Length > 0 ? "\nProblems: " + RecordingLibrary.LastError : "");
        }

        private void ImportCameras()
        {
            var cfg = ConfigStore.Config;
            // Keeps each library camera that no configured camera matches. The Match result is
            // compared with ==.
            var missing = RecordingLibrary.Cameras.Where(a => !cfg.Cameras.Any(c => RecordingLibrary.Match(c) == a)).ToList();
            if (missing.Count == 0)
            {
                MessageBox.Show(this, "Every camera with recordings is already in your Video Sources.", "Add Cameras");
                return;
            }
            // The prompt lists at most 30 cameras, adding "..." when there are more. Any answer
            // but Yes adds nothing.
            if (MessageBox.Show(this, $"Add these {missing.Count} camera(s) to Video Sources?\n\n" +
                    string.Join("\n", missing.Take(30).Select(a => "   " + a.Display + (a.ErdIp.Length > 0 ? "   " + a.ErdIp : ""))) +
                    (missing.Count > 30 ? "\n   ..." : "") + "\n\nThey'll use the factory login until you set their passwords (right-click > Camera Properties).",
                    "Add Cameras Found in Recordings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Every missing camera is added, not just the 30 shown, each with Discovery's factory
            // user and protected factory password.
            foreach (var a in missing)
                cfg.Cameras.Add(new Camera
                {
                    Name = a.Display,
                    Host = a.ErdIp.Length > 0 ? a.ErdIp : a.FactoryIp,
                    Mac = a.Mac,
                    User = Discovery.FactoryUser,
                    PasswordProtected = Secrets.Protect(Discovery.FactoryPassword)
                });
            // Sent as "cameras" rather than "settings", because the camera list changed, not a
            // setting.
            ConfigStore.NotifyChanged("cameras");
            // Called directly because this runs from a button click on the UI thread; newly added
            // cameras now count as linked.
            SetStatusText();
        }

        // ---- Start-up ----------------------------------------------------------

        private TabPage StartupTab()
        {
            var tab = new TabPage("Start-up");
            var p = Page();
            tab.Controls.Add(p);
            AddWide(p, Check("Re-open the layout that was showing when MxScout closed", S.ReopenLastLayout, v => S.ReopenLastLayout = v),
                "When MxScout starts it shows the same layout you were watching last time.");
            AddWide(p, Check("Keep watching the network for new MOBOTIX cameras (Pending Adoption)", S.WatchForCameras, v => S.WatchForCameras = v),
                "Like UniFi: MxScout keeps an eye out for MOBOTIX cameras it doesn't manage yet - brand-new ones, or ones removed from MxScout - and lists them " +
                "under Pending Adoption on the toolbar.\n" +
                "It checks every 3 seconds (at no cost to the network) and sweeps the networks you last scanned once a minute. It also follows adopted cameras that get a new IP address and shows which are online.");
            AddWide(p, Check("Healing mode: find cameras by their MAC address when their IP address changes", S.HealingMode, v => S.HealingMode = v),
                "When a camera stops answering, MxScout hunts for it by its hardware (MAC) address - in this PC's network table, with Bonjour and a quick sweep of your networks - " +
                "straight away, then after 30 seconds, 2 minutes and every 5 minutes.\n\n" +
                "Found at a new IP address (e.g. the router gave it a different one): MxScout updates the camera and reconnects - no need to add it again. The status bar says what happened.\n" +
                "Found on a different subnet: the tile says so; Scan for Cameras > Set Network Address brings it back.\n\n" +
                "Works even if watching for new cameras is off. Cameras added by a DNS name aren't hunted (the name follows the camera by itself).");
            AddWide(p, Check("Back up every camera's settings automatically once a day (configuration repository)", S.ConfigRepoAuto, v => S.ConfigRepoAuto = v),
                "MxScout always backs up a camera's settings before and after every change it makes. Ticked, it also checks every camera it can log in to as admin once a day and keeps a new version when anything changed - so changes made in the camera's own web pages or by other programs are caught too (marked \"changed outside MxScout\").\n\n" +
                "See them with right-click a camera > Configuration History.");
            // Read-only: the folder changes only through Move..., which copies the history first.
            var repoBox = new TextBox { Width = Dpi.S(330), Text = ConfigRepo.Root, ReadOnly = true };
            var repoMove = new Button { Text = "Move...", AutoSize = true };
            var repoOpen = new Button { Text = "Open", AutoSize = true };
            var repoRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var repoLabel = new Label { Text = "Configuration repository:", AutoSize = true, Padding = Dpi.Pad(0, 5, 8, 0) };
            repoRow.Controls.AddRange(new Control[] { repoLabel, repoBox, repoMove, repoOpen });
            string repoTip = "Where MxScout keeps every camera's settings history - one folder per camera, one file per version.\n" +
                "Normally in MxScout's own data folder (" + System.IO.Path.Combine(ConfigStore.Folder, "Config Repository") + ") - not in the Windows Temp folder, because Disk Cleanup empties that.\n" +
                "Move... puts it somewhere else (e.g. a NAS share, so it's backed up with everything else); the existing history is copied there.";
            _tips.SetToolTip(repoLabel, repoTip);
            _tips.SetToolTip(repoBox, repoTip);
            _tips.SetToolTip(repoMove, repoTip);
            _tips.SetToolTip(repoOpen, "Open the configuration repository folder in Explorer.");
            // The folder is created first so Explorer has something to open. Any error from either
            // step is ignored.
            repoOpen.Click += (s2, e2) => { try { System.IO.Directory.CreateDirectory(ConfigRepo.Root); System.Diagnostics.Process.Start("explorer.exe", '"' + ConfigRepo.Root + '"'); } catch { } };
            repoMove.Click += (s2, e2) =>
            {
                // The browser opens at the current repository root.
                using (var dlg = new FolderBrowserDialog { Description = "Where should MxScout keep the cameras' settings history?", SelectedPath = ConfigRepo.Root })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    string oldFolder = ConfigRepo.Root, newFolder = dlg.SelectedPath;
                    // Picking the same folder, ignoring case and trailing separators, changes
                    // nothing.
                    if (string.Equals(oldFolder.TrimEnd('\\', '/'), newFolder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
                    // When copying fails the setting is left unchanged, so the repository keeps
                    // using the old folder.
                    try { CopyTree(oldFolder, newFolder); }
                    catch (Exception ex) { MessageBox.Show(this, "Couldn't copy the history there:\n" + ex.Message, "Configuration Repository", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    S.ConfigRepoFolder = newFolder;
                    // ConfigRepo.Root is read back rather than showing newFolder, so the box shows
                    // the root as it resolves after the setting changes.
                    repoBox.Text = ConfigRepo.Root;
                    Changed();
                    MessageBox.Show(this, "The configuration repository is now in\n" + newFolder + "\n\nThe history was copied there; the old folder was left as it was.", "Configuration Repository");
                }
            };
            AddWide(p, repoRow, repoTip);
            var unignore = new Button { Text = "Show ignored cameras again", AutoSize = true };
            unignore.Click += (s2, e2) =>
            {
                // Same object as S.IgnoredCameras. Cleared ignores show again only after the next
                // background check, as the message says.
                ConfigStore.Config.Settings.IgnoredCameras.Clear();
                Changed();
                MessageBox.Show(this, "Ignored cameras will show under Pending Adoption again within a minute.", "MxScout");
            };
            AddWide(p, unignore, "Forget every camera you clicked \"Ignore\" on, so they appear under Pending Adoption again.");
            AddWide(p, Check("Check for MxScout updates automatically (at start-up and every 6 hours)", S.AutoUpdate, v => S.AutoUpdate = v),
                "When a new version of MxScout is published, a yellow bar appears at the top of the main window offering to update.\n" +
                "Updating takes a few seconds and keeps all your cameras, layouts and settings.\n" +
                "Untick to stop the automatic checks - you can still use Help > Check for Updates Now any time.");
            AddWide(p, Check("When scanning, try the MOBOTIX factory login (admin / meinsm) on cameras with no saved password", S.TryFactoryLogin, v => S.TryFactoryLogin = v),
                "Lets brand-new cameras show a preview immediately in Scan for Cameras. Cameras still using the factory password are flagged.");
            return tab;
        }
    }
    /// <summary>
    /// A modal dialog for a share path plus an optional user and password. AddShare reads its three
    /// properties after an OK result.
    /// </summary>
    public class ShareDialog : DialogBase
    {
        /// <summary>
        /// Prefilled with the UNC prefix so the user types only the server and share.
        /// </summary>
        private readonly TextBox _path = new TextBox { Width = Dpi.S(320), Text = @"\\" };
        private readonly TextBox _user = new TextBox { Width = Dpi.S(200) };
        private readonly TextBox _pass = new TextBox { Width = Dpi.S(200), UseSystemPasswordChar = true };
        /// <summary>
        /// Whitespace and trailing backslashes are removed. Example: "\\server\share\ " becomes
        /// \\server\share, while leaving only the prefix gives an empty string.
        /// </summary>
        public string Path => _path.Text.Trim().TrimEnd('\\');
        public string User => _user.Text.Trim();
        /// <summary>
        /// Returned exactly as typed, with no trimming, since spaces may belong to a password.
        /// </summary>
        public string Password => _pass.Text;

        public ShareDialog(ToolTip tips) : base("Add Network Share")
        {
            Row("Share:", _path, tips, "The network share that holds the camera folders, e.g.  \\\\NAS01\\Mobotix  or  \\\\192.168.0.10\\Video\\Mobotix");
            Row("User (optional):", _user, tips, "Only if the share needs a login Windows doesn't already have. Use DOMAIN\\user or just user.");
            Row("Password:", _pass, tips, "The share's password. Stored encrypted for your Windows account only.");
            // On first show the caret goes after the prefilled prefix, so typing continues the
            // path instead of replacing it.
            Shown += (s, e) => { _path.Focus(); _path.SelectionStart = _path.Text.Length; };
        }
    }
}
