/*
 * Builds the right-click menu for a camera and runs what its items start: browser access,
 * settings, restarts, remote actions, support reports and view modes. It also switches grid tiles
 * between live and playback and keeps the playback bar and timeline in step with them, and it
 * handles snapshots, export, settings and the shortcut list. Network work such as camera actions,
 * report downloads and the recording search runs on background threads and comes back through
 * BeginInvoke, because only the UI thread may touch _stCamera, _bar and _grid. Mode changes follow
 * one path: SetMode switches the tiles, then RefreshModeState shows or hides the bar and refreshes
 * buttons, timeline and title.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI;

/// <summary>The main window: toolbar, camera tree, multi camera grid, playback bar, status bar.</summary>
public partial class MainForm : Form
{
    /// <summary>
    /// Appends to a menu the caller already owns. A recording-only camera gets just two items and a
    /// separator, then returns. A live camera gets the browser, settings, restart, history, log and
    /// event items, then the Camera Actions and View Mode submenus, and a closing separator that
    /// divides them from whatever the caller adds next.
    /// </summary>
    private void AddCameraTools(ContextMenuStrip m, Camera cam)
    {
        if (cam.IsRecordingOnly)
        {
            m.Items.Add(MI("Show Files in Explorer", "folder", Keys.None, (s, e) => ShowRecordingFiles(cam),
                "Opens the folder these recordings are in, in Windows Explorer."));
            m.Items.Add(MI("Play Back", "playback", Keys.None, (s, e) =>
            {
                // The order matters. The grid first shows only this camera, so SetMode picks its
                // tile. SetMode then starts the playback bar, and JumpToRecordings(true) moves the
                // timeline even when it already sits over recordings.
                ShowSingleCamera(cam);
                SetMode(ViewMode.Playback);
                JumpToRecordings(true);
            }, "Shows these recordings on their own and jumps the timeline to them."));
            m.Items.Add(new ToolStripSeparator());
            return;
        }
        // Opens the camera's own address, so the browser handles the login. The item below goes
        // through the local relay instead.
        m.Items.Add(MI("Open Camera Interface", "web", Keys.None, (s, e) => OpenDirect(cam),
            "Opens the camera's own web interface in your browser at the camera's address (" + cam.Host +
            "). The browser asks for the camera's user and password the first time - let the browser remember it and you won't be asked again."));
        m.Items.Add(MI("Open Camera Interface (auto login through MxScout)", null, Keys.None, (s, e) => OpenInterface(cam),
            "Opens the camera's interface already logged in, with no password to type. MxScout does the login for you through a relay on this PC, so the browser shows a 127.0.0.1 address instead of the camera's. Works only while MxScout is running."));
        m.Items.Add(MI("Camera Settings...", "settings", Keys.None,
            (s, e) => { using var f = new CameraSettingsForm(_tips, cam); f.ShowDialog(this); },
            "Change the camera's settings in a form built from the camera's own descriptions; backups and checks included."));
        m.Items.Add(MI("Save Settings and Restart Camera...", null, Keys.None, (s, e) => SaveAndRestart(cam, true),
            "The usual choice. Makes the camera's current settings permanent (like 'Store' in its admin menu), then restarts it so every change takes effect. Offline for about a minute; a window shows each step - safety check, backup, save, restart, waiting for it to come back."));
        m.Items.Add(MI("Restart Camera...", null, Keys.None, (s, e) => SaveAndRestart(cam, false),
            "Just restart (reboot) the camera, without saving anything first - e.g. when it's acting up.\nCareful: settings changed in the camera but not saved permanently are lost. Use Save Settings and Restart Camera to keep them."));
        m.Items.Add(MI("Configuration History...", "replay", Keys.None, (s, e) => new ConfigHistoryForm(_tips, cam).Show(this),
            "Every saved version of this camera's settings (the configuration repository): what changed and when - including changes made outside MxScout - and restore any version. MxScout backs up before and after every change, and checks once a day."));
        m.Items.Add(MI("Camera Logs...", "survey", Keys.None,
            (s, e) => new CameraLogsForm(_tips, cam).Show(this),
            "The camera's system messages, log and status pages - errors in red, warnings in amber."));
        m.Items.Add(MI("Camera Events...", "replay", Keys.None,
            (s, e) => new CameraEventsForm(_tips, cam).Show(this),
            "Browse the events (alarms) stored by the camera itself - thumbnails, details, play and save as MP4. Works without a file server."));
        var cammenu = new ToolStripMenuItem("Camera Actions", Icons.Get("settings", Dpi.S(16)))
        {
            ToolTipText = "Remote commands: find the camera, read its temperature, sync its clock, reboot it..."
        };
        // A null entry in CameraActions.Menu stands for a separator, not an action.
        foreach (var a in CameraActions.Menu)
        {
            if (a == null) { cammenu.DropDownItems.Add(new ToolStripSeparator()); continue; }
            var act = a;
            cammenu.DropDownItems.Add(MI(a.Label, null, Keys.None,
                (s, e) => RunCameraAction(cam, act), a.Tip));
        }
        cammenu.DropDownItems.Add(new ToolStripSeparator());
        cammenu.DropDownItems.Add(MI("Save Support Report...", null, Keys.None,
            (s, e) => SaveSupportReport(cam),
            "Downloads the camera's support report (report.dmp) - the file MOBOTIX support asks for when something is wrong. Needs an admin login; can take a minute."));
        // Available = false hides the whole submenu. It shows when the user holds either the
        // soft-button right or the camera-config right.
        cammenu.Available = Users.Can(Perm.SoftButtons) || Users.Can(Perm.CameraConfig);
        m.Items.Add(cammenu);
        var view = new ToolStripMenuItem("View Mode (180/360 cameras)")
        {
            ToolTipText = "For MOBOTIX hemispheric cameras (Q, D, C, i models): let the camera unroll the fisheye picture into panorama, surround and other views."
        };
        foreach (var mode in CameraActions.ViewModes)
        {
            // An empty Mode string means the normal, unrolled-off view, which is why the status
            // text reads "normal" for it.
            var displayMode = mode.Mode;
            var item = MI(mode.Label, null, Keys.None, (s, e) =>
            {
                cam.DisplayMode = displayMode;
                // The change is announced under the "cameras" key and the grid is rebuilt so that
                // open tiles pick up the new display mode.
                ConfigStore.NotifyChanged("cameras");
                _grid.Rebuild();
                _stCamera.Text = cam.Display + ": view mode " + (displayMode.Length == 0 ? "normal" : mode.Label) + ".";
            }, mode.Tip);
            // A camera whose DisplayMode is null counts as "", so the normal entry shows as
            // checked for it.
            item.Checked = (cam.DisplayMode ?? "") == displayMode;
            view.DropDownItems.Add(item);
        }
        view.Available = Users.Can(Perm.EditLayouts);
        m.Items.Add(view);
        m.Items.Add(new ToolStripSeparator());
    }
    /// <summary>
    /// Asks before anything happens. In the call to StoreAndRestart, the third argument says
    /// whether to store the settings and the fourth whether to restart. Here restart is always
    /// true, so the only choice left is saving or not.
    /// </summary>
    private void SaveAndRestart(Camera cam, bool save)
    {
        var text = save
            ? "Save " + cam.Display + "'s current settings permanently, then restart it?\n\nIt will be offline for about a minute and won't record while it starts. MxScout reconnects by itself."
            : "Restart " + cam.Display + " WITHOUT saving its settings first?\n\nIt will be offline for about a minute. Settings changed in the camera but not saved permanently are lost - choose Save Settings and Restart Camera to keep them.";
        if (MessageBox.Show(this, text, save ? "Save Settings and Restart" : "Restart Camera",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        CameraJobs.StoreAndRestart(this, cam, save, true);
    }
    private void RunCameraAction(Camera cam, CameraAction a)
    {
        // An action with an empty Confirm string runs without a prompt. Any answer but Yes cancels
        // it.
        if (a.Confirm.Length > 0 && MessageBox.Show(this, a.Confirm, cam.Display + " - " + a.Label.TrimEnd('.'),
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The three store and reboot actions go through CameraJobs with the same two flags:
        // storeconfig gives (true, false), store+reboot gives (true, true), and reboot gives
        // (false, true).
        if (a.Action == "storeconfig" || a.Action == "store+reboot" || a.Action == "reboot")
        {
            CameraJobs.StoreAndRestart(this, cam, a.Action != "reboot", a.Action != "storeconfig");
            return;
        }
        _stCamera.Text = cam.Display + ": " + a.Label.TrimEnd('.') + "...";
        // The camera call runs on a background thread so the window stays responsive, and
        // IsBackground keeps that thread from holding the process open at exit. Every status or
        // message box update inside it is posted back with BeginInvoke.
        new System.Threading.Thread(() =>
        {
            System.IDisposable? guard = null;
            // Only actions that change the camera take a guard. A null guard from GuardUi.Begin
            // means the change may not go ahead, so the thread reports "not done" and stops before
            // calling the camera.
            if (a.Changes)
            {
                BeginInvoke(new Action(() => _stCamera.Text =
                    cam.Display + ": checking that it's safe to change the camera..."));
                guard = GuardUi.Begin(this, cam, a.Label.TrimEnd('.'));
                if (guard == null)
                    { BeginInvoke(new Action(() => _stCamera.Text = cam.Display + ": " + a.Label.TrimEnd('.') + " - not done.")); return; }
            }
            var (ok, answer) = CameraActions.Run(cam, a);
            // The change is recorded under the camera's key before the guard is released, so that
            // the change is known as MxScout's own.
            if (a.Changes)
                MxScout.Core.ChangeGuard.NoteOwnChange(MxScout.Core.ChangeGuard.KeyOf(cam));
            guard?.Dispose();
            BeginInvoke(new Action(() =>
            {
                // The status bar shows only the first line of the answer; for example, "A\nB"
                // shows "A". A missing first line gives "". A message box with the full answer
                // appears on failure, or whenever the action is meant to show its answer.
                var first = answer.Split('\n').FirstOrDefault()?.Trim() ?? "";
                _stCamera.Text = cam.Display + ": " + a.Label.TrimEnd('.') + " - " + (ok ? (a.ShowAnswer ? first : "done") : "failed");
                if (!ok || a.ShowAnswer)
                    MessageBox.Show(this, (ok ? "" : "The camera said no.\n\n") + answer,
                        cam.Display + " - " + a.Label.TrimEnd('.'), MessageBoxButtons.OK,
                        ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }));
        }){IsBackground = true}.Start();
    }
    private void SaveSupportReport(Camera cam)
    {
        // The suggested name replaces each run of characters that Windows forbids in file names
        // with one underscore. For example, "Gate: North/East" becomes "Gate_ North_East
        // report.dmp".
        using var sfd = new SaveFileDialog
        {
            FileName = System.Text.RegularExpressions.Regex.Replace(cam.Display, @"[\\/:*?""<>|]+", "_") + " report.dmp",
            Filter = "Support report|*.dmp"
        };
        // The file path is read on the UI thread before the download thread starts, so the thread
        // does not touch the dialog.
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        var file = sfd.FileName;
        _stCamera.Text = cam.Display + ": downloading the support report (can take a minute)...";
        new System.Threading.Thread(() =>
        {
            // A null result means the file was saved. Anything else is error text, which is shown
            // to the user.
            var err = CameraActions.DownloadSupportReport(cam, file);
            BeginInvoke(new Action(() =>
            {
                _stCamera.Text = cam.Display + ": " + (err == null ? "support report saved." : "support report failed.");
                if (err != null) MessageBox.Show(this, err, "Support Report", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
        }){IsBackground = true}.Start();
    }
    private void OpenInterface(Camera cam)
    {
        try
        {
            var url = CameraProxy.UrlFor(cam, "/");
            Browser.Open(url);
            _stCamera.Text = "Opened " + cam.Display + " (" + cam.Host + ")"
                + " in your browser, logged in. The address shown, "
                + url.Replace("http://", "").TrimEnd('/') + ", is MxScout on this PC relaying to the camera.";
        }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't open the camera's interface: " + ex.Message, "Camera Interface"); }
    }
    private void OpenDirect(Camera cam)
    {
        // The URL is built outside the try block so the error message can name it.
        var url = cam.WebUrl("/");
        try { Browser.Open(url); _stCamera.Text = "Opened " + url + " - the browser will ask for the camera's login."; }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't open " + url + ": " + ex.Message, "Camera Interface"); }
    }
    /// <summary>
    /// Opens the adoption dialog modally. Afterwards the camera list is announced as changed and
    /// the tree and known lists are rebuilt, whatever the user did. A layout the dialog created is
    /// selected; otherwise the grid is only rebuilt. The pending button is then refreshed.
    /// </summary>
    private void ShowPending()
    {
        using var f = new ScanForm(_tips, CameraWatcher.Pending);
        f.ShowDialog(this);
        ConfigStore.NotifyChanged("cameras");
        RebuildTree();
        RebuildKnown();
        if (f.CreatedLayout != null) SelectLayout(f.CreatedLayout); else _grid.Rebuild();
        UpdatePendingButton();
    }
    /// <summary>
    /// Assigns only when the text differs, so repeated calls with the same text leave the item
    /// alone.
    /// </summary>
    static void SetStatusText(ToolStripItem item, string text)
    {
        if (item.Text != text) item.Text = text;
    }
    /// <summary>
    /// _pendingShown caches the last count, so an unchanged count returns at once. The bold font is
    /// created on first need and reused through ??=.
    /// </summary>
    private void UpdatePendingButton()
    {
        int n = CameraWatcher.PendingCount;
        if (n == _pendingShown) return;
        _pendingShown = n;
        _tbPending.Text = n > 0 ? $"Pending Adoption ({n})" : "Pending Adoption";
        _tbPending.BackColor = n > 0 ? Color.FromArgb(255, 220, 90) : SystemColors.Control;
        _tbPending.Font = n > 0 ? (_boldToolFont ??= new Font(_tool.Font, FontStyle.Bold)) : _tool.Font;
    }
    private void SetMode(ViewMode mode)
    {
        // Playback needs its own permission. A refusal is explained in the status bar, and no tile
        // changes mode.
        if (mode == ViewMode.Playback && !Users.Check(Perm.Playback, "playback"))
        { _stCamera.Text = "Not allowed for " + Users.Who + ": playing recordings."; return; }
        // The targets are the selected tiles that hold a camera. With none selected, the active
        // tile is used instead. With neither, nothing changes.
        var selected = _grid.SelectedTiles.Where(t => t.Camera != null).ToList();
        if (selected.Count == 0 && _grid.ActiveTile?.Camera != null) selected.Add(_grid.ActiveTile);
        if (selected.Count == 0) return;
        // The bar is started before the tiles switch, so the new playback tiles have a position to
        // request.
        if (mode == ViewMode.Playback && !_bar.Visible) StartBar();
        _grid.SetTilesMode(selected, mode);
        RefreshModeState();
    }
    /// <summary>
    /// The first start lands one minute before now. Later starts keep the bar's last position,
    /// because _playbackStarted stays true after hiding.
    /// </summary>
    private void StartBar()
    {
        _bar.Visible = true;
        _bar.Start(_playbackStarted ? _bar.Position : DateTime.Now.AddMinutes(-1));
        _playbackStarted = true;
    }
    /// <summary>
    /// The bar is visible exactly when some tile is in playback. While one is, the tiles are asked
    /// for pictures at the bar's position and the timeline's archives are refreshed.
    /// </summary>
    private void RefreshModeState()
    {
        bool any = _grid.AnyPlayback;
        if (any && !_bar.Visible) StartBar();
        else if (!any && _bar.Visible) { _bar.Stop(); _bar.Visible = false; }
        if (any)
        {
            _grid.PlaybackRequestNew(_bar.Position);
            UpdateTimelineArchives();
        }
        UpdateModeButtons();
        UpdateTitleAndStatus();
    }
    private void EnsurePlayback()
    {
        // Switches when a selected camera tile is still live, or when no tile at all is in
        // playback. Otherwise the current playback is left alone.
        if (_grid.SelectedTiles.Any(t => t.Camera != null && t.Mode != ViewMode.Playback) || !_grid.AnyPlayback)
            SetMode(ViewMode.Playback);
    }
    private void InstantReplay(int seconds)
    {
        EnsurePlayback();
        // With seconds = 60 at 10:00:00, this goes to 09:59:00 and plays forward at speed 1.
        _bar.GoTo(DateTime.Now.AddSeconds(-seconds));
        _bar.Play(1);
    }
    private void GoToDate()
    {
        // Playback is ensured first, so the picker starts from a running bar's position.
        EnsurePlayback();
        using var d = new DialogBase("Go to Date and Time");
        var dtp = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "ddd MMM d, yyyy  h:mm:ss tt",
            Width = Dpi.S(260),
            Value = _bar.Position
        };
        // The picker goes into the first TableLayoutPanel of DialogBase. It is read only if the
        // user confirms with OK.
        d.Controls.OfType<TableLayoutPanel>().First().Controls.Add(dtp);
        if (d.ShowDialog(this) == DialogResult.OK)
            _bar.GoTo(dtp.Value);
    }
    private void UpdateModeButtons()
    {
        // The active tile's mode wins when it holds a camera. Otherwise the form-wide _mode
        // decides. Toolbar and menu checks are kept identical.
        var m = _grid.ActiveTile?.Camera != null ? _grid.ActiveTile.Mode : _mode;
        _tbLive.Checked = m == ViewMode.Live;
        _tbPlayback.Checked = m == ViewMode.Playback;
        _miLive.Checked = m == ViewMode.Live;
        _miPlayback.Checked = m == ViewMode.Playback;
    }
    /// <summary>
    /// Collects the distinct archives behind playback tiles and reads the bar position on the UI
    /// thread. The search itself then runs off it.
    /// </summary>
    private void JumpToRecordings(bool always)
    {
        var archives = _grid.Tiles.Where(t => t.Camera != null && t.Mode == ViewMode.Playback)
            .Select(t => RecordingLibrary.Match(t.Camera)).Where(a => a != null).Distinct().ToList();
        if (archives.Count == 0) return;
        var pos = _bar.Position;
        new System.Threading.Thread(() =>
        {
            try
            {
                // When always is false, the search ends if any archive already has a minute at the
                // current position.
                if (!always)
                {
                    // already over some recordings? leave it
                    if (archives.Any(a => a!.FindMinute(pos) != null)) return;
                }
                var best = DateTime.MinValue; var bestStart = DateTime.MinValue; bool clip = false;
                // Takes each archive's last block and that block's last minute as its newest, and
                // keeps the minute with the latest end across all archives. Empty archives or
                // blocks are skipped.
                foreach (var a in archives)
                {
                    var blocks = a!.Blocks();
                    if (blocks.Count == 0) continue;
                    var mins = a.MinutesOf(blocks[blocks.Count - 1]);   // newest block's minutes
                    if (mins.Count == 0) continue;
                    var newest = mins[mins.Count - 1];
                    if (newest.End > best) { best = newest.End; bestStart = newest.Start; clip = a.ClipFiles != null; }
                }
                if (best == DateTime.MinValue) return;
                // The jump lands half a second into the newest minute. For a minute from 14:05:00
                // to 14:06:00, the bar goes to 14:05:00.5. The timeline zooms to just that span
                // for clip archives, or to 13:56 to 14:06 otherwise.
                var at = bestStart.AddSeconds(0.5);
                BeginInvoke(new Action(() =>
                {
                    _bar.GoTo(at);
                    if (clip) _bar.TimelineView.ZoomToFit(bestStart, best);
                    else _bar.TimelineView.ZoomToFit(best.AddMinutes(-10), best);
                    _grid.PlaybackRequest(at, 0, false);
                }));
            }
            catch { }
        }){IsBackground = true, Name = "Jump to recordings"}.Start();
    }
    private void ShowRecordingFiles(Camera cam)
    {
        // For a clips camera with files, the first clip is selected in Explorer with /select.
        // Otherwise the recording folder is opened. A path that exists as neither is reported as
        // missing.
        var path = cam.Kind == "clips" && cam.ClipFiles.Count > 0 ? cam.ClipFiles[0] : cam.RecordingFolder;
        try
        {
            if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
            else MessageBox.Show(this, "These recordings can't be found any more:\n" + path +
                "\n\nWas the drive or share disconnected, or the files moved?", cam.Display);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, cam.Display); }
    }
    private void UpdateTimelineArchives()
    {
        // Works only in playback. The focus is the active tile if it is in playback, otherwise the
        // first selected tile in playback, otherwise the first tile in playback.
        if (_mode != ViewMode.Playback) return;
        var focus = _grid.ActiveTile?.Mode == ViewMode.Playback
            ? _grid.ActiveTile
            : _grid.SelectedTiles.FirstOrDefault(t => t.Mode == ViewMode.Playback)
              ?? _grid.Tiles.FirstOrDefault(t => t.Camera != null && t.Mode == ViewMode.Playback);
        var archive = RecordingLibrary.Match(focus?.Camera);
        var all = _grid.Tiles.Where(t => t.Camera != null && t.Mode == ViewMode.Playback)
            .Select(t => RecordingLibrary.Match(t.Camera)).Where(a => a != null).Distinct().ToList();
        // The timeline gets the focused archive, which may be null, plus the distinct archives of
        // every playback tile.
        _bar.TimelineView.SetArchives(archive, all);
    }
    private void SkipGapsIfNeeded()
    {
        // Works only while playing forward in playback mode. Paused or reverse play is never
        // moved.
        if (_mode != ViewMode.Playback || !_bar.Playing || _bar.Speed <= 0) return;
        var tiles = _grid.Tiles.Where(t => t.Camera != null && t.Visible && t.Mode == ViewMode.Playback).ToList();
        // Jumps only when every visible playback tile reports "No recording at", so one tile with
        // pictures keeps the position.
        if (tiles.Count == 0 || !tiles.All(t => t.StatusText.StartsWith("No recording at"))) return;
        var next = DateTime.MaxValue;
        foreach (var t in tiles)
        {
            var m = t.Playback?.Archive?.NextMinuteAfter(_bar.Position);
            if (m != null && m.Start < next) next = m.Start;
        }
        // Goes to the earliest next minute among the tiles, but only if it starts before now. For
        // example, at 09:00 with next minutes at 09:30 and 11:00 across the tiles, the bar goes to
        // 09:30.
        if (next != DateTime.MaxValue && next < DateTime.Now) _bar.GoTo(next);
    }
    private void ShowExport()
    {
        ShowExport(null);
    }
    private void ShowExport(Camera? only)
    {
        if (!Users.Check(Perm.Export, "export")) { _stCamera.Text = "Not allowed for " + Users.Who + ": exporting."; return; }
        // Offers the grid's distinct cameras, or every configured camera if the grid holds none.
        var cams = _grid.Tiles.Where(t => t.Camera != null).Select(t => t.Camera!).Distinct().ToList();
        if (cams.Count == 0) cams = ConfigStore.Config.Cameras.ToList();
        if (cams.Count == 0) { MessageBox.Show(this, "Add some cameras first.", "Export"); return; }
        var start = _mode == ViewMode.Playback ? _bar.Position : DateTime.Now.AddMinutes(-2);
        // A camera passed in is preselected. Otherwise the first camera is preselected when at
        // most one tile holds a camera, which includes the empty-grid fallback. Start is the bar's
        // position in playback, else two minutes ago.
        using var f = new ExportForm(_tips, cams, only ?? (_grid.Tiles.Count(t => t.Camera != null) > 1 ? null : cams[0]), start);
        f.ShowDialog(this);
    }
    private void Snapshot(CameraTile? tile)
    {
        // A null picture means the tile has nothing to save yet, or there is no tile.
        var img = tile?.CopyPicture();
        if (img == null) { _stCamera.Text = "No picture to save yet."; return; }
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MxScout Snapshots");
            Directory.CreateDirectory(dir);
            // In playback, the time of the shown picture names the file; in live view it is the
            // current time. Dots replace colons in the time, because colons are not allowed in
            // file names.
            var when = tile!.Mode == ViewMode.Playback && tile.PictureTime > DateTime.MinValue ? tile.PictureTime : DateTime.Now;
            var path = Path.Combine(dir, Exporter.SafeName($"{tile.Camera.Display} {when:yyyy-MM-dd HH.mm.ss}") + ".jpg");
            img.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
            _stCamera.Text = "Snapshot saved: " + path;
        }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't save the snapshot: " + ex.Message, "Snapshot"); }
        finally { img.Dispose(); }
    }
    private void ShowSettings(int tab)
    {
        using var f = new SettingsForm(_tips);
        var tabs = f.Controls.OfType<TabControl>().FirstOrDefault();
        // An index at or beyond the tab count leaves the default tab selected.
        if (tabs != null && tab < tabs.TabCount) tabs.SelectedIndex = tab;
        f.ShowDialog(this);
    }
    private void ShowShortcuts()
    {
        // Tabs separate each key from its description in the message box.
        MessageBox.Show(this,
            "F5\tLive\n" +
            "F6\tPlayback\n" +
            "F11\tFull screen (Esc to leave)\n" +
            "Esc\tBack to the grid / leave full screen\n" +
            "Ctrl+F\tScan for cameras\n" +
            "Ctrl+L\tNew layout\n" +
            "Ctrl+U\tSwitch user / log in\n" +
            "Ctrl+Shift+U\tLock MxScout\n" +
            "F2\tRename layout\n" +
            "Delete\tDelete layout / remove camera\n" +
            "Ctrl+S\tSnapshot of the active camera\n" +
            "Ctrl+E\tExport\n" +
            "Ctrl+R\tInstant replay (1 minute ago)\n" +
            "Ctrl+G\tGo to date and time\n" +
            "\n" +
            "Playback:\n" +
            "Space\tPlay / pause\n" +
            "Left / Right\tOne frame back / forward\n" +
            "Shift+Left/Right\t10 seconds\n" +
            "Ctrl+Left/Right\t1 minute\n" +
            "J / K / L\tBackwards (faster) / pause / forwards (faster)\n" +
            "\n" +
            "Mouse: double-click a tile = full size; drag tiles to swap them; mouse wheel on the timeline = zoom.",
            "MxScout - Keyboard Shortcuts", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
