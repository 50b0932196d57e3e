/*
 * Builds the playback control strip and timeline that drive recorded-video replay, and keeps a
 * single Position that every control moves. The buttons, date picker and timeline drags call Play,
 * Pause, Faster, Step, GoTo or Jump, which update Position and Speed, refresh the labels and raise
 * Moved so the host can redraw. A 40 ms timer only advances Position after Start has started it,
 * and only while Playing is true and no drag is under way. Export and live requests are passed to
 * the host through events, and the Link All toggle is written straight into the shared settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>The VMS play control: play, reverse, fast/slow (like Milestone and MOBOTIX MxControlCenter),
    /// a draggable timeline that shows where recordings exist, and exact date/time jump.</summary>
    public class PlaybackBar : Panel
    {
        /// <summary>
        /// Step calls this with the current position and only the sign of the frame count, so the
        /// magnitude is dropped; a null delegate or a null result falls back to a fixed time
        /// offset.
        /// </summary>
        public System.Func<DateTime, int, DateTime?> FrameStepper;   // (at, dir)

        /// <summary>
        /// Starts five minutes in the past, so a first Play has recorded material ahead before the
        /// two-second cap in Clock_Tick stops it.
        /// </summary>
        public DateTime Position { get; private set; } = DateTime.Now.AddMinutes(-5);
        public double Speed { get; private set; } = 1.0;             // negative = rewind
        public bool Playing { get; private set; }
        public static readonly double[] Speeds = { 1, 2, 4, 8, 16, 32, 64, 128 };
        /// <summary>
        /// While this is true Clock_Tick returns before moving Position, so a drag is never
        /// overwritten by the timer.
        /// </summary>
        public bool Scrubbing { get; private set; }   // true while dragging the timeline

        public readonly Timeline TimelineView;
        private readonly ToolStrip _strip;
        private ToolStripButton _btnPlay, _btnReverse, _btnPause;
        private ToolStripLabel _speedLabel, _posLabel;
        private DateTimePicker _picker;
        private ToolStripButton _link;

        public event Action Moved;          // position changed (updates the picture)
        public event Action ExportClicked;  // asks the parent to open the export dialog
        public event Action LiveClicked;    // asks the parent to switch the selected tile/layout back to live

        public PlaybackBar(ToolTip tips)
        {
            Height = Dpi.S(96);
            BackColor = Color.FromArgb(236, 239, 244);
            Padding = Dpi.Pad(6, 4, 6, 2);

            TimelineView = new Timeline { Dock = DockStyle.Fill };
            // The drag handler sets Position directly and skips Follow or CenterOn, because the
            // timeline already shows the time under the mouse; Moved is raised on every drag step
            // so the pictures follow live.
            TimelineView.Scrub += (t, dragging) => { Scrubbing = dragging; Position = t; UpdateLabels(); Moved?.Invoke(); };
            // _above is a field initializer, so it already exists here even though it is declared
            // further down the class.
            _above.SetToolTip(TimelineView,
                "The recording timeline.\n\n" +
                "Green = the active camera recorded here (gray = another camera in the layout did).\n" +
                "The red line is the moment the selected tiles are showing.\n\n" +
                "Click or drag anywhere on it to scrub through the video of the SELECTED tiles " +
                "(yellow frame; Ctrl+click tiles to select several, Ctrl+A for all,\n" +
                "or switch on Link All to move every tile). The pictures follow the mouse and sharpen " +
                "when you let go.\n" +
                "Dragging past the end of a recording holds its last picture.\n" +
                "Mouse wheel or the - / + / Fit buttons = zoom (15 seconds up to 7 days across).\n" +
                "Right-drag or Shift+drag = slide the timeline.");

            _strip = new ToolStrip { Dock = DockStyle.Bottom, GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = Dpi.Sz(20, 20),
                RenderMode = ToolStripRenderMode.System, BackColor = BackColor, Padding = Dpi.Pad(0, 2, 0, 0) };
            _strip.ShowItemToolTips = true;
            _strip.Font = new Font("Segoe UI", Dpi.Pt(9f));

            Btn("rew", "Rewind faster",
                "Play BACKWARDS fast. Each click doubles the speed (2x, 4x ... 128x).\nAt high speeds MxScout shows the video smaller and skips frames so it keeps up.", (s, e) => Faster(-1));
            _btnReverse = Btn("reverse", "Play backwards",
                "Play backwards at normal speed (J).", (s, e) => Play(-1));
            Btn("stepback", "Back one frame",
                "Go back exactly one picture (Left arrow).\nShift+Left = 10 seconds, Ctrl+Left = 1 minute.", (s, e) => Step(-1));
            _btnPause = Btn("pause", "Pause",
                "Freeze the selected tiles on this moment (Space or K).", (s, e) => Pause());
            Btn("stepfwd", "Forward one frame",
                "Go forward exactly one picture (Right arrow).\nShift+Right = 10 seconds, Ctrl+Right = 1 minute.", (s, e) => Step(1));
            _btnPlay = Btn("play", "Play",
                "Play forwards at normal speed (Space or L).\n" +
                "Moves the SELECTED tiles that are in playback (yellow frame) - or every tile in playback when Link All is on.\n" +
                "Tiles showing live video aren't affected.", (s, e) => Play(1));
            Btn("ffwd", "Fast forward",
                "Play forwards fast. Each click doubles the speed (2x, 4x ... 128x).\nAt high speeds MxScout shows the video smaller and skips frames so it keeps up.", (s, e) => Faster(1));
            _speedLabel = new ToolStripLabel("1x") { AutoSize = false, Width = Dpi.S(56), Font = new Font("Segoe UI", Dpi.Pt(9.5f), FontStyle.Bold),
                ToolTipText = "Current playback speed and direction." };
            _strip.Items.Add(_speedLabel);
            _strip.Items.Add(new ToolStripSeparator());

            // Link a mosaic's playback: off = each tile scrubs independently; on = one shared clock.
            _link = new ToolStripButton("Link All") { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, Image = Icons.Get("layout", Dpi.S(20)), CheckOnClick = true,
                ToolTipText = "Link all tiles\n\nOFF (normal): the play controls and the timeline move only the SELECTED tiles (yellow frame).\n  " +
                              "Click a tile to control just that one; Ctrl+click to add or remove tiles; Ctrl+A selects them all.\n  " +
                              "The other tiles stay frozen on their own moment, so you can compare different times side by side.\n\n" +
                              "ON: every tile follows one shared timeline - all cameras show the same moment (like MOBOTIX MxControlCenter)." };
            // The checkbox state goes straight into the shared settings, and listeners are told
            // through the "settings" notification.
            _link.Click += (s, e) => { ConfigStore.Config.Settings.PlaybackLinkAll = _link.Checked; ConfigStore.NotifyChanged("settings"); };
            _strip.Items.Add(_link);
            // Sets the starting checked state from the saved setting before the button is shown.
            UpdateLinkButton();
            _strip.Items.Add(new ToolStripSeparator());
            ZoomBtn("−", "Zoom out", "Show a longer stretch of time on the timeline (or turn the mouse wheel over the timeline).", () => TimelineView.ZoomStep(-1));
            ZoomBtn("+", "Zoom in", "Show a shorter stretch of time, for fine scrubbing - down to 15 seconds across the whole timeline (or turn the mouse wheel over the timeline).", () => TimelineView.ZoomStep(1));
            ZoomBtn("Fit", "Fit the recording", "Zoom the timeline to the recording you're on, so dragging moves smoothly through it.\nFor cameras that record all the time, shows 10 minutes around the play head.", () => FitToRecording());
            _strip.Items.Add(new ToolStripSeparator());
            _picker = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "ddd M/d/yyyy  h:mm:ss tt", Width = Dpi.S(190) };
            var host = new ToolStripControlHost(_picker) { ToolTipText = "Type or pick a date and time, then click Go." };
            _strip.Items.Add(host);
            Btn("calendar", "Go", "Jump the selected tiles to the date and time in the box (every tile in playback when Link All is on).", (s, e) => GoTo(_picker.Value), true);
            // Aims 20 seconds back, safely behind the two-second cap that Clock_Tick enforces near
            // the present.
            Btn("now", "Latest", "Jump to the newest recording (a few seconds ago).", (s, e) => GoTo(DateTime.Now.AddSeconds(-20)), true);
            _strip.Items.Add(new ToolStripSeparator());
            _posLabel = new ToolStripLabel("") { Font = new Font("Segoe UI", Dpi.Pt(9.5f)),
                ToolTipText = "The moment being shown.", AutoSize = false, Width = Dpi.S(300), TextAlign = ContentAlignment.MiddleLeft };
            var live = new ToolStripButton("All Live", Icons.Get("live", Dpi.S(20))) { Alignment = ToolStripItemAlignment.Right, DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                ToolTipText = "Put EVERY tile back to live video and close the play controls.\n(To switch only the selected tiles back, use Live in the toolbar or F5.)" };
            live.Click += (s, e) => LiveClicked?.Invoke();
            _strip.Items.Add(live);
            var exp = new ToolStripButton("Export...", Icons.Get("export", Dpi.S(20))) { Alignment = ToolStripItemAlignment.Right, DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                ToolTipText = "Save a piece of recording to a file:\n  - MP4 for YouTube, email or phones, or\n  - the original MOBOTIX .MXG (untouched evidence copy).\nPick cameras and a start/end time in the next window." };
            exp.Click += (s, e) => ExportClicked?.Invoke();
            _strip.Items.Add(exp);

            Controls.Add(TimelineView);
            Controls.Add(_strip);
            _above.Attach(_strip);   // our own tooltips: they appear BELOW the controls, above the timeline - never on top of a row

            // Hooking the handler does not start the timer; only Start does.
            _clock.Tick += Clock_Tick;
            // Playing is still false here, so the speed label changes from its initial "1x" to
            // "Paused".
            UpdateLabels();
        }

        /// <summary>Sync the Link All button with the saved setting (e.g. after reloading the config).</summary>
        public void UpdateLinkButton()
        {
            // Writes only when the value differs, so reloading an unchanged config does not touch
            // the button.
            if (_link != null && _link.Checked != ConfigStore.Config.Settings.PlaybackLinkAll) _link.Checked = ConfigStore.Config.Settings.PlaybackLinkAll;
        }

        private void ZoomBtn(string text, string name, string tip, Action click)
        {
            var b = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text, ToolTipText = name + "\n\n" + tip,
                Font = new Font("Segoe UI", Dpi.Pt(text.Length == 1 ? 12 : 9f), FontStyle.Bold) };
            b.Click += (s, e) => click();
            _strip.Items.Add(b);
        }

        /// <summary>Best visible span for the timeline: the recording we're on (else 10 minutes around the play head).</summary>
        public void FitToRecording()
        {
            // Uses the recording's own span only when it is under an hour; for example 12:00–12:20
            // is shown whole, while a three-hour or continuous recording falls back to five
            // minutes either side of Position.
            if (TimelineView.SpanAround(Position, out var from, out var to) && (to - from).TotalHours < 1) TimelineView.ZoomToFit(from, to);
            else TimelineView.ZoomToFit(Position.AddMinutes(-5), Position.AddMinutes(5));
        }

        /// <summary>
        /// withText is true only for Go and Latest, which show their label beside the icon; the
        /// others show just the icon, with the text kept in the tooltip.
        /// </summary>
        private ToolStripButton Btn(string icon, string text, string tip, EventHandler click, bool withText = false)
        {
            var b = new ToolStripButton(text, Icons.Get(icon, Dpi.S(20)))
            {
                DisplayStyle = withText ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Image,
                ToolTipText = text + "\n\n" + tip
            };
            b.Click += click;
            _strip.Items.Add(b);
            return b;
        }

        // ------------------------------------------- control

        private readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = 40 };
        /// <summary>
        /// Updated on every tick, even when paused, so resuming never measures one huge interval;
        /// Play and Faster also reset it.
        /// </summary>
        private DateTime _lastTick = DateTime.Now;
        private readonly AboveTip _above = new AboveTip();

        public void Start(DateTime at)
        {
            Position = at;
            TimelineView.CenterOn(at);
            _clock.Start();        // the clock keeps running; the form decides whether to advance
            UpdateLabels();
            Moved?.Invoke();
        }
        public void Stop()
        {
            // Position is kept, so a later Start or Play resumes from the same moment.
            _clock.Stop();
            Playing = false;
            UpdateLabels();
        }

        private void Clock_Tick(object sender, EventArgs e)
        {
            var now = DateTime.Now;
            // Elapsed time is measured from the wall clock rather than assumed to be 40 ms, so a
            // late tick still moves video time correctly.
            double dt = (now - _lastTick).TotalSeconds;
            _lastTick = now;
            if (!Playing || Scrubbing) return;          // dragging the timeline owns the picture
            // The 0.5 s cap limits one tick to at most 64 s of video at 128x; a normal 40 ms tick
            // at 128x moves about 5.1 s.
            dt = Math.Min(dt, 0.5);                     // don't leap after a stall
            // A negative Speed moves Position backwards, so forward play and rewind share this one
            // line.
            Position = Position.AddSeconds(dt * Speed);
            // never run past "now": the newest bit of a recording is still being written
            if (Position > now.AddSeconds(-2)) { Position = now.AddSeconds(-2); Pause(); }
            TimelineView.Follow(Position);
            UpdateLabels();
            Moved?.Invoke();
        }

        public void Play(int direction)
        {
            // Always resets to normal speed in the given direction, dropping any fast multiplier.
            Speed = direction < 0 ? -1 : 1; Playing = true; _lastTick = DateTime.Now; UpdateLabels(); Moved?.Invoke();
        }

        public void Pause()
        {
            Playing = false; UpdateLabels(); Moved?.Invoke();
        }

        /// <summary>Toggle play/pause for the Play button.</summary>
        public void TogglePlay()
        {
            // Resumes in the last direction, but at normal speed, since Play ignores the magnitude
            // of Speed.
            if (Playing) Pause();
            else Play(Speed < 0 ? -1 : 1);
        }

        /// <summary>Speed straight up/down the list: 1 -> 2 -> 4 ... 128, the same while rewinding.</summary>
        public void Faster(int direction)
        {
            // cur is 0 unless already playing in the requested direction, so switching direction
            // or starting from pause begins at 2x.
            double cur = Playing && Math.Sign(Speed) == direction ? Math.Abs(Speed) : 0;
            double next = Speeds[1];                     // 2x
            // Picks the first list entry above cur: playing at 4x forward, Faster(1) finds 8.
            foreach (var s in Speeds) if (s > cur) { next = s; break; }
            // At 128x the search finds nothing and next is still 2, so this line keeps the speed
            // at the top entry instead of wrapping.
            if (cur >= Speeds[Speeds.Length - 1]) next = cur;   // already at the top
            if (cur == 0) next = Speeds[1];
            Speed = next * direction;
            Playing = true; _lastTick = DateTime.Now;
            UpdateLabels(); Moved?.Invoke();
        }

        /// <summary>Step one frame (or any amount) forwards/backwards.</summary>
        public void Step(int frames)
        {
            Pause();
            // Without a stepper, Step(1) moves 1/6 s and Step(-10) moves back about 1.67 s.
            Position = FrameStepper?.Invoke(Position, Math.Sign(frames)) ?? Position.AddSeconds(frames / 6.0);
            TimelineView.Follow(Position);
            UpdateLabels(); Moved?.Invoke();
        }
        public void Jump(double seconds)
        {
            // Follow is used instead of CenterOn, unlike GoTo, so short jumps keep the current
            // timeline view.
            Position = Position.AddSeconds(seconds);
            TimelineView.Follow(Position); UpdateLabels(); Moved?.Invoke();
        }
        public void GoTo(DateTime t)
        {
            Position = t;
            TimelineView.CenterOn(t);          // the red line sits in the middle of the timeline
            UpdateLabels(); Moved?.Invoke();
        }
        /// <summary>Effective replay speed; 0 while paused. Used to pick the smaller decode scale at
        /// high rates - the frames are mostly screen-sized tiles, so smooth playback is what counts.</summary>
        public double EffectiveSpeed { get { return Playing ? Speed : 0; } }

        private static void SetText(System.Windows.Forms.ToolStripItem item, string text)
        {
            // Setting Text on a tool strip item can trigger layout and repaint, so an equal value
            // is skipped.
            if (item.Text != text) item.Text = text;
        }

        private void UpdateLabels()
        {
            // these labels refresh every frame while playing, so only write when the text really changed
            string dir = !Playing ? "Paused" : (Speed < 0 ? "◀ " : "") + Math.Abs(Speed) + "x" + (Speed > 0 ? " ▶" : "");
            SetText(_speedLabel, dir);
            SetText(_posLabel, Position.ToString("dddd, MMMM d, yyyy   h:mm:ss tt"));
            // don't fight a user who is typing in the picker
            if (!_picker.Focused)
            {
                // Milliseconds are dropped so the comparison below matches what the
                // second-resolution picker can show; otherwise it would be written on every frame.
                var pos = new DateTime(Position.Year, Position.Month, Position.Day, Position.Hour, Position.Minute, Position.Second);
                // DateTimePicker throws when the value is outside its MinDate and MaxDate range;
                // the exception is swallowed and the picker keeps its old value.
                if (_picker.Value != pos) { try { _picker.Value = pos; } catch { } }
            }
            // toggle buttons: show which way the video is going
            if (_btnPlay.Checked != (Playing && Speed == 1)) _btnPlay.Checked = Playing && Speed == 1;
            if (_btnReverse.Checked != (Playing && Speed == -1)) _btnReverse.Checked = Playing && Speed == -1;
            _btnPause.Checked = !Playing;
            // Gives the timeline the current position on every update so its red line matches what
            // is shown.
            TimelineView.Position = Position;
        }
    }
}
