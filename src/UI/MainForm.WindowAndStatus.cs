/*
 * Runs the main window's chrome and status reporting: release notes on a version change,
 * full-screen and navigator toggles, keyboard shortcuts, the title and status bar texts, the
 * network rate and clock, reactions to config-change notifications, and saving and restoring the
 * window's placement. The fields _fullScreen, _navHidden and _preFullState are shared by the
 * toggles and by SavePlacement, so leaving full screen puts the navigator back to whatever
 * ToggleNavigator last chose. RestorePlacement has to run before the form is loaded, because it
 * hooks Load to set the splitter distances.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// A first run means no version has been seen and no cameras exist. The notes appear on a
        /// version change unless this is a fresh install, and they still appear then if
        /// Program.JustUpdated is set. The version is recorded before the notes show, so they
        /// appear once per version, and BeginInvoke delays them until the message loop runs.
        /// </summary>
        void ShowNotesIfNew()
        {
            AppConfig a = ConfigStore.Config;
            bool firstRun = string.IsNullOrEmpty(a.LastVersionSeen) && a.Cameras.Count == 0;
            if (a.LastVersionSeen != Program.Version) {
                a.LastVersionSeen = Program.Version; ConfigStore.ScheduleSave();
                if (!firstRun || Program.JustUpdated)
                    BeginInvoke(new Action(ShowNotes));
            }
        }

        void ToggleFullScreen()
        {
            _fullScreen = !_fullScreen;
            if (_fullScreen) {
                _preFullState = WindowState;
                _menu.Visible = _tool.Visible = _statusBar.Visible = false;
                _main.Panel1Collapsed = true;
                FormBorderStyle = FormBorderStyle.None;
                // Passing through Normal makes the Maximized assignment take effect even if the
                // window was already maximized, so it is laid out again without its border.
                WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized;
            } else {
                FormBorderStyle = FormBorderStyle.Sizable;
                _menu.Visible = _tool.Visible = _statusBar.Visible = true;
                // The navigator comes back according to _navHidden, not always shown.
                _main.Panel1Collapsed = _navHidden;
                WindowState = _preFullState;
            }
        }

        void ToggleNavigator()
        {
            _navHidden = !_navHidden;
            _main.Panel1Collapsed = _navHidden;
            _miNavigator.Checked = !_navHidden;
        }

        /// <summary>
        /// Refreshes the chrome for the new selection. Then, in unlinked playback, it syncs the bar
        /// and the selected tiles.
        /// </summary>
        void OnTileSelectionChanged()
        {
            UpdateTitleAndStatus(); UpdateModeButtons(); UpdateTimelineArchives();
            if (_mode == ViewMode.Playback && !ConfigStore.Config.Settings.PlaybackLinkAll) {
                // If the active tile is live, playback is left alone.
                if (_grid.ActiveTile?.Mode != ViewMode.Playback) return;
                DateTime activeNow = _grid.ActiveTile?.PlaybackTime ?? DateTime.MinValue;
                // With one selected tile at 10:00:05 and the bar at 10:00:00, the 5 s gap exceeds
                // 0.05 s, so the bar jumps to the tile's time. Otherwise the selected tiles take
                // the bar's position, and a speed of 0 when paused.
                if (_grid.SelectedTiles.Count == 1 && activeNow != DateTime.MinValue &&
                    Math.Abs((activeNow - _bar.Position).TotalSeconds) > 0.05) {
                    _bar.GoTo(activeNow); return;
                }
                _grid.PlaybackRequest(_bar.Position, _bar.Playing ? _bar.Speed : 0, false, false);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ActiveControl stops at a SplitContainer; the control with the focus lies below it.
            Control focused = ActiveControl; while (focused is ContainerControl cc && cc.ActiveControl != null) focused = cc.ActiveControl;
            // While the user is typing or editing a tree label, the shortcuts below are skipped so
            // the keys reach the editor. Returning true consumes a key.
            bool typing = focused is TextBoxBase ||
                (focused as TreeView)?.SelectedNode?.IsEditing == true ||
                focused is DateTimePicker;
            // ListView and TreeView keep their own Ctrl+A and Home handling.
            if (!typing && keyData == (Keys.Control | Keys.A) &&
                !(focused is ListView) && !(focused is TreeView)) {
                _grid.SelectAll(); return true;
            }
            // Esc returns the way in: restore a maximized tile first, then leave full screen
            if (keyData == Keys.Escape) {
                if (_grid.MaximizedTile != null) { _grid.ToggleMaximize(null); return true; }
                if (_fullScreen) { ToggleFullScreen(); return true; }
            }
            // Home is reserved as the PTZ home-preset shortcut when no text field has focus
            if (!typing && keyData == Keys.Home &&
                !(focused is ListView) && !(focused is TreeView) &&
                _grid.ActiveTile?.Camera != null) { _ptz.HomeFor(_grid.ActiveTile); return true; }
            if (!typing && _mode == ViewMode.Playback) {
                switch (keyData) {
                case Keys.Space: _bar.TogglePlay(); return true;
                case Keys.Left: _bar.Step(-1); return true;      // frame back
                case Keys.Right: _bar.Step(1); return true;      // frame forward
                case Keys.J: _bar.Faster(-1); return true;       // shuttle back
                case Keys.K: _bar.Pause(); return true;
                case Keys.L: _bar.Faster(1); return true;        // shuttle forward
                // shift + left/right: 10 seconds, ctrl + left/right: a minute
                case Keys.Shift | Keys.Left: _bar.Jump(-10); return true;
                case Keys.Shift | Keys.Right: _bar.Jump(10); return true;
                case Keys.Control | Keys.Left: _bar.Jump(-60); return true;
                case Keys.Control | Keys.Right: _bar.Jump(60); return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void UpdateTitleAndStatus()
        {
            // For layout "Lobby" with 3 columns and 2 rows, the title reads "MxScout <version> -
            // Lobby (3 x 2 grid)". The camera part is added only when a layout exists, because in
            // single-camera mode the camera's name already fills the layout slot.
            NavNode L = _grid.Layout; CameraTile a = _grid.ActiveTile;
            string layout = L != null ? L.Name + " (" + (L.Grid == GridMode.Auto ? "Auto grid" :
                L.Columns + " x " + L.Rows + " grid") + ")" :
                _grid.SingleCamera != null ? _grid.SingleCamera.Display : "";
            string cam = a?.Camera != null ? a.Camera.Display + " (" + a.Camera.Host + ")" : "";
            string title = "MxScout " + Program.Version + (layout.Length > 0 ? " - " + layout : "") +
                (cam.Length > 0 && L != null ? " - " + cam : "") +
                (_mode == ViewMode.Playback
                    ? (_grid.PlaybackCount == _grid.Tiles.Count(
                        t => t.Camera != null) ? "  [PLAYBACK]" : "  [PLAYBACK + LIVE]")
                    : "");
            // The title is assigned only when it changes, which avoids needless repaints of the
            // caption.
            if (Text != title) Text = title;

            SetStatusText(_stLayout, L != null
                ? "Layout: " + L.Name + "  -  " + _grid.Tiles.Count(t => t.Camera != null) + " camera(s)"
                : (layout.Length > 0 ? "Single camera" : "No layout"));
            int selCount = _grid.SelectedTiles.Count;
            SetStatusText(_stCamera, selCount > 1
                ? selCount + " tiles selected" +
                  (_mode == ViewMode.Playback && !ConfigStore.Config.Settings.PlaybackLinkAll
                      ? " - the play controls move these" : "") +
                  (a?.Camera != null ? "   (active: " + a.Camera.Display + ")" : "")
                : a?.Camera != null
                ? "Active: " + a.Camera.Display + "   " + a.Camera.Host + "   " + a.Camera.Model
                : "");
            // A pending _healMsg overrides the camera text until _healUntil passes.
            if (DateTime.Now < _healUntil) SetStatusText(_stCamera, _healMsg);
            int pb = _grid.PlaybackCount;
            int cams = _grid.Tiles.Count(t => t.Camera != null);
            // With 2 of 4 camera tiles in playback, this shows "▶ PLAYBACK 2 of 4 tiles".
            SetStatusText(_stMode, pb == 0 ? "● LIVE" : pb == cams ? "▶ PLAYBACK"
                : "▶ PLAYBACK " + pb + " of " + cams + " tiles");
            // The colour follows the window's _mode, not the tile count.
            _stMode.ForeColor = _mode == ViewMode.Live ? Icons.Bad : Icons.Accent;
        }

        void UpdateNetStatus()
        {
            UpdateSoundTarget();
            CameraTile at = _grid.ActiveTile;
            if (at != null && at.Audible) { at.Dirty = true; at.Invalidate(); } // keep the speaker animating
            long total = _grid.Tiles.Where(t => t.Live != null).Sum(t => t.Live.BytesReceived);
            // The delta is the bytes received since the previous call. For example, 1,250,000
            // bytes becomes 10.0 Mbit. Max(0, …) keeps the value from going negative when the
            // total drops, such as when tiles go away.
            long delta = Math.Max(0, total - _lastBytes); _lastBytes = total;
            // The rate is blank when no camera tile is live.
            string s = _grid.Tiles.Any(t => t.Camera != null && t.Mode == ViewMode.Live)
                ? (delta * 8 / 1e6).ToString("0.0") + " Mbit/s" : "";
            if (_stNet.Text != s) _stNet.Text = s;
            string now = DateTime.Now.ToString("ddd MMM d  h:mm:ss tt");
            if (_stClock.Text != now) _stClock.Text = now;
        }

        void OnConfigChanged(string what)
        {
            // In linked playback, every tile gets the bar's position again. If Sync reports a
            // change, a "cameras" notification is raised.
            if (what == "settings") {
                _grid.ApplySettings(); _bar.UpdateLinkButton();
                if (_mode == ViewMode.Playback && ConfigStore.Config.Settings.PlaybackLinkAll)
                    _grid.PlaybackRequest(_bar.Position, _bar.Playing ? _bar.Speed : 0, false, true);
                UpdateTitleAndStatus(); UpdateTimelineArchives();
                if (RecordingSources.Sync()) ConfigStore.NotifyChanged("cameras");
            } else if (what == "cameras") {
                RecordingSources.Sync();
                // The known-camera set and the tree are rebuilt before the grid. The title is
                // updated last.
                RebuildKnown(); RebuildTree(); _grid.Rebuild(); UpdateTitleAndStatus();
            } else if (what == "layouts") UpdateGridButtons();
        }

        void RestorePlacement()
        {
            AppConfig cfg = ConfigStore.Config;
            // The stored format is "x,y,w,h,maximized". Anything else leaves the default position.
            string[] parts = (cfg.WindowPlacement ?? "").Split(',');
            int x, y, w, h;
            if (parts.Length == 5 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) &&
                int.TryParse(parts[2], out w) && int.TryParse(parts[3], out h)) {
                Rectangle r = new Rectangle(x, y, w, h);
                // A rectangle that meets no screen's working area is ignored, so a window saved on
                // a display that has since gone opens at the default place.
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r))) {
                    StartPosition = FormStartPosition.Manual; Bounds = r;
                    if (parts[4] == "1") WindowState = FormWindowState.Maximized;
                }
            }
            // Splitter distances are set on Load. For example, a stored width of 900 clamps to 600
            // logical pixels before DPI scaling. A split of 80 or less is treated as unset and
            // becomes 55% of the height. Exceptions are ignored, which leaves the default
            // splitters.
            Load += (s, e) => {
                try {
                    _main.SplitterDistance = Dpi.S(Math.Max(220, Math.Min(600, cfg.NavigatorWidth)));
                    _nav.SplitterDistance = cfg.NavigatorSplit > 80 ? Dpi.S(cfg.NavigatorSplit) : (int)(_nav.Height * 0.55);
                } catch {}
            };
        }

        void SavePlacement()
        {
            AppConfig cfg = ConfigStore.Config;
            // RestoreBounds keeps the normal-size bounds while the window is maximized or
            // minimized.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // In full screen the bounds are the borderless screen, so they are not saved.
            if (!_fullScreen)
                cfg.WindowPlacement = r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," +
                    (WindowState == FormWindowState.Maximized ? 1 : 0);
            // Values are divided by Dpi.Factor, the reverse of Dpi.S in RestorePlacement. They are
            // skipped while the navigator is collapsed or in full screen, since the distances then
            // don't reflect the user's layout.
            if (!_navHidden && !_fullScreen) {
                cfg.NavigatorWidth = (int)(_main.SplitterDistance / Dpi.Factor);
                cfg.NavigatorSplit = (int)(_nav.SplitterDistance / Dpi.Factor);
            }
            ConfigStore.SaveNow();
        }

        /// <summary>
        /// Matches the Win32 LASTINPUTINFO layout. cbSize must hold the struct's size, and dwTime
        /// receives the tick count of the last input event.
        /// </summary>
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }
    }
}
