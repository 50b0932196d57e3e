/*
 * Shows a foldable panel of one-click softbuttons for the camera of the selected tile, plus a
 * custom gradient-painted button and a tooltip that appears above the hovered item. Bind stores
 * the tile and calls Rebuild, which recreates every button from SoftButtons.For. It may also start
 * a background read of the camera's own config. That read's result goes into static dictionaries
 * shared by every panel, keyed by camera Id, and is marshalled back with BeginInvoke to rebuild
 * only if that camera is still selected. Clicking a button checks permission and an optional
 * confirmation, then runs the command either directly through the host's callback or on a worker
 * thread that reports to the status line. AboveTip keeps a single pending target, starts a hover
 * timer on it, and clears all state on any leave, press or form change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// A panel at the bottom of the explorer window: one-click commands for the selected camera,
    /// one button per row, the full width of the panel. Folds away by its own title bar.
    /// </summary>
    public class SoftButtonPanel : UserControl
    {
        /// <summary>
        /// The title bar; clicking it flips the NavButtonsOpen setting, and its Open state is
        /// re-read from settings on every Rebuild.
        /// </summary>
        private readonly SectionBar _head = new SectionBar("Softbuttons");
        private readonly FlowLayoutPanel _flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, Padding = Dpi.Pad(6, 5, 6, 2),
            BackColor = Color.FromArgb(226, 232, 244),
            FlowDirection = FlowDirection.TopDown, WrapContents = false
        };
        private readonly Label _status = new Label
        {
            Dock = DockStyle.Bottom, Height = Dpi.S(18), ForeColor = Color.DimGray,
            Font = new Font("Segoe UI", Dpi.Pt(8F)), Padding = Dpi.Pad(8, 0, 0, 0), UseMnemonic = false,
            AutoEllipsis = true, BackColor = Color.FromArgb(226, 232, 244)
        };
        private readonly ToolTip _tips;
        /// <summary>
        /// Called nowhere in this class; only _tile, set by Bind, decides which camera the buttons
        /// act on.
        /// </summary>
        private readonly Func<CameraTile> _active;
        /// <summary>
        /// Host callback for commands whose kind is "mx": it gets the command's argument and the
        /// tile, and runs on the UI thread.
        /// </summary>
        private readonly Action<string, CameraTile> _runMx;
        private CameraTile _tile;
        /// <summary>
        /// Body height when open, recomputed by Rebuild; the panel's Height is the title bar plus
        /// this, or the title bar alone when folded.
        /// </summary>
        private int _bodyH;
        /// <summary>Each camera's own buttons, with when they were read.</summary>
        private static readonly ConcurrentDictionary<string, (DateTime at, List<SoftButton> buttons)> _fromCamera =
            new ConcurrentDictionary<string, (DateTime, List<SoftButton>)>();

        public SoftButtonPanel(ToolTip tips, Func<CameraTile> active, Action<string, CameraTile> runMx)
        {
            _tips = tips; _active = active; _runMx = runMx;
            Dock = DockStyle.Bottom;
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", Dpi.Pt(8.5F));
            Controls.Add(_flow);
            Controls.Add(_status);
            Controls.Add(_head);
            var menu = new ContextMenuStrip();
            menu.Items.Add("Show What the Camera Has for Softbuttons...", null, (s, e) => ShowCameraSettings());
            menu.Items.Add("Read the Camera's Softbuttons Again", null, (s, e) => { if (_tile?.Camera != null) LoadFromCamera(_tile.Camera); });
            _status.ContextMenuStrip = menu;
            _head.ContextMenuStrip = menu;
            tips.SetToolTip(_status, "What happened with the last button, or what MxScout found among the camera's own softbuttons.\nRight-click for details.");
            // Folding is stored as an app setting, so the change is announced and the panel is
            // resized by Rebuild rather than by hiding controls here.
            _head.Click += delegate { var st = ConfigStore.Config.Settings; st.NavButtonsOpen = !st.NavButtonsOpen; ConfigStore.NotifyChanged("settings"); Rebuild(); };
            tips.SetToolTip(_head, "SOFTBUTTONS: one-click commands for the ACTIVE tile's camera - like the softbuttons down the left of the camera's own web page.\nClick this bar to fold the section away or open it again.");
            // Binding null at construction lays out the empty state and prompts the user to click
            // a tile.
            Bind(null);
        }

        /// <summary>The selected camera (or null).</summary>
        public void Bind(CameraTile t)
        {
            _tile = t;
            // Rebuild runs first so the list appears at once from cached camera buttons, if any; a
            // fresh read below can replace them later.
            Rebuild();
            // The camera's OWN buttons join the list - the "•".
            Camera c = t?.Camera;
            // A camera is read only when it is live, the CameraSoftButtons setting is on, and it
            // has no entry or its entry is over 10 minutes old. Selecting the same camera again
            // within 10 minutes reuses the cache.
            if (c != null && c.IsLive && ConfigStore.Config.Settings.CameraSoftButtons &&
                (!_fromCamera.TryGetValue(c.Id, out var hit) || DateTime.Now - hit.at > TimeSpan.FromMinutes(10)))
                LoadFromCamera(c);
        }

        /// <summary>
        /// Reads this camera's own config in the background and picks its softbuttons out of it.
        /// Results are shown and remembered so a camera isn't read again every time it's selected.
        /// </summary>
        private void LoadFromCamera(Camera cam)
        {
            // The entry is stamped with the current time before the thread starts, keeping any
            // earlier buttons. A Bind during the read then sees a fresh entry and does not start a
            // second read.
            _fromCamera[cam.Id] = (DateTime.Now, _fromCamera.TryGetValue(cam.Id, out var prev) ? prev.buttons : new List<SoftButton>());
            new Thread(() =>
            {
                string note;
                var list = new List<SoftButton>();
                try
                {
                    var raw = CameraConfig.DownloadConfig(cam, out var how);
                    // `how` carries the reason from DownloadConfig when it returns null; that
                    // reason becomes the note shown to the user.
                    if (raw == null) note = "Couldn't read the camera's own softbuttons: " + how;
                    else
                    {
                        list = SoftButtons.FromConfig(raw);
                        // The raw text is kept so ShowCameraSettings can list it later without
                        // another download.
                        _rawCfg[cam.Id] = raw;
                        note = list.Count > 0
                            ? string.Format("{0} of the camera's own softbuttons shown (•).", list.Count)
                            : "No usable softbuttons found in the camera's settings - right-click here for details.";
                    }
                }
                catch (Exception ex) { note = "Couldn't read the camera's own softbuttons: " + ex.Message; }
                // On failure this stores an empty list with a new time, so the camera is not
                // retried for 10 minutes unless asked from a menu.
                _fromCamera[cam.Id] = (DateTime.Now, list);
                _notes[cam.Id] = note;
                // Back on the UI thread the panel rebuilds only if its tile still shows this
                // camera; otherwise the note waits in _notes for Rebuild to pick up. BeginInvoke
                // throws if the panel's handle is gone, and that is swallowed.
                try { BeginInvoke((Action)(() => { if (_tile?.Camera == cam) { Rebuild(); Say(note); } })); }
                catch { }
            }) { IsBackground = true, Name = "Camera softbuttons" }.Start();
        }

        /// <summary>Re-read a camera's buttons next time it's selected (after an edit).</summary>
        public static void ForgetCameraButtons() { _fromCamera.Clear(); }

        public void Rebuild()
        {
            var s = ConfigStore.Config.Settings;
            var cam = _tile?.Camera;
            _head.Open = s.NavButtonsOpen;
            _head.Detail = cam?.Display ?? "";
            _flow.SuspendLayout();
            // Every old button is removed and disposed before new ones are made, so the flow only
            // ever holds the current list plus the Edit button.
            foreach (Control old in _flow.Controls.Cast<Control>().ToList()) { _flow.Controls.Remove(old); old.Dispose(); }
            // The width leaves room for padding and any visible vertical scroll bar, and is never
            // under 120 scaled pixels. Before the panel has a width, 330 is assumed; for example,
            // 330 - 14 = 316, or about 299 when a 17-pixel scroll bar shows.
            int w = Math.Max(Dpi.S(120), (Width > 0 ? Width : Dpi.S(330)) - Dpi.S(14) -
                    (_flow.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0));
            // The camera's own buttons are passed in only when the setting is on and a cache entry
            // exists; otherwise null is passed. For an offline camera, only "mx" buttons are kept,
            // since they don't talk to the camera.
            var shown = cam == null ? new List<SoftButton>() : SoftButtons.For(cam,
                s.CameraSoftButtons && _fromCamera.TryGetValue(cam.Id, out var theirs) ? theirs.buttons : null)
                .Where(b => cam.IsLive || SoftButtons.Kind(b.Command) == "mx").ToList();
            foreach (var b in shown)
            {
                string label = (b.FromCamera ? "• " : "") + b.Name;
                var btn = new GradientButton
                {
                    Text = label,
                    Width = w, Height = Dpi.S(27), Tint = SoftButtons.ParseColor(b.Color),
                    Margin = new Padding(0, 0, 0, Dpi.S(3))
                };
                // A right-click also raises Click, so only a left click, or a click not from the
                // mouse, runs the button.
                btn.Click += (s2, e2) => { if (!(e2 is MouseEventArgs me) || me.Button == MouseButtons.Left) RunButton(b); };   // a right-click opens the menu only
                btn.MouseUp += (s2, e2) => { if (e2.Button == MouseButtons.Right) ButtonMenu(b, btn); };
                // The tooltip's last line depends on the button's origin: camera-defined, limited
                // to one camera by a non-empty CameraId, or shared by all cameras.
                _tips.SetToolTip(btn, b.Name + "\n" + SoftButtons.Describe(b.Command) + (b.Confirm ? "\n(asks before running)" : "") +
                    (b.FromCamera ? "\n\n• = one of the camera's OWN softbuttons (defined in its Admin Menu > Softbuttons)."
                     : b.CameraId.Length > 0 ? "\n\nOnly on this camera." : "\n\nOn every camera.") + "\nRight-click to edit.");
                _flow.Controls.Add(btn);
            }
            var edit = new Button
            {
                Text = "✎ Edit...", Width = w, Height = Dpi.S(28), FlatStyle = FlatStyle.Flat,
                BackColor = Color.White, Margin = Dpi.Pad(2), Enabled = true
            };
            edit.Click += (s2, e2) => OpenEditor(null);
            _tips.SetToolTip(edit, "Add, change, color, reorder or remove softbuttons - for all cameras or just this one.\nA button can run a camera command, change a camera setting, call a web address (e.g. a door relay) or do an MxScout action.");
            _flow.Controls.Add(edit);
            _flow.ResumeLayout();
            int rows = shown.Count + 1;               // + the Edit button
            // The height covers 1 to 9 rows, and more rows scroll. For example, 3 buttons plus
            // Edit make 4 rows: 4 × 30 + 12 + 18 status = 150 units, each scaled by Dpi.S.
            _bodyH = Math.Min(9, Math.Max(1, rows)) * Dpi.S(30) + Dpi.S(12) + _status.Height;
            _flow.Visible = _status.Visible = s.NavButtonsOpen;
            Height = _head.Height + (s.NavButtonsOpen ? _bodyH : 0);
            if (cam == null) { Say("Click a tile to see its camera's buttons."); return; }
            // The status is replaced only when it is blank or still the "click a tile" prompt, so
            // a button's result survives later rebuilds. Otherwise it shows the stored note,
            // "Reading..." while a read is due, or nothing.
            if (_status.Text.StartsWith("Click a tile") || _status.Text.Length == 0)
                Say(_notes.TryGetValue(cam.Id, out var n) ? n
                          : cam.IsLive && s.CameraSoftButtons ? "Reading the camera's own softbuttons..." : "");
        }
        /// <summary>
        /// Raw config text per camera Id, written by the read thread and read by
        /// ShowCameraSettings.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _rawCfg = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// The last read's message per camera Id, used for the status line and for the settings
        /// dialog's header.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _notes = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// The camera's own softbutton sections, laid out. We can't promise one particular name for them,
        /// so we list the sections that look as though they hold buttons / pages / menus.
        /// </summary>
        private void ShowCameraSettings()
        {
            var cam = _tile?.Camera;
            if (cam == null) return;
            // With no raw config stored, either the read failed and its note explains why, or no
            // read has finished yet.
            if (!_rawCfg.TryGetValue(cam.Id, out string raw))
            {
                MessageBox.Show(FindForm(),
                    _notes.TryGetValue(cam.Id, out var why) ? why :
                    "MxScout hasn't read this camera's settings yet - wait a moment and try again.",
                    "Camera Softbuttons");
                return;
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Camera: " + cam.Display + "  " + cam.Model + "  " + cam.Firmware);
            sb.AppendLine(_notes.TryGetValue(cam.Id, out var n) ? n : "");
            sb.AppendLine();
            int shown = 0;
            // A section is listed when its name matches a button-like word, or when any key=value
            // line in it matches button words.
            foreach (var (sec, keys) in Readdress.Parse(raw))
            {
                // Only show the sections that concern buttons (or pages/menus/ui), so this is readable.
                bool btnSec = System.Text.RegularExpressions.Regex.IsMatch(sec,
                    "button|soft|page|menu|user|layout|ui", RegexOptions.IgnoreCase);
                bool btnKeys = keys.Any(k => System.Text.RegularExpressions.Regex.IsMatch(k.Key + "=" + k.Value,
                    "button|softb|rcontrol|action=", RegexOptions.IgnoreCase));
                if (!btnSec && !btnKeys) continue;
                sb.AppendLine("SECTION " + sec);
                foreach (var kv in keys)
                    sb.AppendLine(kv.Key + "=" + (Regex.IsMatch(kv.Key, "pass|pwd|secret|key|token", RegexOptions.IgnoreCase) ? "(hidden)" : kv.Value));
                sb.AppendLine("ENDSECTION " + sec);
                // At most 40 matching sections are listed, keeping the window a manageable size.
                if (++shown >= 40) break;
            }
            // When nothing matched, every section name is listed instead; this parses the raw text
            // a second time.
            if (shown == 0)
                sb.AppendLine("Nothing in the camera's settings looks like softbuttons.\r\nSection names: " +
                              string.Join(", ", Readdress.Parse(raw).Select(x => x.Item1)));

            // A small window with the text, because this can be long.
            using (var f = new Form
            {
                Text = "Camera Softbuttons - " + cam.Display, Size = Dpi.Sz(720, 560),
                StartPosition = FormStartPosition.CenterParent, Icon = Icons.AppIcon(),
                MinimizeBox = false
            })
            {
                var box = new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                    WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", Dpi.Pt(9F)),
                    Text = sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n")
                };
                var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = Dpi.Pad(8) };
                var close = new Button { Text = "Close", AutoSize = true, MinimumSize = Dpi.Sz(90, 30), DialogResult = DialogResult.Cancel };
                var copy = new Button { Text = "Copy All", AutoSize = true, MinimumSize = Dpi.Sz(90, 30) };
                // A failing clipboard call is ignored; the caption changes to "Copied" only on
                // success.
                copy.Click += (s, e) => { try { Clipboard.SetText(box.Text); copy.Text = "Copied"; } catch { } };
                btns.Controls.Add(close); btns.Controls.Add(copy);
                btns.Controls.Add(new Label { Text = "Passwords are hidden. Paste this to Claude/Belvelor if the camera's buttons don't appear.", AutoSize = true, Padding = Dpi.Pad(0, 8, 20, 0) });
                f.Controls.Add(box); f.Controls.Add(btns);
                // Close has DialogResult.Cancel and is the CancelButton, so both it and Esc end
                // ShowDialog.
                f.CancelButton = close;
                f.ShowDialog(FindForm());
            }
        }

        /// <summary>
        /// Same width rule as Rebuild, without the 330 fallback, so existing rows follow the
        /// panel's width without a rebuild.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Buttons fill the width.
            int w = Math.Max(Dpi.S(120), Width - Dpi.S(14) -
                    (_flow.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0));
            foreach (var c in _flow.Controls) ((Control)c).Width = w;
        }
        /// <summary>
        /// Assigning only on change avoids repainting the label when the same message repeats.
        /// </summary>
        private void Say(string s) { if (_status.Text != s) _status.Text = s; }

        private void RunButton(SoftButton b)
        {
            // Captured now, so the command and its result belong to the tile clicked even if the
            // selection changes while it runs.
            var tile = _tile;                       // this one's camera, not whichever is selected now
            var cam = tile?.Camera;
            if (cam == null) return;
            // Permission is checked before any confirmation, so a user without the right is never
            // asked.
            if (!Users.Check(Perm.SoftButtons, "softbutton " + b.Name)) { Say("Not allowed for " + Users.Who + "."); return; }
            if (b.Confirm && MessageBox.Show(this, b.Name + " on " + cam.Display + "?\n\n" + SoftButtons.Describe(b.Command),
                    "Softbutton", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { return; }
            // "mx" commands are MxScout's own actions and run at once through the host callback,
            // with no worker thread.
            if (SoftButtons.Kind(b.Command) == "mx") { _runMx(SoftButtons.Arg(b.Command), tile); Say(b.Name + "."); return; }
            Say(b.Name + "...");
            // Camera commands run off the UI thread, and SoftButtons.Run returns success plus a
            // note. The result is marshalled back and shown with ✔ or ✖, and it is dropped if the
            // panel is gone.
            new Thread(() =>
            {
                bool ok; string note;
                (ok, note) = SoftButtons.Run(cam, b);
                try { BeginInvoke((Action)(() => Say((ok ? "✔ " : "✖ ") + b.Name + ": " + note))); }
                catch { }
            }) { IsBackground = true, Name = "Softbutton" }.Start();
        }

        private ContextMenuStrip _buttonMenu;     // the last button menu, disposed when the next one opens

        private void ButtonMenu(SoftButton b, Control at)
        {
            // Each right-click makes a new menu; the one before is done by now and is let go here.
            _buttonMenu?.Dispose();
            // Camera-defined buttons can't be edited here; they can be copied into a new button or
            // reread instead.
            var m = _buttonMenu = new ContextMenuStrip();
            if (b.FromCamera)
            {
                m.Items.Add("Copy into MxScout's buttons (to change it)...", null,
                    (s, e) => OpenEditor(new SoftButton { Name = b.Name, Color = b.Color, Command = b.Command, CameraId = _tile?.Camera?.Id ?? "" }));
                m.Items.Add("Read the camera's buttons again", null,
                    (s, e) => { if (_tile?.Camera != null) LoadFromCamera(_tile.Camera); });
            }
            else m.Items.Add("Edit This Button...", null, (s, e) => OpenEditor(b));
            // Opens just below the button's bottom edge.
            m.Show(at, new Point(0, at.Height));
        }

        private void OpenEditor(SoftButton select)
        {
            // Editing needs the app-settings permission, which differs from the one needed to run
            // buttons.
            if (!Users.Check(Perm.AppSettings, "edit softbuttons")) { Say("Not allowed for " + Users.Who + ": changing MxScout settings."); return; }
            using (var f = new SoftButtonsForm(_tips, _tile?.Camera, select))
            {
                // After a saved edit, every camera's cache is cleared and the tile is bound again,
                // which rereads a live camera and rebuilds the list.
                if (f.ShowDialog(FindForm()) == DialogResult.OK) { ForgetCameraButtons(); Bind(_tile); }
            }
        }
    }

    /// <summary>
    /// A button with a gradient fill (its own colour fading to a lighter shade of it, like the camera's
    /// own softbuttons) - plain WinForms buttons can't draw a gradient.
    /// </summary>
    public class GradientButton : Control
    {
        /// <summary>
        /// The base colour; OnPaint lightens it on hover, darkens it on press, and never stores the
        /// changed shades.
        /// </summary>
        public Color Tint = SystemColors.Control;
        private bool _hot, _down;
        /// <summary>One font for every button: a control's Dispose doesn't release a font it was given.</summary>
        private static readonly Font ButtonFont = new Font("Segoe UI", Dpi.Pt(9F));
        public GradientButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = ButtonFont;
            Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = _down = false; Invalidate(); }
        /// <summary>
        /// Only the left button shows the pressed look; every mouse-up clears it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _down = false; Invalidate(); }

        /// <summary>
        /// Blends each channel linearly and truncates, giving an opaque result: t = 0 gives a, and
        /// t = 1 gives b. Mixing (100, 0, 200) with white at 0.25 gives (138, 63, 213).
        /// </summary>
        private static Color Mix(Color a, Color b, float t)
        { return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t)); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // One pixel smaller than the control, so the border's right and bottom lines fall
            // inside it; below 4 pixels nothing is drawn.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (r.Width < 4 || r.Height < 4) return;
            // Pressed beats hover: pressed is slightly darker, and hover is 25% toward white.
            var c = _down ? ControlPaint.Dark(Tint, 0.05f) : _hot ? Mix(Tint, Color.White, 0.25f) : Tint;

            // Grey/neutral colours go light at the top fading to the colour at the bottom.
            if (Tint.GetSaturation() < 0.12f)
            {
                // Vertical fade from halfway to white at the top down to the full colour at the
                // bottom.
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(r, Mix(c, Color.White, 0.5f), c,
                        System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    g.FillRectangle(br, r);
            }
            else
            {
                // Real colours mirror left to right: light at the edges, a band of the colour in the middle.
                Color edge = Mix(c, Color.White, 0.85f);
                // The two end colours are placeholders; InterpolationColors sets the real blend.
                // It runs edge, then full colour from 35% to 65% of the width, then edge again.
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.White, Color.White,
                        System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    br.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                    {
                        Colors = new[] { edge, c, c, edge },
                        Positions = new[] { 0f, 0.35f, 0.65f, 1f }
                    };
                    g.FillRectangle(br, r);
                }
            }
            // The border is darker while the mouse is over the button.
            using (var pen = new Pen(_hot ? Color.FromArgb(70, 80, 100) : Color.FromArgb(150, 155, 165))) g.DrawRectangle(pen, r);
            // A half-transparent white line one pixel inside the top edge.
            using (var shine = new Pen(Color.FromArgb(120, 255, 255, 255))) g.DrawLine(shine, 1, 1, r.Right - 1, 1);
            // Single line, centred, with no & mnemonics and an ellipsis when the text is too long.
            TextRenderer.DrawText(g, Text, Font, r, Enabled ? Color.Black : Color.Gray,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
    /// <summary>
    /// Shows a tip whose bottom edge sits just above the item (or below it when there's no room),
    /// after a short hover. Works for whole controls (SetToolTip) and for a ToolStrip's items (Attach).
    /// </summary>
    public class AboveTip : IDisposable
    {
        private readonly TipWindow _tip = new TipWindow();
        /// <summary>
        /// A WinForms timer, so its Tick and the Show it calls run on the UI thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer _hover = new System.Windows.Forms.Timer { Interval = 550 };     // tooltip delay
        /// <summary>
        /// Current text per control; the handlers read it at event time, so a later SetToolTip only
        /// has to update the entry.
        /// </summary>
        private readonly Dictionary<Control, string> _controls = new Dictionary<Control, string>();
        /// <summary>
        /// Forms whose Deactivate, Move and Resize have already been wired to Hide, so each form is
        /// wired only once.
        /// </summary>
        private readonly HashSet<Form> _hooked = new HashSet<Form>();
        /// <summary>
        /// _owner, _area and _text describe the one pending or shown tip; Hide clears all three.
        /// </summary>
        private Control _owner;
        private Rectangle _area;
        private string _text;
        private bool _showing;

        public AboveTip() { _hover.Tick += (s, e) => { _hover.Stop(); Show(); }; }

        /// <summary>Shows the tips of a ToolStrip's items (their ToolTipText) in place of the strip's own.</summary>
        public void Attach(ToolStrip strip)
        {
            // The strip's built-in item tooltips are turned off so only this tip shows.
            strip.ShowItemToolTips = false;
            strip.MouseMove += (s, e) =>
            {
                var hit = strip.GetItemAt(e.Location);
                string t = hit?.ToolTipText;
                // A hosted control with no tip text falls back to its own text.
                if (hit is ToolStripControlHost h && string.IsNullOrEmpty(t)) t = h.Control.Text;
                // Over empty strip space the text is null, which hides any tip and starts no
                // timer.
                Track(strip, hit != null ? hit.Bounds : Rectangle.Empty, hit == null ? null : t);
            };
            strip.MouseLeave += (s, e) => Hide();
            strip.MouseDown += (s, e) => Hide();
            foreach (ToolStripItem it in strip.Items)
            {
                var item = it;
                item.MouseEnter += (s, e) => Track(strip, item.Bounds, item.ToolTipText);
                // Hides only if this item is still the tracked one, so leaving it after the next
                // item has taken over does nothing.
                item.MouseLeave += (s, e) => { if (_owner == strip && _area == item.Bounds) Hide(); };
                item.MouseDown += (s, e) => Hide();
            }
            // A TextBox/ComboBox hosted on a strip gets the mouse itself, so its control is watched too.
            foreach (ToolStripItem it in strip.Items)
                if (it is ToolStripControlHost h)
                {
                    var c = h.Control;
                    c.MouseMove += (s, e) => Track(strip, h.Bounds, string.IsNullOrEmpty(h.ToolTipText) ? c.Text : h.ToolTipText);
                    c.MouseLeave += (s, e) => Hide();
                    c.MouseDown += (s, e) => Hide();
                }
        }

        public void SetToolTip(Control c, string text)
        {
            // Handlers are attached only once per control; a repeat call just replaces the text.
            if (_controls.ContainsKey(c)) { _controls[c] = text; return; }
            _controls[c] = text;
            // Moving with a mouse button held hides the tip instead of tracking.
            c.MouseMove += (s, e) => { if (e.Button == MouseButtons.None) Track(c, c.ClientRectangle, _controls[c]); else Hide(); };
            c.MouseLeave += (s, e) => Hide();
            c.MouseDown += (s, e) => Hide();
            c.MouseWheel += (s, e) => Hide();
        }

        private void Track(Control owner, Rectangle area, string text)
        {
            // Repeated moves over the same target are ignored, so the hover delay isn't restarted
            // by small movements.
            if (owner == _owner && area == _area && text == _text) return;
            Hide();
            _owner = owner; _area = area; _text = text;
            // Empty text leaves the tip hidden, with no timer running.
            if (!string.IsNullOrEmpty(text)) _hover.Start();
        }

        private void Show()
        {
            // The owner may have closed or lost its handle during the delay, so nothing shows
            // then.
            if (_owner == null || string.IsNullOrEmpty(_text) || _owner.IsDisposed || !_owner.IsHandleCreated) return;
            var form = _owner.FindForm();
            if (form == null || !form.Visible || form.WindowState == FormWindowState.Minimized) return;
            if (_hooked.Add(form))          // once per form: gone whenever focus leaves it
            {
                form.Deactivate += (s, e) => Hide();
                form.Move += (s, e) => Hide();
                form.Resize += (s, e) => Hide();
            }
            _tip.SetText(_text);
            Size ts = _tip.Size;
            // The size is read after SetText and its height lifts the tip so its bottom sits 6
            // scaled pixels above the area's top.
            Point p = _owner.PointToScreen(new Point(_area.Left, _area.Top - ts.Height - Dpi.S(6)));
            var wa = Screen.FromControl(_owner).WorkingArea;
            // Shifted left to stay within the working area, then clamped to its left edge.
            if (p.X + ts.Width > wa.Right) p.X = wa.Right - ts.Width;   // keep it on the screen
            if (p.X < wa.Left) p.X = wa.Left;
            // Only the height is moved, to 6 scaled pixels below the area; the horizontal position
            // stays.
            if (p.Y < wa.Top) p.Y = _owner.PointToScreen(new Point(0, _area.Bottom + Dpi.S(6))).Y;   // no room above - put it below
            _tip.ShowAt(p);
            _showing = true;
        }

        public void Hide()
        {
            _hover.Stop();
            if (_showing) _tip.HideTip();
            // The state is cleared even when no tip was shown, so the next Track always starts a
            // new delay.
            _showing = false; _owner = null; _text = null; _area = Rectangle.Empty;
        }

        public void Dispose() { _hover.Dispose(); _tip.Dispose(); }
    }
}
