/*
 * Turns an open layout, a single camera or nothing into CameraTile controls inside this panel,
 * lays them out as a grid, and tracks which tiles are selected, active and maximized. Rebuild
 * resolves the layout's camera ids through ConfigStore, blanks cameras the current user may not
 * see, and reuses tiles that already show the same camera before disposing leftovers. ArrangeTiles
 * then sets tile bounds and visibility, pauses hidden tiles and restarts a one-shot timer that
 * later calls UpdateProfiles. Drag-and-drop, AddCamera and RemoveTileCamera edit Layout.CameraIds
 * in place, then call Rebuild and raise LayoutEdited. Most tile events are re-raised as grid
 * events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public class CameraGrid : Panel
    {
        /// <summary>
        /// Set only by ShowLayout, ShowSingle and ShowNothing, each of which leaves at most one of
        /// Layout and SingleCamera non-null before rebuilding.
        /// </summary>
        public NavNode Layout { get; private set; }
        public Camera SingleCamera { get; private set; }
        public ViewMode Mode { get; private set; }
        /// <summary>
        /// Order matters: index i is drawn in row i / cols, column i % cols by ArrangeTiles.
        /// </summary>
        readonly List<CameraTile> _tiles = new List<CameraTile>();
        public IReadOnlyList<CameraTile> Tiles => _tiles;
        /// <summary>
        /// SetActive and the click handlers keep this tile a member of _sel whenever it is set.
        /// </summary>
        CameraTile _active;
        public CameraTile ActiveTile => _active;

        /// <summary>
        /// When non-null, ArrangeTiles gives this tile the whole client area and hides every other
        /// tile, which ApplyPause then pauses.
        /// </summary>
        CameraTile _maximized;
        bool _minimized;
        /// <summary>
        /// Tiles only mark themselves Dirty; this timer batches their repaints at about 30 per
        /// second and skips hidden tiles.
        /// </summary>
        readonly System.Windows.Forms.Timer _paintTimer = new System.Windows.Forms.Timer { Interval = 33 };
        /// <summary>
        /// Debounce: ArrangeTiles restarts it and the tick stops it before calling UpdateProfiles,
        /// so a burst of resizes yields one profile update 400 ms after the last one.
        /// </summary>
        readonly System.Windows.Forms.Timer _profileTimer = new System.Windows.Forms.Timer { Interval = 400 };
        readonly List<CameraTile> _sel = new List<CameraTile>();

        public CameraTile MaximizedTile => _maximized;

        public event Action<CameraTile> ActiveChanged;
        public event Action LayoutEdited;

        public CameraGrid()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(16, 17, 20);
            // Needed for drops on the empty background to reach OnDragDrop.
            AllowDrop = true;
            _paintTimer.Tick += delegate
            {
                foreach (var t in _tiles) if (t.Dirty && t.Visible) t.Invalidate();
            };
            _paintTimer.Start();
            _profileTimer.Tick += delegate { _profileTimer.Stop(); UpdateProfiles(); };
        }

        protected override void Dispose(bool disposing)
        {
            // The grid owns its tiles, so they are removed from Controls and disposed here as well
            // as in Rebuild.
            if (disposing) { _paintTimer.Dispose(); _profileTimer.Dispose(); ClearTiles(); }
            base.Dispose(disposing);
        }

        /// <summary>Build the tile grid for a layout (or for nothing).</summary>
        public void ShowLayout(NavNode layout)
        {
            Layout = layout;
            SingleCamera = null;
            // Clearing the maximized tile first means a new layout always opens as a full grid;
            // Rebuild still reuses tiles whose camera remains.
            _maximized = null;
            Rebuild();
        }

        public void ShowSingle(Camera cam)
        {
            Layout = null;
            SingleCamera = cam;
            _maximized = null;
            Rebuild();
        }

        public void ShowNothing()
        {
            Layout = null;
            SingleCamera = null;
            _maximized = null;
            Rebuild();
        }

        public event Action ModesChanged;

        /// <summary>True if any tile is showing recorded playback.</summary>
        public bool AnyPlayback => _tiles.Any(t => t.Camera != null && t.Mode == ViewMode.Playback);
        public int PlaybackCount => _tiles.Count(t => t.Camera != null && t.Mode == ViewMode.Playback);

        /// <summary>Set the view mode of tiles that show a camera; recording-only cameras never go live.
        ///  A tile going live forgets its playback time.</summary>
        public void SetTilesMode(IEnumerable<CameraTile> tiles, ViewMode mode)
        {
            bool any = false;
            // Copies the sequence once, so the caller's enumerable is read before any tile changes
            // mode.
            foreach (var t in tiles.ToList())
            {
                if (t.Camera == null) continue;
                // Such a tile stays in its current mode rather than failing to go live.
                if (t.Camera.IsRecordingOnly && mode == ViewMode.Live) continue;
                if (t.Mode == mode) continue;
                t.SetMode(mode);
                if (mode == ViewMode.Live) t.PlaybackTime = DateTime.MinValue;
                any = true;
            }
            // Only when at least one tile really changed are profiles recomputed and ModesChanged
            // raised.
            if (!any) return;
            UpdateProfiles();
            ModesChanged?.Invoke();
        }

        public void SetMode(ViewMode mode) => SetTilesMode(_tiles, mode);

        /// <summary>How a tile must go to show <paramref name="cam"/>: recording-only cameras play back,
        ///  a tile already on that camera keeps its mode, anything else goes LIVE.</summary>
        static ViewMode ModeFor(CameraTile t, Camera cam)
        {
            // Example: Rebuild reuses a tile already showing camera A in Playback, so it stays
            // Playback; a new tile or a formerly empty tile given camera B goes Live.
            if (cam == null) return ViewMode.Live;
            if (cam.IsRecordingOnly) return ViewMode.Playback;
            return t.Camera == cam ? t.Mode : ViewMode.Live;
        }

        /// <summary>Visible tiles in playback mode without a time take the new time.</summary>
        public void PlaybackRequestNew(DateTime t)
        {
            // Tiles that already have a playback time are left alone; the request uses speed 0 and
            // no scrubbing.
            foreach (var tile in _tiles)
                if (tile.Visible && tile.Camera != null && tile.Mode == ViewMode.Playback
                    && tile.PlaybackTime == DateTime.MinValue)
                    tile.RequestPlayback(t, 0, false);
        }

        public void Rebuild()
        {
            // Decide which camera goes into each slot.
            var want = new List<Camera>();
            // A flow grid's tile keeps the index of its camera's id, so a removal or a swap edits that id.
            List<int> idSlots = null;
            var cfg = ConfigStore.Config;
            if (Layout != null)
            {
                // Ids that resolve to null are kept as null entries here so positions still match
                // CameraIds.
                foreach (string id in Layout.CameraIds) want.Add(cfg.FindCamera(id));
                if (Layout.Grid == GridMode.Fixed)
                {
                    // A fixed grid always has Columns*Rows slots (at least one): a 2x2 layout with
                    // 3 ids gets one empty slot, with 6 ids the last two are dropped.
                    int slots = Math.Max(1, Layout.Columns * Layout.Rows);
                    while (want.Count < slots) want.Add(null);
                    if (want.Count > slots) want.RemoveRange(slots, want.Count - slots);
                }
                else
                {
                    // Example: ids ["a","","c"] give want [A,null,C], then idSlots [0,2] and want
                    // [A,C], so C's tile gets Slot 2.
                    idSlots = Enumerable.Range(0, want.Count).Where(i => want[i] != null).ToList();
                    want.RemoveAll(c => c == null);
                }
            }
            else if (SingleCamera != null) want.Add(SingleCamera);
            var blocked = new string[Math.Max(0, want.Count)];
            for (int i = 0; i < want.Count; i++)
                if (want[i] != null)
                {
                    // With users disabled nothing is blocked; otherwise the checks run in order:
                    // logged in, live permission, then this camera's visibility.
                    string reason = !Users.Enabled ? "" :
                        Users.Current == null ? "Locked\nLog in to see the cameras (Ctrl+U)" :
                        !Users.Can(Perm.Live) ? "No access\nYour user may not watch live pictures" :
                        !Users.CanSee(want[i]) ? "No access\nYour user may not see this camera" : "";
                    // A blocked camera becomes an empty slot whose tile shows the reason text
                    // instead of a stream.
                    if (reason.Length > 0) { blocked[i] = reason; want[i] = null; }
                }

            // Reuse existing tiles so streams aren't restarted needlessly.
            var unused = new List<CameraTile>(_tiles);
            var newList = new List<CameraTile>();
            for (int i = 0; i < want.Count; i++)
            {
                Camera cam = want[i];
                CameraTile tile = null;
                // A camera listed twice gets one reused tile and one new tile, because the first
                // match leaves the unused list.
                if (cam != null) tile = unused.FirstOrDefault(t => t.Camera == cam);
                else
                    tile = unused.FirstOrDefault(t => t.Camera == null);
                if (tile != null) unused.Remove(tile); else tile = NewTile();
                // Slot is the index into Layout.CameraIds that drag-and-drop and removal edit; a
                // single camera gets slot 0.
                tile.Slot = idSlots?[i] ?? i;
                var mode = ModeFor(tile, cam);
                // Compared before SetCamera replaces the tile's camera.
                if (tile.Camera != cam) tile.PlaybackTime = DateTime.MinValue;   // a new camera starts without a playback time
                tile.Blocked = blocked[i] ?? "";
                tile.SetCamera(cam, mode);
                newList.Add(tile);
            }
            foreach (var extra in unused) { Controls.Remove(extra); extra.Dispose(); }
            _tiles.Clear();
            _tiles.AddRange(newList);

            // Clears references to tiles that were disposed above, so the selected and maximized
            // tiles are always tiles still in the grid. An active tile that went is replaced
            // through SetActive below, so the listeners hear of it.
            bool activeGone = _active != null && !_tiles.Contains(_active);
            _sel.RemoveAll(x => !_tiles.Contains(x));
            if (_maximized != null && !_tiles.Contains(_maximized)) _maximized = null;
            // The new active tile is the first one with a camera, else the first tile.
            if ((_active == null || activeGone) && _tiles.Count > 0)
                SetActive(_tiles.FirstOrDefault(t => t.Camera != null) ?? _tiles[0]);
            else if (_tiles.Count == 0) SetActive(null);

            ArrangeTiles();
            Invalidate();
            // Raised on every rebuild because ModeFor may have changed tile modes.
            ModesChanged?.Invoke();
        }

        CameraTile NewTile()
        {
            var tile = new CameraTile();
            // Every tile is wired here and added to Controls; only Rebuild and ClearTiles remove
            // and dispose tiles.
            tile.Activated += TileClicked;
            tile.SoundToggled += t => SoundToggled?.Invoke(t);
            tile.WheelTurned += (t, delta, pt) => TileWheel?.Invoke(t, delta, pt);
            tile.PictureClicked += (t, pt) => TilePictureClicked?.Invoke(t, pt);
            tile.ZoomChanged += t => TileZoomChanged?.Invoke(t);
            tile.HomeClicked += t => TileHomeClicked?.Invoke(t);
            tile.MaximizeToggled += ToggleMaximize;
            tile.MenuRequested += (t, p) => TileMenuRequested?.Invoke(t, p);
            // Wire drag-and-drop on the tile itself as well.
            tile.DragEnter += Tile_DragOver;
            tile.DragOver += Tile_DragOver;
            tile.DragLeave += delegate (object s, EventArgs e) { ((CameraTile)s).DropHighlight = false; };
            tile.DragDrop += Tile_DragDrop;
            // Key presses with focus on a tile are handled as if pressed on the grid.
            tile.KeyDown += (s, e) => OnKeyDown(e);
            Controls.Add(tile);
            return tile;
        }

        void ClearTiles()
        {
            foreach (var t in _tiles) { Controls.Remove(t); t.Dispose(); }
            _tiles.Clear();
        }

        // ----- selection -----

        /// <summary>The selected tiles that are still in the grid, for operations that apply to the selection.</summary>
        public IReadOnlyList<CameraTile> SelectedTiles => _sel.Where(t => _tiles.Contains(t)).ToList();
        public event Action SelectionChanged;

        public event Action<CameraTile> SoundToggled;
        public event Action<CameraTile, int, System.Drawing.Point> TileWheel;
        public event Action<CameraTile, System.Drawing.PointF> TilePictureClicked;
        public event Action<CameraTile> TileZoomChanged;
        public event Action<CameraTile> TileHomeClicked;

        public void SetActive(CameraTile t)
        {
            // identical selection: nothing moves, and nothing notifies.
            if (_active == t && _sel.Count == (t == null ? 0 : 1) && (t == null || _sel.Contains(t))) return;
            foreach (var old in _sel) old.Selected = false;
            _sel.Clear();
            _active = t;
            if (t != null) { t.Selected = true; _sel.Add(t); }
            ActiveChanged?.Invoke(t);
            SelectionChanged?.Invoke();
        }

        void TileClicked(CameraTile t)
        {
            // Ctrl is read from the keyboard state at the moment the tile reports the click.
            bool ctrl = (Control.ModifierKeys & Keys.Control) != 0;
            // a right click on an already-selected tile keeps the whole selection - its
            // menu then applies to all of it.
            if (System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.Right
                && _sel.Contains(t))
            {
                // Only the active tile moves; SelectionChanged is not raised because the selection
                // is unchanged.
                if (_active != t) { _active = t; ActiveChanged?.Invoke(t); }
                return;
            }
            if (!ctrl) { SetActive(t); return; }
            // ctrl+click toggles the tile in the selection
            if (_sel.Contains(t))
            {
                if (_sel.Count == 1) return;          // keep at least one selected
                _sel.Remove(t); t.Selected = false;
                // The active tile falls back to the most recently added tile still selected.
                if (_active == t) { _active = _sel[_sel.Count - 1]; ActiveChanged?.Invoke(_active); }
            }
            else { _sel.Add(t); t.Selected = true; _active = t; ActiveChanged?.Invoke(t); }
            SelectionChanged?.Invoke();
        }

        public void SelectAll()
        {
            // Empty tiles are never added; the active tile is kept unless there was none.
            foreach (var t in _tiles.Where(x => x.Camera != null && !_sel.Contains(x))) { _sel.Add(t); t.Selected = true; }
            if (_active == null && _sel.Count > 0) { _active = _sel[0]; ActiveChanged?.Invoke(_active); }
            SelectionChanged?.Invoke();
        }

        public void ToggleMaximize(CameraTile t)
        {
            // Toggling the maximized tile again, or passing null, restores the grid.
            _maximized = (_maximized == t || t == null) ? null : t;
            ArrangeTiles();
        }

        public void SetMinimized(bool minimized)
        {
            _minimized = minimized;
            ApplyPause();
        }

        void ApplyPause()
        {
            // A tile is paused when the window is minimized with the setting on, or whenever it is
            // hidden.
            bool pause = _minimized && ConfigStore.Config.Settings.PauseWhenMinimized;
            foreach (var t in _tiles) t.SetPaused(pause || !t.Visible);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ArrangeTiles();
        }

        // ----- layout math -----

        /// <summary>Choose a grid shape for n cameras in a w x h area that maximises 4:3 picture area.</summary>
        public static Size AutoShape(int n, int w, int h)
        {
            // Worked example: n=4 in 1600x600: 1x4 gives picture width 200 and area 30000; 2x2
            // gives width 400 and area 120000; 3x2 and 4x1 also give 120000, which does not beat
            // it by 0.5, so 2x2 wins.
            if (n <= 1) return new Size(1, 1);
            Size best = new Size(n, 1);
            double bestArea = -1;
            for (int cols = 1; cols <= n; cols++)
            {
                // Ceiling division: the fewest rows that hold n tiles in cols columns.
                int rows = (n + cols - 1) / cols;
                double cellW = w / (double)cols;
                double cellH = h / (double)rows;
                // Picture width is limited by the cell width or by the width a 4:3 picture of the
                // cell height would have.
                double pw = Math.Min(cellW, cellH * 4 / 3.0);
                double area = pw * pw * 3 / 4;
                // The 0.5 margin makes ties keep the shape with fewer columns.
                if (area > bestArea + 0.5)
                {
                    bestArea = area;
                    best = new Size(cols, rows);
                }
            }
            return best;
        }

        /// <summary>Current grid shape in cells.</summary>
        public Size CurrentShape()
        {
            int n = _tiles.Count;
            // Fixed layouts use their configured size; auto layouts depend on the panel's current
            // size.
            if (Layout != null && Layout.Grid == GridMode.Fixed)
                return new Size(Math.Max(1, Layout.Columns), Math.Max(1, Layout.Rows));
            return AutoShape(n, ClientSize.Width, ClientSize.Height);
        }

        public void ArrangeTiles()
        {
            SuspendLayout();
            // A negative gap setting counts as zero.
            int gap = Dpi.S(Math.Max(0, ConfigStore.Config.Settings.TileGap));

            var area = ClientRectangle;
            if (_maximized != null)
            {
                foreach (var t in _tiles) t.Visible = (t == _maximized);
                _maximized.Bounds = area;
            }
            else if (_tiles.Count > 0)
            {
                Size shape = CurrentShape();
                int cols = shape.Width, rows = shape.Height;
                for (int i = 0; i < _tiles.Count; i++)
                {
                    // Edges come from integer division over the whole area, so neighbouring cells
                    // share edges: width 1000 in 3 columns gives 0, 333, 666, 1000.
                    int row = i / cols, col = i % cols;
                    int x0 = area.X + col * area.Width / cols;
                    int x1 = area.X + (col + 1) * area.Width / cols;
                    int y0 = area.Y + row * area.Height / rows;
                    int y1 = area.Y + (row + 1) * area.Height / rows;
                    var tile = _tiles[i];
                    // Each inner gap is split, gap/2 from the left or top cell side and gap -
                    // gap/2 from the other: a gap of 5 takes 2 and 3, while outer edges get none.
                    tile.Bounds = new Rectangle(x0 + (col > 0 ? gap / 2 : 0), y0 + (row > 0 ? gap / 2 : 0),
                        (x1 - x0) - (col > 0 ? gap / 2 : 0) - (col < cols - 1 ? gap - gap / 2 : 0),
                        (y1 - y0) - (row > 0 ? gap / 2 : 0) - (row < rows - 1 ? gap - gap / 2 : 0));
                    // Tiles whose row falls beyond the shape are hidden.
                    tile.Visible = row < rows;
                }
            }
            ResumeLayout();
            // Pause state follows the visibility just set.
            ApplyPause();
            // Stop then Start restarts the 400 ms countdown.
            _profileTimer.Stop();
            _profileTimer.Start();
            Invalidate();
        }

        public void UpdateProfiles()
        {
            // Tiles learn how many cameras are on screen, never less than one, so each can choose
            // its stream profile.
            int visibleCams = _tiles.Count(t => t.Visible && t.Camera != null);
            foreach (var t in _tiles)
            {
                if (t.Camera == null) continue;
                t.UpdateProfile(Math.Max(1, visibleCams));
            }
        }

        public void ApplySettings()
        {
            ArrangeTiles();
            UpdateProfiles();
            foreach (var t in _tiles) t.Invalidate();
        }

        public void PlaybackRequest(DateTime t, double speed, bool scrubbing, bool all = false)
        {
            // With linking on, or all requested, every visible playback tile follows; otherwise
            // only selected ones do.
            bool linkAll = all || ConfigStore.Config.Settings.PlaybackLinkAll;
            foreach (var tile in _tiles)
            {
                if (!tile.Visible || tile.Mode != ViewMode.Playback) continue;
                if (linkAll || _sel.Contains(tile))
                    tile.RequestPlayback(t, speed, scrubbing);
            }
        }

        // ----- empty state -----

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The hint text is drawn only while the grid has no tiles.
            if (_tiles.Count > 0) return;
            string msg = Layout != null
                ? "\"" + Layout.Name + "\" has no cameras yet.\n\nDrag cameras here from VIDEO SOURCES (bottom left),\nor drop them onto the layout's name in the tree."
                : "Pick a layout or a camera on the left.\n\nNo cameras yet? Click \"Scan for Cameras\" on the toolbar.";
            using (Font f = new Font("Segoe UI", Dpi.Pt(11f)))
            using (var b = new SolidBrush(Color.FromArgb(150, 155, 165)))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                e.Graphics.DrawString(msg, f, b, ClientRectangle, sf);
        }

        // ----- right-click -----

        public event System.Action<CameraTile, Point> TileMenuRequested;
        public event System.Action<Point> BackgroundMenuRequested;

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Right clicks on tiles go to TileMenuRequested; only the bare background gets here.
            if (e.Button == MouseButtons.Right) BackgroundMenuRequested?.Invoke(e.Location);
        }

        // ----- drag & drop (edit mode) -----

        /// <summary>True when a layout is open and the user may edit layouts.</summary>
        bool CanEdit => Layout != null && Users.Can(Perm.EditLayouts);

        static string CameraIdFrom(IDataObject d)
        {
            // Returns null when the drag carries no camera id, which makes every drop handler
            // refuse it.
            if (!d.GetDataPresent(CameraTile.DragFormatCamera)) return null;
            return d.GetData(CameraTile.DragFormatCamera) as string;
        }

        void Tile_DragOver(object sender, DragEventArgs e)
        {
            var tile = (CameraTile)sender;
            // A tile drag also has to carry a camera id, or the check below refuses it.
            bool swap = e.Data.GetDataPresent(CameraTile.DragFormatTile);
            // drops need edit permission and a camera id
            if (!CanEdit || CameraIdFrom(e.Data) == null) { e.Effect = DragDropEffects.None; return; }
            e.Effect = swap ? DragDropEffects.Move : DragDropEffects.Copy;
            tile.DropHighlight = true;
        }

        void Tile_DragDrop(object sender, DragEventArgs e)
        {
            var tile = (CameraTile)sender;
            tile.DropHighlight = false;
            if (!CanEdit) return;
            string camId = CameraIdFrom(e.Data);
            if (camId == null) return;
            var ids = Layout.CameraIds;
            int from;
            // from is the dragged tile's Slot, sent as a string.
            if (e.Data.GetDataPresent(CameraTile.DragFormatTile) && int.TryParse(e.Data.GetData(CameraTile.DragFormatTile) as string, out from))
            {
                int to = tile.Slot;
                if (from == to) return;
                // Pads with "" so both indexes exist: ids ["a","b"] swapping 0 and 3 become
                // ["","b","","a"], and an auto layout then drops the blanks to ["b","a"].
                Normalize(ids, Math.Max(from, to) + 1);
                string t = ids[from]; ids[from] = ids[to]; ids[to] = t;
            }
            else
            {
                Normalize(ids, tile.Slot + 1);
                // A camera already in the layout swaps with whatever is at the target; a new one
                // is inserted in an auto layout, shifting later cameras, or overwrites the slot in
                // a fixed one.
                int existing = ids.IndexOf(camId);
                if (Layout.Grid == GridMode.Auto && existing < 0) ids.Insert(tile.Slot, camId);
                else
                {
                    if (existing >= 0 && existing != tile.Slot) ids[existing] = ids[tile.Slot];
                    ids[tile.Slot] = camId;
                }
            }
            // Auto layouts hold no blank ids after an edit.
            if (Layout.Grid == GridMode.Auto) ids.RemoveAll(string.IsNullOrEmpty);
            Rebuild();
            LayoutEdited?.Invoke();
        }

        // drops on the panel's own background
        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            // The background accepts only new cameras, not tile moves.
            e.Effect = (CanEdit && CameraIdFrom(e.Data) != null && !e.Data.GetDataPresent(CameraTile.DragFormatTile))
                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragEnter(DragEventArgs e) => OnDragOver(e);

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            string camId = CameraIdFrom(e.Data);
            if (!CanEdit || camId == null || e.Data.GetDataPresent(CameraTile.DragFormatTile)) return;
            AddCamera(camId);
        }

        /// <summary>Add a camera to the open layout in the first free slot, else at the end.
        /// Returns false if the layout is not editable or already holds the camera.</summary>
        public bool AddCamera(string camId)
        {
            if (!CanEdit || string.IsNullOrEmpty(camId)) return false;
            var ids = Layout.CameraIds;
            if (ids.Contains(camId)) return false;

            // The first blank id in a fixed layout is reused before anything is appended.
            int free = ids.FindIndex(string.IsNullOrEmpty);
            if (free >= 0) ids[free] = camId;
            else if (Layout.Grid == GridMode.Fixed && ids.Count >= Layout.Columns * Layout.Rows)
            {
                // Example: a full 2x2 layout becomes 2x3 with the camera at index 4; Rebuild pads
                // the fifth and sixth slots empty.
                Layout.Rows++;            // grow instead of refusing
                ids.Add(camId);
            }
            else ids.Add(camId);
            Rebuild();
            LayoutEdited?.Invoke();
            return true;
        }

        public void RemoveTileCamera(CameraTile t)
        {
            if (!CanEdit || t == null || t.Camera == null) return;
            var ids = Layout.CameraIds;
            if (t.Slot < ids.Count)
            {
                // A fixed layout keeps positions by blanking the id; an auto layout removes it, so
                // later cameras move up one slot.
                if (Layout.Grid == GridMode.Fixed) ids[t.Slot] = "";
                else ids.RemoveAt(t.Slot);
            }
            Rebuild();
            LayoutEdited?.Invoke();
        }

        /// <summary>
        /// Only pads; it never shortens the list.
        /// </summary>
        static void Normalize(List<string> ids, int count)
        {
            while (ids.Count < count) ids.Add("");
        }
    }
}
