using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// Browses what the camera itself remembers: each alarm event as a .jpg snapshot plus the
    /// pictures stored around it. Reads go through event.jpg:
    ///   /control/event.jpg?sequence=head      last stored event (the most recent alarm)
    ///   offset=-N                             walk further back
    ///   &quality=.. / &preview                resize server-side (little traffic)
    ///   &output=evtinfo                       the alarm's metadata as HTML text
    ///   &output=mxg                           the event's stored clip
    /// Event 1 = the most recent. The camera keeps events only while recording is switched on
    /// (see "Recording" in the camera's setup menu).
    /// Each event can be played as it was stored (the pictures before, at and after the alarm)
    /// or saved as an .mxg clip or an MP4 video.
    /// </summary>
    public class CameraEventsForm : Form
    {
        const int PageSize = 24;
        readonly Camera _cam;
        readonly string _pass;
        readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.LargeIcon, MultiSelect = false, HideSelection = false };
        readonly ImageList _thumbs = new ImageList { ColorDepth = ColorDepth.Depth24Bit };
        readonly PictureBox _pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        readonly TextBox _info = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", Dpi.Pt(8.5f)) };
        readonly Label _status = new Label { AutoSize = true, Padding = Dpi.Pad(0, 6, 0, 0) };
        readonly Button _newer = new Button { Text = "< Newer", AutoSize = true };
        readonly Button _older = new Button { Text = "Older >", AutoSize = true };
        readonly Button _play = new Button { Text = "Play Event", AutoSize = true };
        readonly Button _mp4 = new Button { Text = "Save as MP4...", AutoSize = true };
        readonly Button _mxg = new Button { Text = "Save as MXG...", AutoSize = true };
        readonly System.Windows.Forms.Timer _playTimer = new System.Windows.Forms.Timer();

        int _page;          // offset of the first listed event: 0 = the newest
        int _loadGen;       // bumps on refresh/paging so stale background work is dropped
        string _clipFor;    // label (time and name) of the event the playing _clip is for
        MxpegClip _clip;    // current event clip (downloaded once per event)
        int _clipFrame;
        DateTime _playStart;

        /// <summary>Start playing the newest stored event as soon as the first page is down.
        /// One-shot flag; cleared as soon as it's honoured.</summary>
        public bool PlayFirst;

        public CameraEventsForm(ToolTip tips, Camera cam)
        {
            _cam = cam;
            _pass = Secrets.Unprotect(cam.PasswordProtected);
            Text = "Camera Events - " + cam.Display + "  (" + cam.Host + ")";
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9));
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = Dpi.Sz(1150, 720);
            _thumbs.ImageSize = Dpi.Sz(160, 120);
            _list.LargeImageList = _thumbs;

            var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            right.Panel1.Controls.Add(_pic);
            right.Panel2.Controls.Add(_info);
            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(_list);
            split.Panel2.Controls.Add(right);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = Dpi.Pad(8), WrapContents = false };
            var refresh = new Button { Text = "Refresh", AutoSize = true };
            bottom.Controls.AddRange(new Control[] { _newer, _older, refresh, _play, _mp4, _mxg, _status });
            Controls.Add(split);
            Controls.Add(bottom);

            tips.SetToolTip(_newer, "Show the 24 newer events (towards today).");
            tips.SetToolTip(_older, "Show the 24 older events.");
            tips.SetToolTip(refresh, "Ask the camera again - picks up events that happened since this window opened.");
            tips.SetToolTip(_play, "Play the whole event (the pictures before, at and after the alarm) as the camera stored it.");
            tips.SetToolTip(_mp4, "Save the event as an MP4 video that plays anywhere (Windows, phones, email). Sound is included when the camera recorded it.");
            tips.SetToolTip(_mxg, "Save the event exactly as the camera stores it (.mxg, MOBOTIX format) - best quality, plays in MxScout, MXG Scout and MOBOTIX software.");
            tips.SetToolTip(_list, "Events stored by the camera, newest first. Click one to see its alarm picture and details.");

            // Newer clamps at 0, so it never asks for a negative offset.
            _newer.Click += delegate { if (_page > 0) { _page = Math.Max(0, _page - PageSize); LoadPage(); } };
            _older.Click += delegate { _page += PageSize; LoadPage(); };
            refresh.Click += delegate { LoadPage(); };
            _list.SelectedIndexChanged += delegate { ShowSelected(); };
            _list.DoubleClick += delegate { Play(); };
            _play.Click += delegate { if (_playTimer.Enabled) StopPlay(); else Play(); };
            _mp4.Click += delegate { Save(true); };
            _mxg.Click += delegate { Save(false); };
            _playTimer.Tick += delegate { NextClipFrame(); };

            // The splitters are sized once the form is shown, because the real heights are only
            // known then.
            Shown += delegate { split.SplitterDistance = Dpi.S(560); right.SplitterDistance = (int)(right.Height * 0.72); LoadPage(); };
            // Bumping the generation on close makes any running page load stop and discard its
            // results.
            FormClosed += delegate { _loadGen++; _playTimer.Dispose(); };
            UpdateButtons();
        }

        int? SelectedOffset
        {
            get { return _list.SelectedItems.Count == 1 ? (int)_list.SelectedItems[0].Tag : (int?)null; }
        }

        void UpdateButtons()
        {
            bool have = SelectedOffset.HasValue;
            _play.Enabled = _mp4.Enabled = _mxg.Enabled = have;
            _newer.Enabled = _page > 0;
            _play.Text = _playTimer.Enabled ? "Stop" : "Play Event";
        }

        static string EventPath(int offset, string rest)
        {
            // Offsets count back from the newest event, so the camera gets them negated. Offset 0
            // asks for offset=0 (the last stored event), and offset 25 asks for offset=-25.
            return "/control/event.jpg?sequence=head&offset=" + (-offset) + rest;
        }

        /// <summary>The listed event's offset now: each event the camera stored since the listing moves
        /// it one further back, so it is looked for from its listed offset on by its label (the time and
        /// name its evtinfo gives). -1 when the camera no longer stores it. An event listed without
        /// details (its label is just its number) can only be taken at its listed offset.</summary>
        int Locate(int off, string label)
        {
            for (int o = off; ; o++)
            {
                var mi = CameraApi.Get(_cam.Host, _cam.Port, EventPath(o, "&output=evtinfo"), _cam.User, _pass, 6000, 4 * 1024 * 1024);
                if (!mi.Ok || string.IsNullOrEmpty(mi.Text)) return o == off && label == LabelFor("", off) ? off : -1;
                if (LabelFor(CameraApi.HtmlToText(mi.Text).Trim(), o) == label) return o;
            }
        }

        // ---- asking the camera for its events ----
        void LoadPage()
        {
            StopPlay();
            int gen = ++_loadGen;
            _list.Items.Clear();
            foreach (Image im in _thumbs.Images) im.Dispose();
            _thumbs.Images.Clear();
            _status.Text = "Asking the camera for its events...";
            UpdateButtons();
            int first = _page;

            new Thread(delegate()
            {
                int got = 0;
                string why = "";
                // Each pass checks the generation, so a Refresh, a page change or closing the form
                // stops this loop before its next request.
                for (int i = 0; i < PageSize && gen == _loadGen; i++)
                {
                    int off = first + i;
                    var hr = CameraApi.Get(_cam.Host, _cam.Port, EventPath(off, "&preview&size=320x240&quality=60&error=empty"),
                        _cam.User, _pass, 10000, 4 * 1024 * 1024);
                    // The first answer that is not a JPEG ends the page, because the list has
                    // reached the oldest stored event or the camera refused. A silent failure is
                    // only reported for offset 0, since later on it just means the walk came to
                    // its end.
                    if (!IsJpeg(hr)) { why = Why(hr, off == 0); break; }
                    // Wording comes from the camera's evtinfo text (fed into the list and the details pane),
                    // and the order stays whatever the camera sent: newest first — PageSize events per page.
                    var mi = CameraApi.Get(_cam.Host, _cam.Port, EventPath(off, "&output=evtinfo"), _cam.User, _pass, 6000, 4 * 1024 * 1024);
                    string info = mi.Ok ? CameraApi.HtmlToText(mi.Text ?? "").Trim() : "";
                    Bitmap thumb;
                    try
                    {
                        using (var ms = new MemoryStream(hr.Body))
                        using (var src = new Bitmap(ms))
                            thumb = Fit(src, _thumbs.ImageSize);
                    }
                    catch { break; }
                    got++;
                    string label = LabelFor(info, off);
                    BeginInvokeSafe(delegate
                    {
                        // A newer load has already cleared the list, so this thumbnail has no home
                        // and is freed here instead of being added.
                        if (gen != _loadGen) { thumb.Dispose(); return; }
                        _thumbs.Images.Add(thumb);
                        // The image was added just before, so its index is Count - 1. Tag holds
                        // the offset it was listed at, where later requests look for it (Locate).
                        _list.Items.Add(new ListViewItem(label, _thumbs.Images.Count - 1) { Tag = off, ToolTipText = info });
                        _status.Text = string.Format("Reading events... {0}", _list.Items.Count);
                    });
                }
                BeginInvokeSafe(delegate
                {
                    if (gen != _loadGen) return;
                    if (got == 0)
                        _status.Text = why.Length > 0 ? why : (first == 0
                            ? "The camera has no stored events. It keeps events only when recording is switched on (camera Setup Menu > Recording)."
                            : "No older events.");
                    else
                        _status.Text = string.Format("Events {0}-{1} (newest first).", first + 1, first + got)
                            + (got < PageSize ? "  That's the oldest." : "");
                    // Older stays enabled only after a full page. If the oldest event falls
                    // exactly on a page boundary, the next page comes back empty and shows "No
                    // older events."
                    _older.Enabled = got == PageSize;
                    _newer.Enabled = _page > 0;
                    // Selecting the first item triggers ShowSelected, which loads its full picture
                    // and details.
                    if (_list.Items.Count > 0 && _list.SelectedItems.Count == 0) _list.Items[0].Selected = true;
                    // PlayFirst only applies to the first page, and it is cleared before playing
                    // so that a later Refresh doesn't start playback again.
                    if (PlayFirst && got > 0 && first == 0) { PlayFirst = false; Play(); }
                });
            }) { IsBackground = true, Name = "Events " + _cam.Host }.Start();
        }

        static bool IsJpeg(HttpResult r)
        {
            // A JPEG starts with the bytes FF D8. Anything of 4 bytes or fewer is rejected before
            // those bytes are read.
            return r.Ok && r.Body != null && r.Body.Length > 4 && r.Body[0] == 0xFF && r.Body[1] == 0xD8;
        }

        /// <summary>The camera's reason in plain words (e.g. it refused the login) - "" if unknown.</summary>
        static string Why(HttpResult r, bool first)
        {
            if (r.Status == 401) return "The camera refused the login - check the user and password in Camera Properties.";
            if (r.Status == 404) return "This camera doesn't offer its event list (event.jpg) to MxScout.";
            if (r.Status == 0 && first) return "No answer from the camera: " + r.Error;
            return "";
        }

        /// <summary>What the list and the details pane show for a stored event. Pulls the alarm's own
        /// date/time out of the camera's evtinfo text and the event/trigger it reports — wordings
        /// vary by firmware, so the fallback is the event number alone.</summary>
        public static string LabelFor(string info, int offset)
        {
            // The ISO form is tried first, for example "2023-05-01 14:03:22" or
            // "2023-05-01T14:03:22". The result is always "date time" joined by one space.
            Match when = Regex.Match(info ?? "", @"(\d{4}-\d{2}-\d{2})[ T_]+(\d{1,2}:\d{2}:\d{2})");
            string dt = when.Success ? when.Groups[1].Value + " " + when.Groups[2].Value : "";
            if (dt.Length == 0)
            {
                // This is the fallback for day/month forms such as "1.5.23, 14:03:22". The parts
                // are kept as written and never reordered.
                Match us = Regex.Match(info ?? "", @"(\d{1,2}[./]\d{1,2}[./]\d{2,4})[ ,]+(\d{1,2}:\d{2}:\d{2})");
                if (us.Success) dt = us.Groups[1].Value + " " + us.Groups[2].Value;
            }
            // This matches a line of its own such as "Event: MD" or "trigger = UC",
            // case-insensitively. Only the first such line is used.
            Match ev = Regex.Match(info ?? "", @"(?im)^\s*(?:event|events|trigger|ev)\s*[:=]\s*(.+?)\s*$");
            string evName = ev.Success ? ev.Groups[1].Value : "";
            // The name is cut to 24 characters so that the second line fits under a thumbnail.
            if (evName.Length > 24) evName = evName.Substring(0, 24);
            // With no date, the label uses a 1-based number, so offset 0 reads "Event 1".
            string head = dt.Length > 0 ? dt : ("Event " + (offset + 1));
            // The newline puts the event name on a second line of the list label. Save splits on
            // it to take the first line only.
            return evName.Length > 0 ? head + "\n" + evName : head;
        }

        static Bitmap Fit(Image src, Size box)
        {
            var bmp = new Bitmap(box.Width, box.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                // The scale keeps the aspect ratio and centres the picture with black bars. For
                // example, 640x360 into 160x120 gives s = 0.25, so 160x90 drawn at y = 15.
                float s = Math.Min((float)box.Width / src.Width, (float)box.Height / src.Height);
                int w = (int)(src.Width * s), h = (int)(src.Height * s);
                g.DrawImage(src, new Rectangle((box.Width - w) / 2, (box.Height - h) / 2, w, h));
            }
            return bmp;
        }

        // ---- selection: the alarm's own picture + the metadata line the camera stores ----
        void ShowSelected()
        {
            UpdateButtons();
            int? off = SelectedOffset;
            if (!off.HasValue) return;
            string label = _list.SelectedItems[0].Text;
            // Selecting a different event stops playback of the old clip. Selecting the playing
            // event again lets it carry on.
            if (_playTimer.Enabled && _clipFor != label) StopPlay();
            _info.Text = (_list.SelectedItems[0].ToolTipText ?? "").Replace("\n", "\r\n");
            if (_info.Text.Length == 0) _info.Text = "(The camera gave no details for this event.)";
            int o = off.Value;
            new Thread(delegate()
            {
                int at = Locate(o, label);
                if (at < 0) return;
                var hr = CameraApi.Get(_cam.Host, _cam.Port, EventPath(at, "&quality=85&error=empty"),
                    _cam.User, _pass, 10000, 4 * 1024 * 1024);
                if (!IsJpeg(hr)) return;
                Bitmap bmp;
                // The stream stays open with the bitmap, which GDI+ may read again when it draws.
                try { bmp = new Bitmap(new MemoryStream(hr.Body)); }
                catch { return; }
                BeginInvokeSafe(delegate
                {
                    // The picture is dropped if the user has moved on or playback has taken over
                    // the picture box. Playback owns _pic while the timer runs.
                    if (SelectedOffset != o || _playTimer.Enabled) { bmp.Dispose(); return; }
                    Image old = _pic.Image;
                    _pic.Image = bmp;
                    // The old image is freed only after the box holds the new one, so the box
                    // never paints a disposed bitmap.
                    if (old != null) old.Dispose();
                });
            }) { IsBackground = true }.Start();
        }

        // ---- the event clip: the pictures around the alarm, downloaded as .mxg ----
        /// <summary>Downloads one event's stored clip (output=mxg) from the camera.</summary>
        byte[] FetchClip(int off, string label, out string why)
        {
            why = "The camera no longer stores this event.";
            if ((off = Locate(off, label)) < 0) return null;
            var r = CameraApi.Get(_cam.Host, _cam.Port, EventPath(off, "&output=mxg"), _cam.User, _pass, 60000, 256 * 1024 * 1024);
            why = "";
            // Any body under 100 bytes counts as no clip.
            if (!r.Ok || r.Body == null || r.Body.Length < 100)
            {
                why = r.Status == 404 ? "This camera can't hand out event clips (output=mxg)." : (r.Error.Length > 0 ? r.Error : "The camera sent no clip for this event.");
                return null;
            }
            return r.Body;
        }

        // ---- playing the event ----
        void Play()
        {
            int? off = SelectedOffset;
            if (!off.HasValue) return;
            int o = off.Value;
            string label = _list.SelectedItems[0].Text;
            // The clip for this event is already downloaded, so it restarts from frame 0 without
            // fetching it again. It is known by its label, as offsets move on with new events.
            if (_clip != null && _clipFor == label) { StartTimer(); return; }

            _status.Text = "Downloading the event from the camera...";
            _play.Enabled = false;
            new Thread(delegate()
            {
                string why;
                byte[] bytes = FetchClip(o, label, out why);
                MxpegClip clip = null;
                if (bytes != null) { try { clip = new MxpegClip(bytes, bytes.Length); } catch { } }
                BeginInvokeSafe(delegate
                {
                    // This re-enables Play on every outcome, because it was disabled while
                    // downloading.
                    UpdateButtons();
                    if (clip == null || clip.FrameCount == 0)
                    { _status.Text = why.Length > 0 ? why : "The clip couldn't be read."; return; }
                    // The user selected another event during the download, so the clip is not kept
                    // or played.
                    if (SelectedOffset != o) return;
                    _clip = clip; _clipFor = label;
                    // The duration shows as at least 1 s, so very short clips don't read "0 s".
                    _status.Text = string.Format("Playing: {0} pictures, {1:0} s.", clip.FrameCount, Math.Max(1, clip.Index.Duration));
                    StartTimer();
                });
            }) { IsBackground = true }.Start();
        }

        void StartTimer()
        {
            _clipFrame = 0;
            _playStart = DateTime.Now;
            // A 40 ms tick means about 25 checks a second. Frames are chosen by elapsed time, not
            // by tick count, so late ticks skip frames instead of slowing playback.
            _playTimer.Interval = 40;
            _playTimer.Start();
            UpdateButtons();
        }

        void StopPlay()
        {
            _playTimer.Stop();
            UpdateButtons();
        }

        /// <summary>Shows the next clip frame when its stored timestamp is due (every frame if the clip has none).</summary>
        void NextClipFrame()
        {
            if (_clip == null) { StopPlay(); return; }
            double t = (DateTime.Now - _playStart).TotalSeconds;
            MxIndex ix = _clip.Index;
            int i;
            if (ix.HasTimestamps && ix.Rel != null && ix.Rel.Length == _clip.FrameCount)
            {
                i = _clipFrame;
                while (i + 1 < _clip.FrameCount && ix.Rel[i + 1] <= t) i++;
            }
            else
                i = (int)(t * Math.Max(1.0, ix.Fps));
            // Once the time passes the last frame, playback stops, and the cached clip stays ready
            // for Play or Save.
            if (i >= _clip.FrameCount || t >= ix.Duration) { StopPlay(); _status.Text = "End of event. Play again or save it."; return; }
            // The same frame is not decoded again. Frame 0 and an empty picture box are redrawn so
            // the first picture always appears.
            if (i == _clipFrame && _pic.Image != null && i != 0) return;
            _clipFrame = i;
            var bmp = _clip.GetFrame(i, Math.Max(320, _pic.Width), true);
            if (bmp == null) return;
            Image old = _pic.Image;
            // The box gets its own copy, which the next frame disposes.
            _pic.Image = new Bitmap(bmp);
            if (old != null) old.Dispose();
        }

        // ---- saving ----
        void Save(bool mp4)
        {
            int? off = SelectedOffset;
            if (!off.HasValue) return;
            int o = off.Value;
            string label = _list.SelectedItems[0].Text;
            // The file name tag is built from the label's first line. For example, "Event 3"
            // becomes "Event-3".
            string tag = Regex.Replace(label.Split('\n')[0], @"[^0-9A-Za-z]+", "-").Trim('-');
            // Characters that Windows forbids in file names are replaced in the camera's name.
            string baseName = Regex.Replace(_cam.Display, @"[\\/:*?""<>|]+", "_") + " event " + tag;
            string folder = ConfigStore.Config.Settings.ExportFolder;
            using (var dlg = new SaveFileDialog
            {
                FileName = baseName + (mp4 ? ".mp4" : ".mxg"),
                Filter = mp4 ? "MP4 video|*.mp4" : "MOBOTIX clip|*.mxg",
                InitialDirectory = !string.IsNullOrEmpty(folder) && Directory.Exists(folder) ? folder
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string target = dlg.FileName;
                // The sound setting is read here on the UI thread, before the worker starts.
                bool withSound = ConfigStore.Config.Settings.ExportSound;
                _status.Text = "Downloading the event from the camera...";
                _mp4.Enabled = _mxg.Enabled = false;
                new Thread(delegate()
                {
                    string result;
                    try
                    {
                        string why;
                        byte[] bytes = FetchClip(o, label, out why);
                        if (bytes == null) throw new InvalidOperationException(why);
                        if (!mp4) File.WriteAllBytes(target, bytes);
                        else
                        {
                            // The clip is written to a temp .mxg file with a unique name so that
                            // parallel saves can't collide. The finally block removes it whether
                            // the export succeeds or fails.
                            string tmp = Path.Combine(Path.GetTempPath(), "MxScout-evt-" + Guid.NewGuid().ToString("N") + ".mxg");
                            try
                            {
                                File.WriteAllBytes(tmp, bytes);
                                Exporter.Mp4FromMxgFile(tmp, 10, target, withSound, _cam.Display,
                                    delegate(double p, string s)
                                    { BeginInvokeSafe(delegate { _status.Text = string.Format("Making MP4... {0:0}%", p * 100); }); },
                                    CancellationToken.None);
                            }
                            finally { try { File.Delete(tmp); } catch { } }
                        }
                        result = "Saved " + Path.GetFileName(target);
                    }
                    catch (Exception ex) { result = "Couldn't save the event: " + ex.Message; }
                    BeginInvokeSafe(delegate { _status.Text = result; UpdateButtons(); });
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Workers may finish after the window has closed. Posting is skipped then, and any error
        /// from posting during shutdown is ignored.
        /// </summary>
        void BeginInvokeSafe(Action a) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { } }
    }
}
