using System;
using System.Drawing;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// Camera remote control for the TILE YOU ARE LOOKING AT (selection is unambiguous: click a tile first and see its name at the top of the panel).
    /// It always works on one tile; the click/wheel SHORTCUTS in the picture also only act on the active tile.
    /// Which kind of zoom: Camera vPTZ talks to the camera, In MxScout zooms the picture here and now.
    public class PtzPanel : UserControl
    {
        readonly SectionBar _head = new SectionBar("PTZ");
        readonly Panel _body = new Panel { Dock = DockStyle.Fill };
        readonly RadioButton _camMode = new RadioButton { Text = "Camera vPTZ", Appearance = Appearance.Button, AutoSize = true, TextAlign = ContentAlignment.MiddleCenter };
        readonly RadioButton _localMode = new RadioButton { Text = "In MxScout", Appearance = Appearance.Button, AutoSize = true, TextAlign = ContentAlignment.MiddleCenter };
        readonly TrackBar _speed = new TrackBar { Minimum = 1, Maximum = 5, TickStyle = TickStyle.None, AutoSize = false };
        readonly Button _swap = new Button { Text = "⇄", FlatStyle = FlatStyle.Flat };
        readonly CheckBox _clickCenter = new CheckBox { Text = "Click in the picture to center there", AutoSize = true };
        readonly Label _status = new Label { AutoSize = false, ForeColor = Color.DimGray, Font = new Font("Segoe UI", Dpi.Pt(8)) };
        readonly Button[] _presets = new Button[6];
        readonly ToolTip _tips;
        readonly Func<CameraTile> _active;
        // Press-and-hold (you can also just HOLD the button instead of clicking many times).
        // Timer tick = run the action of the button that is currently held down.
        readonly Timer _repeat = new Timer { Interval = 300 };
        Action _repeatAction;
        int _busy;                                    // collision protection for the BACKGROUND command (two clicks against one camera -> 'Device or resource busy')
        CameraTile _tile;
        int _bodyH;
        Font _bold;                                   // a set preset's font, made once
        ContextMenuStrip _presetMenu;                 // the last preset menu, disposed when the next one opens

        public PtzPanel(ToolTip tips, Func<CameraTile> active)
        {
            _tips = tips; _active = active;
            Dock = DockStyle.Bottom; AutoScaleMode = AutoScaleMode.None; Font = new Font("Segoe UI", Dpi.Pt(8.5f));
            Controls.Add(_body); Controls.Add(_head);
            _head.Click += (s, e) => { ConfigStore.Config.Settings.PtzOpen = !ConfigStore.Config.Settings.PtzOpen; ConfigStore.NotifyChanged("settings"); ApplyOpen(); };
            tips.SetToolTip(_head, "PTZ - Pan, Tilt, Zoom for the ACTIVE tile (click a tile first).\nClick this bar to fold the panel away or open it again.");
            Build(); ApplyOpen(); Bind(null);
        }

        void Build()
        {
            int b = Dpi.S(30), g = Dpi.S(3), x = Dpi.S(8), y = Dpi.S(36);
            _camMode.Location = new Point(x, Dpi.S(5)); _localMode.Location = new Point(x + Dpi.S(108), Dpi.S(5));
            _camMode.MinimumSize = _localMode.MinimumSize = new Size(Dpi.S(100), Dpi.S(25));
            _body.Controls.Add(_camMode); _body.Controls.Add(_localMode);
            ToolTip tp = _tips;
            tp.SetToolTip(_camMode, "Camera vPTZ: the CAMERA zooms into its picture and moves the view (MOBOTIX virtual PTZ - like the Zoom and Pan buttons in the camera's own web page).\nThe camera's live picture changes for everyone watching this camera. Recordings normally keep the full picture.\nOnly for live cameras.");
            tp.SetToolTip(_localMode, "In MxScout: only THIS tile's picture is zoomed and moved (digital zoom up to 8x). Nothing changes on the camera, nobody else is affected, and it works for every camera and for playback.\nTip: when zoomed, drag the picture to move around.");
            _camMode.CheckedChanged += (s, e) => { ShowMode(); if (_camMode.Checked) SetMode("camera"); };
            _localMode.CheckedChanged += (s, e) => { ShowMode(); if (_localMode.Checked) SetMode("local"); };

            // Compass: 3x3 move buttons + center + zoom.
            string[] arrow = { "↖", "↑", "↗", "←", "●", "→", "↙", "↓", "↘" };
            string[] dir = { "up and left", "up", "up and right", "left", "", "right", "down and left", "down", "down and right" };
            for (int i = 0; i < 9; i++)
            {
                int dx = (i % 3) - 1, dy = (i / 3) - 1;
                var btn = new Button { Text = arrow[i], Size = new Size(b, b), Location = new Point(x + (i % 3) * (b + g), y + (i / 3) * (b + g)), Font = new Font("Segoe UI Symbol", Dpi.Pt(11)), FlatStyle = FlatStyle.Flat, BackColor = i == 4 ? Color.FromArgb(225, 232, 242) : Color.White };
                btn.FlatAppearance.BorderColor = Color.FromArgb(170, 180, 195);
                if (i == 4) { btn.Click += (s, e) => Center(); tp.SetToolTip(btn, "Center: move the view back to the middle of the picture (the zoom stays)."); }
                else { Hold(btn, () => Move(dx, dy)); tp.SetToolTip(btn, "Move the view " + dir[i] + ".\nClick for one step, or hold the button down to keep moving.\nMoving only works when zoomed in (at 1x the camera already shows its whole picture)."); }
                _body.Controls.Add(btn);
            }
            // Zoom controls + Speed beside them. Home = back to 1x - the normal full picture.
            int zx = x + 3 * (b + g) + Dpi.S(10), z = Dpi.S(78);
            var zin = new Button { Text = "Zoom +", Location = new Point(zx, y), Size = new Size(z, b) };
            var zout = new Button { Text = "Zoom −", Location = new Point(zx, y + b + g), Size = new Size(z, b) };
            var home = new Button { Text = "⌂ Home", Location = new Point(zx, y + 2 * (b + g)), Size = new Size(z, b) };
            Hold(zin, () => Zoom(true)); Hold(zout, () => Zoom(false));
            home.Click += (s, e) => Home();
            tp.SetToolTip(zin, "Zoom in (hold to keep zooming). The mouse wheel over a tile zooms too."); tp.SetToolTip(zout, "Zoom out (hold to keep zooming).");
            tp.SetToolTip(home, "HOME VIEW: back to the camera's normal full picture - 1x zoom, centered.\nAlso: the ⌂ Home button on a zoomed tile, right-click a tile > Return to Home View, or the Home key.");
            _body.Controls.Add(zin); _body.Controls.Add(zout); _body.Controls.Add(home);

            int sx = zx + z + Dpi.S(8);
            var speedLabel = new Label { Text = "Speed", AutoSize = true, Location = new Point(sx, y) };
            _speed.Location = new Point(sx - Dpi.S(4), y + Dpi.S(16)); _speed.Size = new Size(Dpi.S(70), Dpi.S(28));
            // The stored speed is clamped to 1..5 because assigning an out-of-range Value to a
            // TrackBar throws.
            _speed.Value = Math.Max(1, Math.Min(5, ConfigStore.Config.Settings.PtzSpeed));
            _speed.ValueChanged += (s, e) => { ConfigStore.Config.Settings.PtzSpeed = _speed.Value; ConfigStore.NotifyChanged("settings"); };
            tp.SetToolTip(_speed, "How far each step moves or zooms: left = fine, right = big steps. Remembered."); tp.SetToolTip(speedLabel, "How far each step moves or zooms: left = fine, right = big steps.");
            _swap.Location = new Point(sx, y + 2 * (b + g)); _swap.Size = new Size(Dpi.S(34), b);
            // The swap is stored per camera; rebinding refreshes the highlight colour of the
            // button.
            _swap.Click += (s, e) => { var cam = _tile?.Camera; if (cam == null) return; cam.PtzSwapX = !cam.PtzSwapX; ConfigStore.NotifyChanged("cameras"); Bind(_tile); Say(cam.PtzSwapX ? "Left/right reversed for this camera." : "Left/right normal for this camera."); };
            tp.SetToolTip(_swap, "Left and right going the wrong way on this camera (Camera vPTZ)? Click to swap them. Remembered per camera.");
            _body.Controls.Add(speedLabel); _body.Controls.Add(_speed); _body.Controls.Add(_swap);

            // Presets + click shortcut below.
            int py = y + 3 * (b + g) + Dpi.S(6);
            var presetsLabel = new Label { Text = "Presets", AutoSize = true, Location = new Point(x, py + Dpi.S(6)) }; _body.Controls.Add(presetsLabel);
            tp.SetToolTip(presetsLabel, "Saved views. Click a number to go there. Right-click a number to save the current view on it (or clear it).");
            for (int i = 0; i < 6; i++)
            {
                int n = i + 1;
                var pb = new Button { Text = n.ToString(), Size = new Size(Dpi.S(30), Dpi.S(26)), Location = new Point(x + Dpi.S(52) + i * Dpi.S(33), py) };
                pb.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) PresetMenu(n, pb); };
                pb.Click += (s, e) => GoPreset(n);
                _presets[i] = pb; _body.Controls.Add(pb);
            }
            _clickCenter.Location = new Point(x, py + Dpi.S(32));
            _clickCenter.Checked = ConfigStore.Config.Settings.PtzClickCenter;
            _clickCenter.CheckedChanged += (s, e) => { ConfigStore.Config.Settings.PtzClickCenter = _clickCenter.Checked; ConfigStore.NotifyChanged("settings"); };
            tp.SetToolTip(_clickCenter, "Ticked: a click in the active tile's picture moves the view so that spot is in the middle (Camera vPTZ: the camera turns its view there; In MxScout: when zoomed in).\nUnticked: clicking a tile only selects it.");
            _status.Location = new Point(x, py + Dpi.S(54)); _status.Size = new Size(Dpi.S(320), Dpi.S(30));
            _body.Controls.Add(_clickCenter); _body.Controls.Add(_status);
            _bodyH = py + Dpi.S(88);

            // Reads the field on each tick, so clearing it on release stops a tick that is already
            // queued from running anything.
            _repeat.Tick += (s, e) => _repeatAction?.Invoke();   // read the latest action - holding a button down keeps repeating it
        }
        void Hold(Button btn, Action a)   // press-and-hold = repeat (one tick now, then every 300 ms while the button is down)
        {
            // Only the left button repeats; the action runs once immediately and then on every 300
            // ms tick.
            btn.MouseDown += (s, e) => { if (e.Button != MouseButtons.Left) return; _repeatAction = a; a(); _repeat.Start(); };
            btn.MouseUp += (s, e) => { _repeat.Stop(); _repeatAction = null; };
            // Leaving the button stops the repeat too, since MouseUp outside it may never reach
            // this handler.
            btn.MouseLeave += (s, e) => { _repeat.Stop(); _repeatAction = null; };
        }
        // The active mode is also FILLED IN (the radio button kind of looked like one small checkbox between the two).
        void ShowMode()
        {
            foreach (var rb in new[] { _camMode, _localMode })
            {
                rb.FlatStyle = FlatStyle.Flat;
                rb.BackColor = rb.Checked ? Icons.Accent : Color.White;
                rb.ForeColor = rb.Checked ? Color.White : Icons.Ink;
                rb.FlatAppearance.CheckedBackColor = Icons.Accent;
            }
        }

        void ApplyOpen()
        {
            bool open = ConfigStore.Config.Settings.PtzOpen;
            _body.Visible = open;
            // Closed shows only the header bar; _bodyH is set by Build, which must run before
            // this.
            Height = _head.Height + (open ? _bodyH : 0);
            UpdateHead();
        }
        void UpdateHead()
        {
            _head.Open = ConfigStore.Config.Settings.PtzOpen;
            _head.Detail = _tile?.Camera != null ? _tile.Camera.Display : "click a tile";
        }
        // Camera vPTZ is in effect only for a live tile, with the PTZ right, when the user did not choose In MxScout.
        bool CameraMode => ConfigStore.Config.Settings.PtzMode != "local" && _tile?.Camera?.IsLive == true && _tile.Mode == ViewMode.Live && Users.Can(Perm.Ptz);

        public void Bind(CameraTile t)
        {
            _tile = t;
            var cam = t?.Camera;
            // t is dereferenced only after cam is non-null, so a null tile never reaches t.Mode.
            bool vptz = cam?.IsLive == true && t.Mode == ViewMode.Live;
            _body.Enabled = cam != null;
            // Camera control needs the PTZ right: without it show In MxScout only and explain why.
            vptz = vptz && Users.Can(Perm.Ptz);
            _camMode.Enabled = vptz;
            string mode = ConfigStore.Config.Settings.PtzMode;
            // _binding stops these programmatic Checked changes from reaching SetMode and saving a
            // mode the user never chose, which would lose a stored "local".
            _binding = true; _camMode.Checked = vptz && mode != "local";
            _localMode.Checked = !_camMode.Checked; _binding = false;
            _swap.Visible = vptz;
            _swap.BackColor = cam != null && cam.PtzSwapX ? Color.FromArgb(255, 230, 150) : SystemColors.Control;

            RefreshPresets(); UpdateHead();
            if (cam == null) { Say("Click a tile to control its camera."); return; }
            // A live tile without the PTZ right falls back to In MxScout with this explanation.
            if (cam.IsLive && t.Mode == ViewMode.Live && !Users.Can(Perm.Ptz)) { Say("Your user may zoom In MxScout only (no right to move the camera)."); return; }
            if (!vptz && mode != "local") { Say(t.Mode == ViewMode.Playback ? "Playback tile: zoom works In MxScout." : "Recordings only: zoom works In MxScout."); return; }
            // 1.001 rather than 1 absorbs float rounding left after zooming back out.
            Say(_camMode.Checked ? "Camera vPTZ - the camera zooms and moves its picture." : t.DZoom > 1.001f ? string.Format("In MxScout - zoom {0:0.0}x.", t.DZoom) : "In MxScout - only this tile's picture is zoomed.");
        }
        bool _binding;
        void SetMode(string m)
        {
            if (_binding) return;   // programmatic check while binding is not a mode switch!
            // CheckedChanged fires on both the radio button being unchecked and the one being
            // checked, so the second call finds the mode already set and stops there.
            if (ConfigStore.Config.Settings.PtzMode == m) return;   // checkmark event for radio buttons comes in both states - apply ONLY when the mode actually changes!
            ConfigStore.Config.Settings.PtzMode = m; ConfigStore.NotifyChanged("settings");
            Bind(_tile);
        }

        void RefreshPresets()
        {
            var cam = _tile?.Camera; string kind = CameraMode ? "camera" : "local";
            for (int i = 0; i < 6; i++)
            {
                bool has = cam != null && Ptz.Find(cam, i + 1, kind) != null;
                // Presets are looked up by number and kind, so camera and local presets for the
                // same number are separate.
                _presets[i].Font = has ? (_bold ??= new Font(Font, FontStyle.Bold)) : Font;
                _presets[i].BackColor = has ? Color.FromArgb(220, 235, 255) : SystemColors.Control;
                _tips.SetToolTip(_presets[i], (has ? string.Format("Preset {0}: click to go there.", i + 1) : string.Format("Preset {0} is empty.", i + 1)) + "\nRight-click to save the current view here (or clear it).\n(" + (kind == "camera" ? "Camera vPTZ" : "In MxScout") + " presets for this camera.)");
            }
        }
        /// <summary>
        /// Assigns only on change to avoid needless repaints of the status label.
        /// </summary>
        void Say(string s) { if (_status.Text != s) _status.Text = s; }

        // Background call to the camera (never freeze the UI).
        void OnCamera(Func<Camera, string> cmd, string doing)
        {
            var cam = _tile?.Camera; if (cam == null) return;
            // Only one camera command runs at a time: the exchange sets the flag and returns its
            // old value, so a second press while one is in flight is dropped rather than queued.
            if (System.Threading.Interlocked.Exchange(ref _busy, 1) == 1) return;   // PTZ command is still running - drop this one instead of getting 'busy' errors
            new System.Threading.Thread(() =>
            {
                // The flag is cleared in finally so that a thrown command cannot leave the panel
                // blocked; an exception's message becomes the status text.
                string r; try { r = cmd(cam); } catch (Exception e) { r = e.Message; } finally { System.Threading.Interlocked.Exchange(ref _busy, 0); }
                // An empty reply means success and shows the "doing" text. BeginInvoke can throw
                // once the control's handle is gone, and that is swallowed.
                try { BeginInvoke((Action)(() => Say(r.Length == 0 ? doing : r))); } catch { }
            }) { IsBackground = true, Name = "PTZ" }.Start();
        }

        // ---- Commands (they act on the active tile) ----
        // Camera vPTZ sends the step to the camera; In MxScout moves the digital zoom, and only when already zoomed in.
        public void Move(int dx, int dy)
        {
            var tile = _tile; if (tile?.Camera == null) return;
            if (CameraMode)
            {
                // Marked first so the tile stops showing the old picture before the camera
                // answers; Home later clears the mark.
                tile.Camera.PtzAway = true; tile.Invalidate();   // the picture belongs to the camera - drop the dead frames immediately
                OnCamera(c => Ptz.Move(c, dx, dy, _speed.Value), "Moved.");
                return;
            }
            if (tile.DZoom <= 1.001f) { Say("Zoom in first - at 1x the whole picture is already showing."); return; }
            // Indexed by speed-1, and the trackbar keeps speed within 1..5, so the index stays
            // within the five entries.
            float[] stepFrac = { 0.05f, 0.10f, 0.18f, 0.30f, 0.50f };          // of the current view width
            // Step is a fraction of the visible width, which is 1/DZoom of the picture. Example:
            // zoom 2x at speed 3 gives 0.5*0.18 = 0.09 of the picture per step.
            float f = (1f / tile.DZoom) * stepFrac[_speed.Value - 1];
            tile.SetDigitalZoom(tile.DZoom, tile.DCx + dx * f, tile.DCy + dy * f);
        }
        public void Zoom(bool zoomIn)
        {
            var tile = _tile; if (tile?.Camera == null) return;
            if (CameraMode) { tile.Camera.PtzAway = true; tile.Invalidate(); OnCamera(c => Ptz.ZoomStep(c, zoomIn, _speed.Value), zoomIn ? "Zoomed in." : "Zoomed out."); return; }
            // Zoom in multiplies by this factor and zoom out divides by it. Example: speed 5
            // doubles or halves the zoom. Clamping is left to SetDigitalZoom.
            float[] zoomFactor = { 1.10f, 1.20f, 1.35f, 1.60f, 2.00f };
            float mul = zoomFactor[_speed.Value - 1];
            tile.SetDigitalZoom(zoomIn ? tile.DZoom * mul : tile.DZoom / mul, tile.DCx, tile.DCy);
            Say(string.Format("In MxScout - zoom {0:0.0}x.", tile.DZoom));
        }
        public void Home() => HomeFor(_tile);
        // Back to Home View = the camera's normal full picture; a tile that is not the active one is bound first.
        public void HomeFor(CameraTile t)
        {
            if (t?.Camera == null) return;
            // A tile other than the active one is bound first so CameraMode and the status refer
            // to it.
            if (t != _tile) Bind(t);
            // Home talks to the camera when its view was moved away (PtzAway) even if the panel is
            // now set to In MxScout, so a parked camera view still returns to its full picture.
            bool camera = t.Camera.IsLive && t.Mode == ViewMode.Live && (t.Camera.PtzAway || CameraMode) && Users.Can(Perm.Ptz);
            if (t.DZoom > 1.001f) t.SetDigitalZoom(1f, 0.5f, 0.5f);
            if (camera)
            {
                t.Camera.PtzAway = false; t.Invalidate();
                // Home clears the busy flag first so it is never dropped behind a command that has
                // not finished; it may run alongside that command.
                System.Threading.Interlocked.Exchange(ref _busy, 0);    // do not let a stuck command block Home (OnCamera would otherwise return without running Home)
                OnCamera(Ptz.Home, "Home view - the camera's full picture (1x).");
                return;
            }
            Say("Home view - full picture.");   // everything else only needs the digital zoom reset
        }
        void Center()
        {
            var tile = _tile; if (tile?.Camera == null) return;
            if (CameraMode) { OnCamera(Ptz.CenterView, "Centered."); return; }
            tile.SetDigitalZoom(tile.DZoom, 0.5f, 0.5f);
        }
        // Wheel in the tile: Camera vPTZ = zoom steps; local = digital zoom in MxScout only, in the direction of the point
        // under the mouse.
        public void Wheel(CameraTile t, int delta, Point at)
        {
            // Wheel over another tile makes it the active one before zooming.
            if (t != _tile) Bind(t);
            if (CameraMode) { Zoom(delta > 0); return; }
            var p = t.PicturePoint(at); float z0 = t.DZoom;
            // One wheel notch (delta 120) scales by 1.25 and a notch back divides by 1.25, clamped
            // to 1x..8x. A half notch (60) scales by about 1.118.
            float z1 = Math.Max(1f, Math.Min(8f, z0 * (float)Math.Pow(1.25, delta / 120.0)));
            if (p == null) t.SetDigitalZoom(z1, t.DCx, t.DCy);
            else
            {
                // Keeps the point under the cursor fixed. Example: z0=1 puts the cursor at picture
                // 0.8 with fx=0.8; z1=1.25 gives w=0.8 and centre 0.8-0.64+0.4=0.56, so 0.8 is
                // still 80% across the view.
                var r = CameraTile.ZoomRegion(z0, t.DCx, t.DCy);   // picture fraction under the cursor stays under the cursor
                float fx = (p.Value.X - r.X) / r.Width, fy = (p.Value.Y - r.Y) / r.Height;
                float w = 1f / z1;
                t.SetDigitalZoom(z1, p.Value.X - fx * w + w / 2, p.Value.Y - fy * w + w / 2);
            }
            Say(t.DZoom > 1.001f ? string.Format("In MxScout - zoom {0:0.0}x (drag the picture to move).", t.DZoom) : "In MxScout - full picture.");
        }
        // Click in the picture (only active tile, only when the checkbox is ticked - a normal click selects the tile):
        // Camera vPTZ = the camera's view turns to the clicked point; local = the zoomed view centers on that point.
        public void PictureClick(CameraTile t, PointF p)
        {
            // Clicks on other tiles, or with the option off, only select the tile.
            if (!ConfigStore.Config.Settings.PtzClickCenter || t != _tile) return;
            if (CameraMode)
            {
                // A source size of zero or less means no picture has arrived yet, so there is
                // nothing to map the click to.
                var src = t.SourceSize; if (src.Width <= 0) return;
                // p is a 0..1 fraction of the picture, converted to source pixels. Example: 0.25
                // on a 1280-wide source gives x=320.
                int cx = (int)(p.X * src.Width), cy = (int)(p.Y * src.Height);
                t.Camera.PtzAway = true; t.Invalidate();
                OnCamera(c => Ptz.CenterOn(c, cx, cy), "Centered on the spot you clicked.");
                return;
            }
            if (t.DZoom > 1.001f) t.SetDigitalZoom(t.DZoom, p.X, p.Y);
        }

        void GoPreset(int n)
        {
            var tile = _tile; var cam = tile?.Camera; if (cam == null) return;
            if (CameraMode)
            {
                var p = Ptz.Find(cam, n, "camera");
                if (p == null) { Say($"Preset {n} is empty - right-click it to save the current view."); return; }
                // The view counts as parked away unless A is at most 1000 and B and C are both 0,
                // which SavePreset's status text shows as zoom 1.0x with no offset.
                cam.PtzAway = p.A > 1000 || p.B != 0 || p.C != 0; tile.Invalidate();   // view parked away from home = no digital layer underneath
                OnCamera(c => Ptz.GoTo(c, (int)p.A, (int)p.B, (int)p.C), $"Preset {n}.");
                return;
            }
            var lp = Ptz.Find(cam, n, "local");
            if (lp == null) { Say($"Preset {n} is empty - right-click it to save the current view."); return; }
            tile.SetDigitalZoom((float)lp.A, (float)lp.B, (float)lp.C);
            Say($"Preset {n}.");
        }
        void PresetMenu(int n, Control at)
        {
            var cam = _tile?.Camera; if (cam == null) return;
            string kind = CameraMode ? "camera" : "local";
            // Each right-click makes a new menu; the one before is done by now and is let go here.
            _presetMenu?.Dispose();
            var menu = _presetMenu = new ContextMenuStrip { Items = {
                { $"Save the current view as preset {n}", null, (s, e) => SavePreset(n) },
            }};
            menu.Items.Add($"Clear preset {n}", null, (s, e) => { Ptz.Clear(cam, n, kind); RefreshPresets(); Say($"Preset {n} cleared."); }).Enabled = Ptz.Find(cam, n, kind) != null;
            menu.Show(at, new Point(0, at.Height));
        }
        void SavePreset(int n)
        {
            var tile = _tile; var cam = tile?.Camera; if (cam == null) return;
            // A local preset stores zoom, centre X and centre Y in A, B and C.
            if (!CameraMode) { Ptz.Save(cam, new Ptz.Preset { Number = n, Kind = "local", A = tile.DZoom, B = tile.DCx, C = tile.DCy }); RefreshPresets(); Say($"Saved as preset {n}."); return; }
            Say("Asking the camera where it's looking...");   // Camera vPTZ preset = the view parameters the camera reports for this exact spot
            new System.Threading.Thread(() =>
            {
                // The query runs off the UI thread. q holds at least three values, and err is read
                // only when q is null.
                string err; int[] q = Ptz.Query(cam, out err);
                // BeginInvoke throws once the panel's handle is gone (the window was closed
                // meanwhile), and that is swallowed as in OnCamera.
                try { BeginInvoke((Action)(() =>
                {
                    if (q == null) { Say("Couldn't save: the camera didn't report its position" + (err.Length > 0 ? " (" + err + ")" : "") + ". Use In MxScout presets instead."); return; }
                    Ptz.Save(cam, new Ptz.Preset { Number = n, Kind = "camera", A = q[0], B = q[1], C = q[2] });
                    RefreshPresets(); Say($"Saved as preset {n} (zoom {q[0] / 1000.0:0.0}x).");
                })); }
                catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
