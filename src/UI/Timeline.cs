using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MxScout.UI
{
    /// <summary>Timeline ruler. Wheel-zoom and right/middle/shift-drag pan the view; a left click or drag
    /// raises Scrub, snapping onto nearby recordings so gaps are skipped.</summary>
    public class Timeline : Control
    {
        public static readonly TimeSpan[] Zooms = {
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(30), TimeSpan.FromHours(1), TimeSpan.FromHours(3), TimeSpan.FromHours(6), TimeSpan.FromHours(12), TimeSpan.FromDays(1), TimeSpan.FromDays(3), TimeSpan.FromDays(7) };
        /// <summary>
        /// Opens at the 1 h zoom.
        /// </summary>
        private int _zoom = Array.IndexOf(Zooms, TimeSpan.FromHours(1));
        public TimeSpan Span { get { return Zooms[_zoom]; } }
        public DateTime Start { get; private set; } = DateTime.Now.AddMinutes(-30);
        public DateTime End { get { return Start + Span; } }
        private DateTime _pos;
        public DateTime Position { get { return _pos; } set { _pos = value; Invalidate(); } }

        /// <summary>
        /// The flag is true while the button is held and false on release.
        /// </summary>
        public event Action<DateTime, bool> Scrub;

        private MxScout.Core.ArchiveCamera _activeArchive;
        private List<KeyValuePair<DateTime, DateTime>> _active = new List<KeyValuePair<DateTime, DateTime>>();   // this camera's recording
        private List<KeyValuePair<DateTime, DateTime>> _others = new List<KeyValuePair<DateTime, DateTime>>();   // nearby cameras (faint)
        private List<MxScout.Core.ArchiveCamera> _otherArchives = new List<MxScout.Core.ArchiveCamera>();
        private DateTime _covFrom, _covTo, _covAt;
        private bool _covBusy;

        private bool _dragging, _panning;
        private int _panX;
        private DateTime _panStart;

        public Timeline()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            // keep the recorded-range map current (new days get recorded, e.g. a camera you just added)
            var t = new Timer { Interval = 15000 };
            // Forced, so ranges recorded since the last fetch appear even if the view has not
            // moved.
            t.Tick += (s, e) => RefreshCoverage(true);
            t.Start();
            // The timer goes with the control, or it would keep fetching for a closed window.
            Disposed += (s, e) => t.Dispose();
        }

        /// <summary>Highlight only the loaded camera's recording on the main bar; show all of them faintly below.</summary>
        public void SetArchives(MxScout.Core.ArchiveCamera active, List<MxScout.Core.ArchiveCamera> others)
        {
            _activeArchive = active;
            _otherArchives = others ?? new List<MxScout.Core.ArchiveCamera>();
            RefreshCoverage(true);
        }

        public void CenterOn(DateTime t) { Start = t - TimeSpan.FromTicks(Span.Ticks / 2); RefreshCoverage(false); Invalidate(); }

        public void ZoomStep(int dir)
        {
            // The position's fraction across the view, clamped to 0..1. A position off-screen is
            // brought in at the nearer edge after zooming.
            double frac = Math.Max(0, Math.Min(1, (_pos - Start).TotalSeconds / Span.TotalSeconds));   // keep the position in view
            // A positive dir zooms in, toward a shorter span. The index is clamped to the table.
            _zoom = Math.Max(0, Math.Min(Zooms.Length - 1, _zoom - dir));
            Start = _pos - TimeSpan.FromSeconds(frac * Span.TotalSeconds);
            RefreshCoverage(false); Invalidate();
        }

        public void ZoomToFit(DateTime a, DateTime b)
        {
            var d = b - a;
            if (d <= TimeSpan.Zero) d = TimeSpan.FromSeconds(10);
            int i = 0;
            while (i < Zooms.Length - 1 && Zooms[i].Ticks < d.Ticks * 1.15) i++;        // the smallest window that still fits the whole event, with a touch of margin
            _zoom = i;
            // Centres the event. If the event is longer than the span, Start falls after a.
            Start = a - TimeSpan.FromTicks((Span - d).Ticks / 2);
            RefreshCoverage(true); Invalidate();
        }

        /// <summary>The span of recording nearest a time, for click-to-zoom.</summary>
        public bool SpanAround(DateTime t, out DateTime a, out DateTime b)
        {
            // With no ranges for the active camera, fall back to the other cameras'. With none at
            // all this returns false and leaves a and b at MinValue.
            var rows = _active.Count > 0 ? _active : _others;
            a = b = DateTime.MinValue;
            double best = double.MaxValue;
            foreach (var kv in rows)
            {
                // Distance is zero when t lies inside the range, otherwise the gap to the nearer
                // edge.
                double d = t < kv.Key ? (kv.Key - t).TotalSeconds : (t > kv.Value ? (t - kv.Value).TotalSeconds : 0);
                if (d < best) { best = d; a = kv.Key; b = kv.Value; }
            }
            return best < double.MaxValue;
        }

        private DateTime Snap(DateTime t)
        {
            // When you release near recordings, snap into them so you never land in a hole; far away, honour the exact click (real gaps).
            if (!SpanAround(t, out var a, out var b)) return t;
            if (t >= a && t <= b) return t;
            var d = t < a ? (a - t).TotalSeconds : (t - b).TotalSeconds;
            // Snap only within a fifth of the visible span. At the 1 h zoom that is 12 min.
            // Farther clicks keep their exact time.
            if (d > Span.TotalSeconds / 5) return t;
            // Land 50 ms before the end so the position is still inside the recording.
            return t < a ? a : b.AddMilliseconds(-50);
        }

        public void Follow(DateTime t)
        {
            // Re-anchor once t leaves the view or enters its last twentieth (3 min at 1 h). t is
            // then placed a quarter of the way in.
            if (t < Start || t > End - TimeSpan.FromTicks(Span.Ticks / 20))
            {
                Start = t - TimeSpan.FromTicks(Span.Ticks / 4);
                RefreshCoverage(false);
            }
            Invalidate();
        }

        private float X(DateTime t)
        {
            // The result can be negative or beyond Width for times outside the view. Callers cull
            // or check.
            return (float)((t - Start).TotalSeconds / Span.TotalSeconds * Width);
        }
        private DateTime T(int x)
        {
            // x is clamped to the control. The Max(1, Width) keeps a zero-width control from
            // dividing by zero.
            return Start.AddSeconds(Math.Max(0, Math.Min(Width, x)) / (double)Math.Max(1, Width) * Span.TotalSeconds);
        }

        /// <summary>The window whose recorded ranges we track (half a span each side), refreshed when the view leaves it
        /// or every 15 s to pick up new days. Off-thread; if we were disposed mid-way, BeginInvoke throws and we just re-arm.</summary>
        private void RefreshCoverage(bool force)
        {
            // Only one fetch runs at a time. A call that arrives while one is running is dropped,
            // and later view changes or the timer pick it up.
            if (_covBusy) return;
            var from = Start - TimeSpan.FromTicks(Span.Ticks / 2);
            var to = End + TimeSpan.FromTicks(Span.Ticks / 2);
            // Skip the fetch while the padded view still lies inside the fetched window and that
            // fetch is under 15 s old. A pan within half a span each side therefore costs nothing.
            if (!force && from >= _covFrom && to <= _covTo && (DateTime.Now - _covAt).TotalSeconds < 15) return;
            var act = _activeArchive;
            // Copy the list so the background task does not see later SetArchives changes.
            var others = new List<MxScout.Core.ArchiveCamera>(_otherArchives);
            // With no archives, clear both bars at once instead of starting a fetch.
            if (act == null && others.Count == 0) { _active.Clear(); _others.Clear(); Invalidate(); return; }
            _covBusy = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                var a = new List<KeyValuePair<DateTime, DateTime>>();
                var o = new List<KeyValuePair<DateTime, DateTime>>();
                try
                {
                    if (act != null) a = act.Coverage(from, to);             // the loaded camera's own recording
                    // Skip the active camera if it also appears among the others, so its ranges
                    // are not drawn twice.
                    foreach (var oa in others) if (!object.ReferenceEquals(oa, act)) o.AddRange(oa.Coverage(from, to));   // the rest, shown faintly
                }
                catch { }
                try
                {
                    // The results are swapped in on the UI thread, so painting never reads a list
                    // while it is being filled.
                    BeginInvoke(new Action(() => { _active = a; _others = o; _covFrom = from; _covTo = to; _covAt = DateTime.Now; _covBusy = false; Invalidate(); }));
                }
                catch { _covBusy = false; }
            });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Color.White);
            int h = Dpi.S(18), top = Dpi.S(4), bar = Height - h - Dpi.S(8);
            using (var bg = new SolidBrush(Color.FromArgb(244, 246, 249)))
                g.FillRectangle(bg, 0, top, Width, bar);

            // the other cameras faintly in the lower part of the bar, to show "someone has video there"
            using (var on = new SolidBrush(Color.FromArgb(190, 196, 206)))
                foreach (var kv in _others)
                {
                    float x0 = X(kv.Key), x1 = X(kv.Value);
                    if (x1 < 0 || x0 > Width) continue;
                    // Keep at least 3 px so very short clips stay visible.
                    g.FillRectangle(on, x0, top + bar * 0.6f, Math.Max(3, x1 - x0), bar * 0.4f);
                }

            // ...and the active camera's recording in the upper part (gaps show the background)
            using (var on = new SolidBrush(Color.FromArgb(70, 175, 90)))
                foreach (var kv in _active)
                {
                    float x0 = X(kv.Key), x1 = X(kv.Value);
                    if (x1 < 0 || x0 > Width) continue;
                    g.FillRectangle(on, x0, top, Math.Max(3, x1 - x0), bar * 0.6f);
                }

            if (_activeArchive == null)
                using (var f = new Font("Segoe UI", Dpi.Pt(8.5f)))
                    g.DrawString("No recordings linked to the active camera (File > Recording Locations)", f, Brushes.Gray, Dpi.S(6), top + 2);

            // everything after now is still recording (live), so it gets a hatched "still being recorded" band
            float xNow = X(DateTime.Now);
            // Only drawn when now is before the right edge. The band starts at the left edge if
            // now is before Start.
            if (xNow < Width)
                using (var hatch = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.BackwardDiagonal,
                    Color.FromArgb(215, 218, 224), Color.White))
                    g.FillRectangle(hatch, Math.Max(0, xNow), top, Width - Math.Max(0, xNow), bar);

            // date ruler
            int yr = Height - h;
            using (var pen = new Pen(Color.FromArgb(170, 175, 185)))
            using (var f = new Font("Segoe UI", Dpi.Pt(8)))
            {
                g.DrawLine(pen, 0, yr, Width, yr);
                var step = TickStep(Span);
                // First tick strictly after Start, aligned to whole multiples of the step. With a
                // 5 min step and Start at 10:22:40, the first tick is 10:25.
                var t = new DateTime((Start.Ticks / step.Ticks + 1) * step.Ticks);
                while (t < End)
                {
                    float x = X(t);
                    g.DrawLine(pen, x, yr, x, yr + 4);
                    // Day steps and midnight ticks show the date instead of a time.
                    string label = step >= TimeSpan.FromDays(1) ? t.ToString("ddd M/d") :
                        t.TimeOfDay == TimeSpan.Zero ? t.ToString("ddd M/d") :
                        t.ToString(step < TimeSpan.FromMinutes(1) ? "h:mm:ss" : "h:mm tt");
                    g.DrawString(label, f, Brushes.DimGray, x + 2, yr + 2);
                    t = t.Add(step);
                }
            }

            // playhead
            float px = X(_pos);
            if (px >= 0 && px <= Width)
            {
                using (var pen = new Pen(Color.FromArgb(214, 48, 49), 2f))
                    g.DrawLine(pen, px, 0, px, yr);
                using (var b = new SolidBrush(Color.FromArgb(214, 48, 49)))
                {
                    float s = Dpi.S(6);
                    g.FillPolygon(b, new[] { new PointF(px - s, 0), new PointF(px + s, 0), new PointF(px, s + 1) });
                }
            }
            using (var pen = new Pen(Color.FromArgb(200, 205, 214)))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        private static TimeSpan TickStep(TimeSpan span)
        {
            foreach (var s in new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1),
                                      TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1), TimeSpan.FromHours(3), TimeSpan.FromHours(6), TimeSpan.FromDays(1) })
                if (span.TotalSeconds / s.TotalSeconds <= 12) return s;
            return TimeSpan.FromDays(1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();   // so arrow keys step the playhead
            if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right ||
                (e.Button == MouseButtons.Left && ModifierKeys == Keys.Shift))
            {
                // drag to pan the window (or shift+drag) — doesn't move the playhead
                _panning = true; _panX = e.X; _panStart = Start; Cursor = Cursors.SizeWE; return;
            }
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            Capture = true;
            // The mouse is captured so moves and the release still arrive outside the control.
            Scrub?.Invoke(Snap(T(e.X)), true);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Measured from the press point and the Start at press, so the pan does not drift.
            // Dragging right moves the view earlier.
            if (_panning) { Start = _panStart - TimeSpan.FromSeconds((e.X - _panX) / (double)Math.Max(1, Width) * Span.TotalSeconds); RefreshCoverage(false); Invalidate(); return; }
            if (_dragging) Scrub?.Invoke(Snap(T(e.X)), true);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_panning) { _panning = false; Cursor = Cursors.Hand; return; }
            if (_dragging) { _dragging = false; Capture = false; Scrub?.Invoke(Snap(T(e.X)), false); }
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            var t = T(e.X);                                   // zoom about the cursor; the playhead stays put
            double frac = (double)e.X / Math.Max(1, Width);
            // Wheel up zooms in.
            _zoom = Math.Max(0, Math.Min(Zooms.Length - 1, _zoom + (e.Delta > 0 ? -1 : 1)));
            // Keeps the time under the cursor at the same x.
            Start = t - TimeSpan.FromSeconds(frac * Span.TotalSeconds);
            RefreshCoverage(false);
            Invalidate();
        }
    }
}
