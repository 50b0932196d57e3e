using System;
using System.Drawing;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public class CameraTile : Control
    {
        public const string DragFormatTile = "MxScout.Tile";
        public const string DragFormatCamera = "MxScout.CameraId";

        /// <summary>
        /// Compared by value with ZoomRegion's result to tell whether a zoom is applied.
        /// </summary>
        private static readonly RectangleF Full = new RectangleF(0, 0, 1, 1);

        public int Slot;
        public Camera Camera { get; private set; }
        public ViewMode Mode { get; private set; }

        private bool _selected;
        public bool Selected { get { return _selected; } set { if (_selected != value) { _selected = value; Invalidate(); } } }

        public event Action<CameraTile> Activated;
        public event Action<CameraTile> MaximizeToggled;
        public event Action<CameraTile, Point> MenuRequested;

        // picture (written from background threads, read from UI paint)
        private readonly object _imgLock = new object();
        private readonly object _shrinkLock = new object();
        private Bitmap _img;
        /// <summary>
        /// The tile disposes the picture only when this is true. Playback frames are passed in as
        /// not owned.
        /// </summary>
        private bool _ownsImg;
        private DateTime _imgTime;                  // time of the picture shown, MinValue when there is none
        public volatile bool Dirty;
        private volatile string _status = "";
        public string Blocked = "";                // why the camera can't be opened
        /// <summary>
        /// Made from the camera fields the sources use. A change to any of them restarts the
        /// sources.
        /// </summary>
        private string _sig = "";                  // what's wanted right now; SetCamera restarts only when it changes

        public float DZoom { get; private set; } = 1;          // 1 = no crop; this tile's own view
        public float DCx { get; private set; } = 0.5f;         // centre of the crop, 0..1 of the picture
        public float DCy { get; private set; } = 0.5f;

        private LiveStream _live;
        private PlaybackSource _pb;
        private StreamProfile _profile;
        private Point _downAt;
        private bool _paused;
        private bool _still;            // a recorded-only camera in live mode: show the newest recorded picture

        public string StatusText { get { return _status; } }
        public DateTime PictureTime { get { return _imgTime; } }
        public LiveStream Live { get { return _live; } }
        public PlaybackSource Playback { get { return _pb; } }
        public DateTime PlaybackTime = DateTime.MinValue;

        public CameraTile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Black;
            AllowDrop = true;
            Cursor = Cursors.Hand;
        }

        /// <summary>Show this camera in the given mode. Pass null to make the tile empty.</summary>
        public void SetCamera(Camera cam, ViewMode mode)
        {
            // The same camera may be handed in again while nothing it consumes has changed; restart the
            // sources only when something in the signature differs.
            string sig = cam == null ? "" : cam.Host + "|" + cam.Port + "|" + cam.User + "|" + cam.PasswordProtected + "|"
                         + cam.RecordingFolder + "|" + cam.DisplayMode + "|" + cam.Kind + "|" + cam.ClipFiles.Count;
            // The early return also requires a running source, or the still picture. A tile whose
            // sources were stopped is restarted even when the same camera and mode are passed in
            // again.
            if (cam == Camera && mode == Mode && sig == _sig && (cam == null || (_live != null || _pb != null || _still))) return;
            _sig = sig;

            // The old sources are stopped before Camera changes. Their events, checked against
            // _live or _pb, then stop reaching this tile.
            StopSources();
            // Live sound belongs to the camera shown. A new camera gets its own sound source, made
            // on demand by AudioSource.
            if (_liveAudio != null) { _liveAudio.Detach(); _liveAudio = null; }
            Camera = cam;
            Mode = mode;
            ClearPicture();
            _status = cam == null ? "" : (mode == ViewMode.Live ? "Connecting..." : "Waiting for timeline...");
            if (cam != null) StartSources();
            Dirty = true;
        }

        public void SetMode(ViewMode mode)
        {
            // A change of mode always starts fresh sources.
            if (mode == Mode) return;
            // Clearing Camera and the signature defeats the early return in SetCamera, so the new
            // mode always gets fresh sources.
            Camera cam = Camera; Camera = null; _sig = "";
            SetCamera(cam, mode);
        }

        private void StartSources()
        {
            if (Mode == ViewMode.Live && Camera.IsRecordingOnly)
            {
                // No stream to ask: show the newest recorded picture, once, and then leave it alone.
                _still = true;
                _status = "Recordings - switch to Playback (F6) to watch";
                // The camera is captured before the thread starts. Each write back checks that the
                // tile still shows it, so a slow read cannot put a picture or status onto a camera
                // dropped in later.
                Camera me = Camera;
                new System.Threading.Thread(delegate()
                {
                    try
                    {
                        ArchiveCamera a = RecordingLibrary.Match(me);
                        var blocks = a?.Blocks();
                        if (blocks == null || blocks.Count == 0)
                        {
                            if (me == Camera) { _status = "Recordings not found - is the folder/drive still there?"; Dirty = true; }
                            return;
                        }
                        // The newest block's last minute gives the most recent recorded picture.
                        var mins = a.MinutesOf(blocks[blocks.Count - 1]);
                        if (mins.Count == 0) return;
                        var newest = mins[mins.Count - 1];
                        byte[] jpg = ArchiveCamera.ReadSnapshot(newest, false);
                        // Without a snapshot, pull the first picture out of that minute's data instead.
                        // Cap the read so it stays cheap for a long minute.
                        if (jpg == null)
                        {
                            byte[] data;
                            if (newest.IsFile)
                            {
                                // ReadWrite sharing lets the file be opened while the recorder may
                                // still be writing to it.
                                using (System.IO.FileStream fs = new System.IO.FileStream(newest.Path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                                { data = new byte[(int)Math.Min(fs.Length, 2L * 1024 * 1024)]; fs.Read(data, 0, data.Length); }
                            }
                            else data = ArchiveCamera.ReadMinuteBytes(newest);
                            jpg = RecordingSources.FirstPicture(data);
                        }
                        // The tile may have moved on to another camera or to playback while the
                        // read ran. In that case the picture is dropped.
                        if (jpg == null || me != Camera || Mode != ViewMode.Live) return;
                        // The tile owns this bitmap, so SetPicture may dispose it when it is
                        // replaced.
                        SetPicture(new Bitmap(new System.IO.MemoryStream(jpg)), true, newest.Start);
                    }
                    catch { }
                }) { IsBackground = true, Name = "Still " + me.Display }.Start();
            }
            else if (Mode == ViewMode.Live)
            {
                _live = new LiveStream(Camera.Host, Camera.Port, Camera.User, Secrets.Unprotect(Camera.PasswordProtected), _profile);
                _live.DisplayMode = Camera.DisplayMode ?? "";
                // The handlers capture this particular stream. Events from a stream that has since
                // been replaced fail the reference check and are ignored.
                var mine = _live;
                _live.FrameReady += b => OnLiveFrame(mine, b);
                _live.StatusChanged += s => { if (ReferenceEquals(mine, _live)) { _status = s == "Live" ? "" : s; Dirty = true; } };
                _live.SetPaused(_paused);
                _live.Start();
            }
            else
            {
                _pb = new PlaybackSource(Camera);
                var mine = _pb;
                _pb.FrameReady += (b, t) => { if (ReferenceEquals(mine, _pb)) SetPicture(b, false, t); };
                _pb.StatusChanged += s => { if (ReferenceEquals(mine, _pb)) { _status = s; Dirty = true; } };
                _pb.Start();
            }
        }

        // ---- sound ------------------------------------------------------------------------------------
        // The form decides which tile makes sound; the tile owns its live sound source and the rule that
        // the camera's mute flag beats a request.
        private LiveAudio _liveAudio;     // a live tile's sound source, made on demand and dropped on swap
        private bool _audible;
        public bool Audible { get { return _audible; } set { if (_audible != value) { _audible = value; Dirty = true; Invalidate(); } } }
        public event Action<CameraTile> SoundToggled;        // a click on the speaker badge; the form tidies up
        public IAudioSource AudioSource
        {
            get
            {
                Camera cam = Camera;
                if (cam == null || cam.AudioMuted) return null;
                // A muted camera returns null before this point, so it gives no sound in playback
                // either.
                if (Mode == ViewMode.Playback) return _pb;       // the playback source carries its own sound
                if (!cam.IsLive) return null;                    // recorded-only: no live sound
                // Live sound is made on first use and kept until SetCamera drops it.
                return _liveAudio ?? (_liveAudio = new LiveAudio(cam));
            }
        }

        // frames from a stream that has since been replaced are dropped
        private void OnLiveFrame(LiveStream from, Bitmap b)
        {
            // A frame from a stale stream is disposed here, because no one else will take
            // ownership of it.
            if (!ReferenceEquals(from, _live)) { b.Dispose(); return; }
            SetPicture(b, true, DateTime.Now);
        }

        // the measured width and height of the tile, published so the decode thread can size its output;
        // written from the UI thread, read from wherever OnLiveFrame runs
        private volatile int _tileW, _tileH, _srcW, _srcH;

        /// <summary>
        /// Width and Height are copied into volatile fields so the decode thread can read a size
        /// without touching the control.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); _tileW = Width; _tileH = Height; }

        // ---- layout ----------------------------------------------------------------------------------
        // The camera name occupies its own row above the picture; everything positioned on the picture
        // steps inside it.
        public static int NameBarHeight { get { return ConfigStore.Config.Settings.ShowNames ? Dpi.S(20) : 0; } }

        /// <summary>The rectangle the picture is fitted into: everything inside the border that the name
        /// bar doesn't own.</summary>
        private static Rectangle PictureArea(int tileW, int tileH)
        {
            int bar = NameBarHeight;
            int m = Dpi.S(3);
            // With the name bar shown, the top margin is the bar itself. Without it, a margin sits
            // on every side. Example: with a 20 px bar, m = 3 and a 300 px tall tile, the area
            // starts at y = 20 and is 277 px tall.
            return new Rectangle(m, bar + (bar == 0 ? m : 0), Math.Max(1, tileW - 2 * m), Math.Max(1, tileH - bar - (bar == 0 ? 2 * m : m)));
        }

        private static Rectangle Fit(int imgW, int imgH, int tileW, int tileH, bool keepAspect)
        {
            // Without keepAspect, or with no size known, the picture fills the whole area.
            if (!keepAspect || imgW <= 0 || imgH <= 0) return new Rectangle(0, 0, tileW, tileH);
            // The smaller scale factor fits the picture inside the area, and the result is
            // centred. Example: 1920x1080 in 400x300 gives s of about 0.208, a 400x225 picture and
            // a 37 px gap above it.
            double s = Math.Min((double)tileW / imgW, (double)tileH / imgH);
            int w = Math.Max(1, (int)(imgW * s)), h = Math.Max(1, (int)(imgH * s));
            return new Rectangle((tileW - w) / 2, (tileH - h) / 2, w, h);
        }

        /// <summary>The part of the source picture that the current zoom puts on the tile, 0..1.</summary>
        public static System.Drawing.RectangleF ZoomRegion(float z, float cx, float cy)
        {
            // Anything at 1.001 or below counts as no zoom. This is the same threshold used by the
            // paint and the mouse handling.
            if (z <= 1.001f) return Full;
            float side = 1 / z;
            // The crop is kept inside the picture. Example: z = 2 and cx = 0.9 give side = 0.5 and
            // x = min(0.5, 0.65) = 0.5.
            float x = Math.Max(0, Math.Min(1 - side, cx - side / 2));
            float y = Math.Max(0, Math.Min(1 - side, cy - side / 2));
            return new System.Drawing.RectangleF(x, y, side, side);
        }

        /// <summary>The part of the source picture that the shown bitmap holds.</summary>
        private System.Drawing.RectangleF _imgRegion = Full;
        private System.Drawing.RectangleF _nextRegion = Full;
        private System.Drawing.RectangleF _speakerRect = RectangleF.Empty;

        /// <summary>Scale a picture that's larger than the tile it is drawn into, once, at the point it
        /// arrives; with a digital zoom, cut out the zoomed region at the same time. Returns the same
        /// bitmap when there's nothing to gain: the tile is still measuring itself, the camera's picture
        /// is no larger than the tile, or the copy fails.</summary>
        private System.Drawing.Bitmap ShrinkForTile(System.Drawing.Bitmap b, bool owns, out bool ownsResult)
        {
            ownsResult = owns;
            int tileW = _tileW, tileH = _tileH;
            _nextRegion = Full;
            // Below 8 px the tile has not been laid out yet. The frame is kept as it is, and the
            // region stays Full to match.
            if (b == null || tileW < 8 || tileH < 8) return b;
            // The natural size is recorded before any shrink, so SourceSize reports the camera's
            // own resolution.
            _srcW = b.Width; _srcH = b.Height;

            Rectangle area = PictureArea(tileW, tileH);
            System.Drawing.RectangleF z = ZoomRegion(DZoom, DCx, DCy);
            // A zoomed frame is always copied, even when it is small. The bitmap then holds only
            // the crop, and _nextRegion records which part that is.
            if (z != Full)
            {
                // The zoom region decides the shape of the bitmap, fitted into the picture area by the
                // same rule the paint uses.
                var src = new System.Drawing.RectangleF(z.X * b.Width, z.Y * b.Height, z.Width * b.Width, z.Height * b.Height);
                var fitRect = Fit((int)src.Width, (int)src.Height, area.Width, area.Height, ConfigStore.Config.Settings.KeepAspect);
                try
                {
                    var shrunk = new Bitmap(Math.Max(1, fitRect.Width), Math.Max(1, fitRect.Height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    shrunk.SetResolution(96, 96);
                    using (Graphics g = Graphics.FromImage(shrunk))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.DrawImage(b, new Rectangle(0, 0, shrunk.Width, shrunk.Height), src, GraphicsUnit.Pixel);
                    }
                    // The input is disposed only if the caller owned it. A borrowed bitmap, such
                    // as a playback frame, is left to its owner.
                    if (owns) b.Dispose();
                    ownsResult = true;
                    _nextRegion = z;
                    return shrunk;
                }
                catch { return b; }
            }

            Rectangle fitted = Fit(b.Width, b.Height, area.Width, area.Height, ConfigStore.Config.Settings.KeepAspect);
            // only the downsizing is worth the copy
            if (fitted.Width >= b.Width && fitted.Height >= b.Height) return b;
            try
            {
                var smaller = new Bitmap(fitted.Width, fitted.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                smaller.SetResolution(96, 96);
                using (Graphics g = Graphics.FromImage(smaller))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(b, 0, 0, fitted.Width, fitted.Height);
                }
                if (owns) b.Dispose();
                ownsResult = true;
                return smaller;
            }
            catch { return b; }
        }

        private void SetPicture(Bitmap b, bool owns, DateTime t)
        {
            // The shrink runs under its own lock, outside _imgLock, so paint is never held up
            // while a large frame is scaled. The region it produced is read inside that same lock,
            // so it belongs to this bitmap and not to a frame from another thread.
            System.Drawing.RectangleF nextRegion;
            lock (_shrinkLock)
            {
                b = ShrinkForTile(b, owns, out owns);
                nextRegion = _nextRegion;
            }
            lock (_imgLock)
            {
                // The old picture is disposed only when the tile owns it, and not when the same
                // bitmap comes back again, for example when ShrinkForTile returned its input
                // unchanged.
                if (_ownsImg && _img != null && !ReferenceEquals(_img, b)) _img.Dispose();
                // The picture, its time and its region are swapped together under the lock. Paint
                // and PicturePoint therefore never see a bitmap paired with another frame's
                // region.
                _img = b; _ownsImg = owns && b != null; _imgTime = t; _imgRegion = nextRegion;
            }
            Dirty = true;
        }

        /// <summary>The picture's natural width and height in pixels, as of its last frame.</summary>
        public Size SourceSize { get { return new Size(_srcW, _srcH); } }

        /// <summary>Fired on the UI thread when the tile's own zoom has changed; the form asks it to save.</summary>
        public event Action<CameraTile> ZoomChanged;

        /// <summary>Zoom this tile's picture, at its own scale. cx/cy are in picture coordinates, 0..1.
        /// This is part of the tile's view, not of the camera's: every other tile showing the same camera
        /// keeps its own framing. No camera-side work is done.</summary>
        public void SetDigitalZoom(float z, float cx, float cy)
        {
            // The zoom is held between 1 and 8 times. The centre is then clamped so the crop never
            // leaves the picture. At z = 4 the side is 0.25, so cx stays within 0.125..0.875.
            z = Math.Max(1, Math.Min(8, z));
            float side = 1 / z;
            cx = Math.Max(side / 2, Math.Min(1 - side / 2, cx));
            cy = Math.Max(side / 2, Math.Min(1 - side / 2, cy));
            // At or near 1 the centre is reset to the middle. An unzoomed tile then always
            // compares equal to the default view, and saves it that way.
            if (z <= 1.001f) { z = 1; cx = cy = 0.5f; }
            // Changes below 0.0001 are ignored. A pan that lands on the same spot raises no
            // ZoomChanged and asks the form for no save.
            if (Math.Abs(z - DZoom) < 0.0001f && Math.Abs(cx - DCx) < 0.0001f && Math.Abs(cy - DCy) < 0.0001f) return;
            DZoom = z; DCx = cx; DCy = cy;
            Dirty = true;
            Invalidate();
            ZoomChanged?.Invoke(this);
        }

        /// <summary>Where on the shown picture — in picture coordinates, 0..1 — a point in this tile is, or
        /// nothing when the point is on the bars around it or there is no picture yet.</summary>
        public System.Drawing.PointF? PicturePoint(Point p)
        {
            // The size is read under the lock, so an incoming frame cannot dispose the bitmap first.
            Bitmap bmp; int bw, bh;
            lock (_imgLock) { bmp = _img; bw = bmp?.Width ?? 0; bh = bmp?.Height ?? 0; }
            if (bmp == null) return null;
            Rectangle area = PictureArea(Width, Height);
            Rectangle r = Fit(bw, bh, area.Width, area.Height, ConfigStore.Config.Settings.KeepAspect);
            r.Offset(area.X, area.Y);
            if (!r.Contains(p)) return null;
            // The point is mapped within the zoom region the paint shows in r, which is not the
            // bitmap's own region while no newer frame has been cut for the current zoom.
            var region = ZoomRegion(DZoom, DCx, DCy);
            float sx = (float)(p.X - r.X) / r.Width, sy = (float)(p.Y - r.Y) / r.Height;   // 0..1 within the shown picture
            return new System.Drawing.PointF(region.X + sx * region.Width, region.Y + sy * region.Height);
        }

        /// <summary>
        /// Clearing goes through SetPicture, so an owned picture is disposed and the region returns
        /// to Full.
        /// </summary>
        private void ClearPicture() { SetPicture(null, false, DateTime.MinValue); }

        public void StopSources()
        {
            if (_live != null) { _live.Dispose(); _live = null; }
            if (_pb != null) { _pb.Dispose(); _pb = null; }
            // _still is reset here too, so SetCamera's early return will not treat a stopped tile
            // as running.
            _still = false;
        }

        public void UpdateProfile(int tilesShowing)
        {
            _profile = StreamProfile.For(Width, Height, tilesShowing, ConfigStore.Config.Settings);
            if (_live != null) _live.SetProfile(_profile);
        }

        public void SetPaused(bool paused) { _paused = paused; if (_live != null) _live.SetPaused(paused); }

        public void RequestPlayback(DateTime t, double speed, bool scrubbing)
        {
            PlaybackTime = t;
            // Playback is asked for at least 160 px of width, so a tile that is still tiny still
            // receives a usable picture.
            if (_pb != null) _pb.Request(t, speed, scrubbing, Math.Max(Width, 160));
        }

        public Bitmap CopyPicture()
        {
            // The copy is made under the lock, so the picture cannot be disposed by SetPicture
            // while it is being read.
            lock (_imgLock) return _img == null ? null : new Bitmap(_img);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopSources();
                // The live sound source goes with the tile, as SetCamera drops it on a swap.
                if (_liveAudio != null) { _liveAudio.Detach(); _liveAudio = null; }
                // The picture is disposed only when the tile owns it. A borrowed bitmap is left to
                // its source.
                lock (_imgLock) { if (_ownsImg && _img != null) _img.Dispose(); _img = null; }
            }
            base.Dispose(disposing);
        }

        // ---- painting --------------------------------------------------------------------------------
        protected override void OnPaint(PaintEventArgs e)
        {
            // Dirty is cleared before drawing. A frame that arrives during the paint sets it again
            // and is not lost.
            Dirty = false;
            Graphics g = e.Graphics;
            var s = ConfigStore.Config.Settings;
            Rectangle rc = ClientRectangle;
            g.Clear(Camera == null ? Color.FromArgb(28, 30, 34) : Color.Black);

            float dpi = Dpi.Factor;

            // the image
            Bitmap img; DateTime ts;
            // The whole draw runs inside the lock, so the bitmap cannot be disposed by an incoming
            // frame while it is drawn.
            lock (_imgLock)
            {
                img = _img; ts = _imgTime;
                if (img != null)
                {
                    try
                    {
                        Rectangle area = PictureArea(rc.Width, rc.Height);
                        var z = ZoomRegion(DZoom, DCx, DCy);
                        var imgZ = _imgRegion;
                        // the picture is fitted by the same rule the shrink used, so it normally arrives at
                        // exactly the size it is drawn at
                        Rectangle r = Fit(img.Width, img.Height, area.Width, area.Height, s.KeepAspect);
                        r.Offset(area.X, area.Y);
                        // The bitmap was cut for the zoom that was current when it arrived (imgZ).
                        // If the zoom has moved since, the new region is remapped into that
                        // bitmap's pixels. Example: imgZ = (0.25, 0.25, 0.5, 0.5) on a 400 px wide
                        // bitmap and z = (0.375, 0.375, 0.25, 0.25) give a source x of 0.125 / 0.5
                        // * 400 = 100 and a width of 0.25 / 0.5 * 400 = 200.
                        if (z != imgZ && imgZ.Width > 0)
                        {
                            var src = new System.Drawing.RectangleF((z.X - imgZ.X) / imgZ.Width * img.Width,
                                                                    (z.Y - imgZ.Y) / imgZ.Height * img.Height,
                                                                    z.Width / imgZ.Width * img.Width,
                                                                    z.Height / imgZ.Height * img.Height);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                            g.DrawImage(img, r, src, GraphicsUnit.Pixel);
                        }
                        else if (r.Width == img.Width && r.Height == img.Height)
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                            g.DrawImage(img, r, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
                        }
                        else
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                            g.DrawImage(img, r, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
                        }
                    }
                    catch { }
                }
            }

            using (var texFont = new Font("Segoe UI", Dpi.Pt(9), FontStyle.Bold))
            {
                // empty-slot label
                if (Camera == null)
                {
                    using (var f = new Font("Segoe UI", Dpi.Pt(9.5f)))
                    using (var b = new SolidBrush(Color.FromArgb(120, 125, 135)))
                    {
                        var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        g.DrawString(Blocked.Length > 0 ? Blocked : "Empty\nDrag a camera here from Video Sources", f, b, rc, sf);
                    }
                }
            else
            {
                // The speaker's hit area is reset on every paint. While no speaker is drawn, also
                // with the names switched off, the click tests against an empty rectangle never match.
                _speakerRect = RectangleF.Empty;
                // camera name — on a bar of its own above the picture
                if (s.ShowNames)
                {
                    int bar = NameBarHeight;
                    bool pb = Mode == ViewMode.Playback;
                    using (var bg = new SolidBrush(pb ? Color.FromArgb(150, 20, 24) : Color.FromArgb(24, 26, 30)))
                        g.FillRectangle(bg, 0, 0, rc.Width, bar);
                    // what this tile is showing: live, a recorded-only camera, or playback with its time
                    bool isLive = Mode == ViewMode.Live && Camera.IsLive;
                    string lab = isLive ? "● LIVE" : Mode == ViewMode.Live ? "RECORDING" : "PLAYBACK  " + (ts > DateTime.MinValue ? ts.ToString("yyyy-MM-dd HH:mm:ss") : "");
                    var ls = g.MeasureString(lab, texFont);
                    using (var lb = new SolidBrush(isLive ? Color.FromArgb(255, 90, 90) : pb ? Color.FromArgb(255, 236, 160) : Color.FromArgb(120, 200, 255)))
                        g.DrawString(lab, texFont, lb, rc.Width - ls.Width - 4 * dpi, (bar - ls.Height) / 2);

                    // the speaker: muted, available, or making a sound
                    float speakerH = bar * 0.62f;
                    float firstX = rc.Width - ls.Width - (10 * dpi) - speakerH;
                    // The speaker shows only for the tile the form made audible, or for a muted
                    // camera so the mute stays visible.
                    if (Audible || Camera.AudioMuted)
                    {
                        Icons.SpeakerState state = Camera.AudioMuted || ConfigStore.Config.Settings.SoundMuted
                            ? Icons.SpeakerState.Muted
                            : (AudioSource != null && AudioSource.HasSound ? Icons.SpeakerState.Sounding
                               : Icons.SpeakerState.Available);
                        Icons.DrawSpeaker(g, new RectangleF(firstX, (bar - speakerH) / 2, speakerH * 1.1f, speakerH), state, Color.White);
                        _speakerRect = new RectangleF(firstX - 3 * dpi, 0, speakerH * 1.1f + 6 * dpi, bar);
                    }

                    // the name first, the address after it, both on this one bar
                    var nameRect = new RectangleF(4 * dpi, 0, (_speakerRect.IsEmpty ? rc.Width - ls.Width - 12 * dpi : firstX - 8 * dpi), bar);
                    var sf2 = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                    string address = Camera.IsLive && !string.IsNullOrEmpty(Camera.Host) ? Camera.Host + (Camera.Port != 80 ? ":" + Camera.Port : "") : "";
                    float nameW = g.MeasureString(Camera.Display, texFont).Width;
                    float addrW = address.Length > 0 ? g.MeasureString(address, texFont).Width : 0;
                    // The address is drawn only when it fits with at least 30 px to spare.
                    // Otherwise the name gets the whole width.
                    if (address.Length > 0 && addrW + 30 * dpi <= nameRect.Width)
                    {
                        float nameShown = Math.Min(nameW + 2, nameRect.Width - addrW - 8 * dpi);
                        g.DrawString(Camera.Display, texFont, Brushes.White,
                            new RectangleF(nameRect.X, 0, nameShown, bar), sf2);
                        using (var ab = new SolidBrush(pb ? Color.FromArgb(255, 200, 200) : Color.FromArgb(160, 175, 195)))
                            g.DrawString(address, texFont, ab, new RectangleF(nameRect.X + nameShown + 6 * dpi, 0, addrW + 4, bar), sf2);
                    }
                    else g.DrawString(Camera.Display, texFont, Brushes.White, nameRect, sf2);
                }

                // tape icon in playback
                if (Mode == ViewMode.Playback)
                {
                    int ds = Dpi.S(34), db = Dpi.S(22), bm = Dpi.S(6);
                    int barH = s.ShowNames ? NameBarHeight : 0;
                    int dt = barH + bm;
                    Icons.DrawTape(g, new Rectangle(rc.Width - ds - bm, dt, ds, db));
                }

                // home button, shown while the picture is zoomed or the PTZ camera is away from home
                _homeRect = Rectangle.Empty;
                if (DZoom > 1.001f || (Camera.PtzAway && Mode == ViewMode.Live))
                {
                    using (var hf = new Font("Segoe UI", Dpi.Pt(9), FontStyle.Bold))
                    {
                        var hs = g.MeasureString("⌂ Home", hf);
                        // below the tape icon when that is showing
                        int homeY = (s.ShowNames ? NameBarHeight : 0) + Dpi.S(6) + (Mode == ViewMode.Playback ? Dpi.S(28) : 0);
                        _homeRect = new Rectangle(rc.Width - (int)hs.Width - Dpi.S(20), homeY, (int)hs.Width + Dpi.S(12), (int)hs.Height + Dpi.S(6));
                        using (var hb = new SolidBrush(Color.FromArgb(_homeHot ? 235 : 190, 0x00, 0x66, 0xB2)))
                            g.FillRectangle(hb, _homeRect);
                        using (var hp = new Pen(Color.FromArgb(220, 255, 255, 255)))
                            g.DrawRectangle(hp, _homeRect);
                        g.DrawString("⌂ Home", hf, Brushes.White, _homeRect.X + Dpi.S(6), _homeRect.Y + Dpi.S(3));
                    }
                }

                // digital zoom: a badge with the magnification and where the crop is on the whole picture
                if (DZoom > 1.001f)
                {
                    using (var zf = new Font("Segoe UI", Dpi.Pt(8.5f), FontStyle.Bold))
                    {
                        string zlab = string.Format("ZOOM {0:0.0}x", DZoom);
                        SizeF zs = g.MeasureString(zlab, zf);
                        int mw = Dpi.S(40), mh = Dpi.S(30), zm = Dpi.S(6);
                        RectangleF box = new RectangleF(zm, rc.Height - mh - zm - Dpi.S(4), zs.Width + mw + Dpi.S(16), mh + Dpi.S(4));
                        using (var bg = new SolidBrush(Color.FromArgb(160, 0, 0, 0))) g.FillRectangle(bg, box);
                        g.DrawString(zlab, zf, Brushes.White, box.X + Dpi.S(4), box.Y + (box.Height - zs.Height) / 2);
                        var m = new RectangleF(box.Right - mw - Dpi.S(4), box.Y + Dpi.S(2), mw, mh);
                        using (var mp = new Pen(Color.FromArgb(200, 255, 255, 255))) g.DrawRectangle(mp, m.X, m.Y, m.Width, m.Height);
                        var vis = ZoomRegion(DZoom, DCx, DCy);
                        using (var vb = new SolidBrush(Color.FromArgb(220, 255, 200, 0)))
                            g.FillRectangle(vb, m.X + vis.X * m.Width, m.Y + vis.Y * m.Height, Math.Max(2, vis.Width * m.Width), Math.Max(2, vis.Height * m.Height));
                    }
                }

                // status message + stats
                string txt = _status;
                // The watcher's note is added only for a live camera that has a status to show.
                if (!string.IsNullOrEmpty(txt) && Mode == ViewMode.Live && Camera.IsLive)
                {
                    string note = CameraWatcher.HealNote(Camera);
                    if (note.Length > 0) txt += "\n\n" + note;
                }
                if (!string.IsNullOrEmpty(txt))
                {
                        var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        var area = new RectangleF(8, 8, rc.Width - 16, rc.Height - 16);
                        using (var f = new Font("Segoe UI", Dpi.Pt(9.5f)))
                        {
                            SizeF sz = g.MeasureString(txt, f, (int)area.Width, sf);
                            var r = new RectangleF(rc.Width / 2f - sz.Width / 2 - 8, rc.Height / 2f - sz.Height / 2 - 5, sz.Width + 16, sz.Height + 10);
                            using (var b = new SolidBrush(Color.FromArgb(170, 0, 0, 0))) g.FillRectangle(b, r);
                            g.DrawString(txt, f, Brushes.White, area, sf);
                        }
                }
                if (s.ShowStats && ((Mode == ViewMode.Live && _live != null) || _pb != null))
                {
                    string stats = _pb != null ? _pb.Stats
                        : string.Format("{0}  |  {1:0.0} fps  |  {2:0.0} MB", _live.Profile, _live.MeasuredFps, _live.BytesReceived / 1048576.0);
                    using (var f = new Font("Consolas", Dpi.Pt(8f)))
                    {
                        SizeF sz = g.MeasureString(stats, f);
                        using (var b = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(b, 0, rc.Height - sz.Height - 2, sz.Width + 6, sz.Height + 2);
                        g.DrawString(stats, f, Brushes.LightGreen, 3, rc.Height - sz.Height - 1);
                    }
                }
            }
            }
            if (Selected)
                using (var p = new Pen(Icons.Selected, 3 * dpi) { Alignment = System.Drawing.Drawing2D.PenAlignment.Inset })
                    g.DrawRectangle(p, 0, 0, rc.Width - 1, rc.Height - 1);
            if (_dropHighlight)
                using (var p = new Pen(Icons.Accent, 4 * dpi) { Alignment = System.Drawing.Drawing2D.PenAlignment.Inset, DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawRectangle(p, 0, 0, rc.Width - 1, rc.Height - 1);
        }

        private bool _dropHighlight;
        public bool DropHighlight { get { return _dropHighlight; } set { if (_dropHighlight != value) { _dropHighlight = value; Invalidate(); } } }

        // ---- interaction -------------------------------------------------------------------------------
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            _downAt = e.Location;
            _moved = false; _panning = false; Cursor = Cursors.Default;
            if (e.Button == MouseButtons.Left && !_homeRect.IsEmpty && _homeRect.Contains(e.Location))
            {
                Activated?.Invoke(this);
                HomeClicked?.Invoke(this);
                // Setting _moved makes the following mouse-up not count as a picture click.
                _moved = true;                  // this click is not a pan or a zoom
                return;
            }
            // A click on the speaker flips the camera's mute flag, which is stored with the
            // configuration. It still activates the tile below.
            if (e.Button == MouseButtons.Left && Camera != null && _speakerRect.Contains(e.Location))
            {
                Camera.AudioMuted = !Camera.AudioMuted;
                ConfigStore.NotifyChanged("sound");
                Dirty = true; Invalidate();
                SoundToggled?.Invoke(this);
            }
            Activated?.Invoke(this);
            if (e.Button == MouseButtons.Right) MenuRequested?.Invoke(this, e.Location);
        }
        public event Action<CameraTile, int, Point> WheelTurned;
        /// <summary>A click with no drag says which point of the picture was clicked.</summary>
        public event Action<CameraTile, System.Drawing.PointF> PictureClicked;
        /// <summary>The home button was clicked.</summary>
        public event Action<CameraTile> HomeClicked;
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (Camera != null) WheelTurned?.Invoke(this, e.Delta, e.Location);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool wasClick = e.Button == MouseButtons.Left && !_moved && Camera != null
                && !_speakerRect.Contains(e.Location) && ModifierKeys == Keys.None;   // Ctrl-click is the snapshot
            _panning = false; _moved = false;
            if (wasClick)
            {
                var pp = PicturePoint(e.Location);
                if (pp != null) PictureClicked?.Invoke(this, pp.Value);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool over = !_homeRect.IsEmpty && _homeRect.Contains(e.Location);
            if (over != _homeHot) { _homeHot = over; Cursor = over ? Cursors.Hand : Cursors.Default; Dirty = true; Invalidate(); }
            // A drag never starts on the home button.
            if (over) return;               // no drag begins on the button
            if (e.Button != MouseButtons.Left || Camera == null) return;
            Size ds = SystemInformation.DragSize;
            // _moved is set once the pointer passes the system drag size, so a small jitter still
            // counts as a click.
            if (Math.Abs(e.X - _downAt.X) > ds.Width || Math.Abs(e.Y - _downAt.Y) > ds.Height) _moved = true;
            if (DZoom > 1.001f)
            {
                // on a zoomed tile the drag moves the picture
                if (!_panning) { _panning = true; _panCx = DCx; _panCy = DCy; }
                Rectangle area = PictureArea(Width, Height);
                float side = 1 / DZoom;
                SetDigitalZoom(DZoom, _panCx - (e.X - _downAt.X) / (float)Math.Max(1, area.Width) * side,
                                      _panCy - (e.Y - _downAt.Y) / (float)Math.Max(1, area.Height) * side);
                Cursor = Cursors.SizeAll;
                return;
            }
            // until a tile is zoomed, the drag puts the camera into another tile
            Size dragSize = SystemInformation.DragSize;
            // On a tile that is not zoomed, moving past the drag size starts a drag. The data
            // carries the slot, so tiles can be swapped, and the camera id, so a copy can be made.
            if (Math.Abs(e.X - _downAt.X) > dragSize.Width || Math.Abs(e.Y - _downAt.Y) > dragSize.Height)
            {
                var data = new DataObject();
                data.SetData(DragFormatTile, Slot.ToString());
                data.SetData(DragFormatCamera, Camera.Id);
                DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move);
            }
        }

        // home button and pan state
        private Rectangle _homeRect;
        private bool _homeHot;
        private float _panCx, _panCy;
        private bool _panning, _moved;

        protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); if (e.Button == MouseButtons.Left) MaximizeToggled?.Invoke(this); }
    }
}
