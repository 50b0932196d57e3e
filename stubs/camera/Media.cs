// Part of the stand-in camera for tests (see StandInCamera.cs): the pictures it renders, the MxPEG
// framing and generated sound the program parses (src/Core/MxIndex.cs, AudioSegmentParser.cs, ALaw.cs),
// the capture loop that feeds events and the recording folder (src/Core/ArchiveCamera.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace StandInCamera
{
    public static class Media
    {
        static long _frames;
        public static long Frames => Interlocked.Read(ref _frames);
        // libgdiplus draws text through pango, which is not safe to use from two threads at once (the
        // camera crashed now and then at its first pictures), so pictures are drawn one at a time.
        static readonly object Drawing = new object();
        static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");

        public static long NowMicros() => (DateTime.UtcNow.Ticks - 621355968000000000L) / 10;

        public static byte[] Jpeg(Image b, int quality)
        {
            using (var ms = new MemoryStream())
            using (var ep = new EncoderParameters(1))
            {
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(1, Math.Min(100, quality)));
                b.Save(ms, JpegCodec, ep);
                return ms.ToArray();
            }
        }

        /// <summary>A picture of the camera's "scene" as it is now: name, clock, frame count, vPTZ zoom/pan, view mode.</summary>
        public static byte[] Render(int w, int h, int quality, string mode, string note = null)
        {
            w = Math.Max(16, Math.Min(4096, w)); h = Math.Max(16, Math.Min(4096, h));
            long n = Interlocked.Increment(ref _frames);
            int zoom, px, py; string leds;
            lock (Camera.L) { zoom = Camera.Zoom; px = Camera.PanX; py = Camera.PanY; leds = Camera.LedText(); }
            if (string.IsNullOrEmpty(mode)) mode = Camera.Get("vptzcontrol", "view_mode");
            if (mode == "normal") mode = "";
            var now = DateTime.Now;
            lock (Drawing)
            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var full = new RectangleF(0, 0, w, h);
                // (where, extra zoom, extra pan) per view of the mode
                var views = new List<(RectangleF r, float z, int dx, int dy)>();
                switch (mode)
                {
                    case "surround":
                        for (int i = 0; i < 4; i++) views.Add((new RectangleF(i % 2 * w / 2f, i / 2 * h / 2f, w / 2f, h / 2f), 2.2f, (i % 2 == 0 ? -1 : 1) * 420, (i < 2 ? -1 : 1) * 250));
                        break;
                    case "panorama": views.Add((new RectangleF(0, h / 4f, w, h / 2f), 1f, 0, 0)); break;
                    case "pano_dbl": views.Add((new RectangleF(0, 0, w, h / 2f), 1f, -320, 0)); views.Add((new RectangleF(0, h / 2f, w, h / 2f), 1f, 320, 0)); break;
                    case "pano_focus":
                        views.Add((new RectangleF(0, 0, w, h / 2f), 1f, 0, 0));
                        views.Add((new RectangleF(0, h / 2f, w / 2f, h / 2f), 2.5f, -250, 0)); views.Add((new RectangleF(w / 2f, h / 2f, w / 2f, h / 2f), 2.5f, 250, 0));
                        break;
                    case "pip": views.Add((full, 1f, 0, 0)); views.Add((new RectangleF(w * 0.68f, h * 0.66f, w * 0.3f, h * 0.3f), 0.001f, 0, 0)); break;
                    case "lenscorr_l22": views.Add((full, 2f, 0, 0)); break;
                    default: views.Add((full, 1f, 0, 0)); break;
                }
                foreach (var v in views)
                {
                    var st = g.Save();
                    g.SetClip(v.r);
                    if (mode == "simple") { using (var p = new GraphicsPath()) { p.AddEllipse(v.r); g.SetClip(p); } }
                    // "pip" inset shows the whole picture (1x, no pan)
                    float z = v.z < 0.01f ? 1f : zoom / 1000f * v.z;
                    int ox = v.z < 0.01f ? 0 : px + v.dx, oy = v.z < 0.01f ? 0 : py + v.dy;
                    g.TranslateTransform(v.r.X + v.r.Width / 2, v.r.Y + v.r.Height / 2);
                    g.ScaleTransform(v.r.Width / 1280f * z, v.r.Height / 960f * z);
                    g.TranslateTransform(-640 - ox, -480 - oy);
                    Scene(g, now, n);
                    g.Restore(st);
                    if (views.Count > 1) using (var pen = new Pen(Color.White, 2)) g.DrawRectangle(pen, v.r.X, v.r.Y, v.r.Width - 1, v.r.Height - 1);
                }
                float fs = Math.Max(6f, h / 26f);
                using (var f = new Font(FontFamily.GenericSansSerif, fs, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var shade = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                {
                    var lines = new List<string> {
                        Camera.Name, now.ToString("yyyy-MM-dd HH:mm:ss.fff"), "frame " + n,
                        string.Format("zoom {0:0.00}x  pan {1},{2}", zoom / 1000.0, px, py),
                        "view " + (mode.Length == 0 ? "normal" : mode) + "   " + w + "x" + h + " q" + quality, leds };
                    if (!string.IsNullOrEmpty(note)) lines.Add(note);
                    float y = fs * 0.3f;
                    foreach (var s in lines)
                    {
                        var sz = g.MeasureString(s, f);
                        g.FillRectangle(shade, fs * 0.3f, y, sz.Width, sz.Height);
                        g.DrawString(s, f, Brushes.White, fs * 0.3f, y);
                        y += sz.Height;
                    }
                }
                return Jpeg(bmp, quality);
            }
        }

        // The world, 1280x960 units: a sky, a floor, numbered boxes and a ball that goes round once a minute.
        static void Scene(Graphics g, DateTime now, long n)
        {
            using (var sky = new LinearGradientBrush(new Rectangle(0, 0, 1280, 600), Color.FromArgb(40, 70, 130), Color.FromArgb(150, 180, 220), 90f))
                g.FillRectangle(sky, 0, 0, 1280, 600);
            using (var floor = new SolidBrush(Color.FromArgb(70, 90, 60))) g.FillRectangle(floor, 0, 600, 1280, 360);
            using (var f = new Font(FontFamily.GenericSansSerif, 40, FontStyle.Bold, GraphicsUnit.Pixel))
                for (int i = 0; i < 8; i++)
                    for (int j = 0; j < 3; j++)
                    {
                        var c = Color.FromArgb(255, 60 + i * 24, 200 - j * 50, 90 + (i * 37 + j * 53) % 160);
                        using (var b = new SolidBrush(c)) g.FillRectangle(b, 40 + i * 155, 640 + j * 105, 120, 85);
                        g.DrawString((j * 8 + i + 1).ToString(), f, Brushes.Black, 60 + i * 155, 655 + j * 105);
                    }
            using (var pen = new Pen(Color.FromArgb(90, 255, 255, 255), 2))
            {
                for (int x = 0; x <= 1280; x += 160) g.DrawLine(pen, x, 0, x, 960);
                for (int y = 0; y <= 960; y += 160) g.DrawLine(pen, 0, y, 1280, y);
            }
            double a = (now.Second + now.Millisecond / 1000.0) / 60 * 2 * Math.PI;
            float bx = 640 + (float)(420 * Math.Sin(a)), by = 330 - (float)(230 * Math.Cos(a));
            g.FillEllipse(Brushes.Orange, bx - 45, by - 45, 90, 90);
            g.DrawLine(Pens.Red, 640, 480 - 30, 640, 480 + 30); g.DrawLine(Pens.Red, 640 - 30, 480, 640 + 30, 480);
        }

        /// <summary>A stored JPEG at another size/quality (event thumbnails).</summary>
        public static byte[] Rescale(byte[] jpg, int w, int h, int quality)
        {
            using (var src = new Bitmap(new MemoryStream(jpg)))
            using (var dst = new Bitmap(w > 0 ? w : src.Width, h > 0 ? h : src.Height, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(dst))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.DrawImage(src, 0, 0, dst.Width, dst.Height);
                return Jpeg(dst, quality);
            }
        }

        // ---- MxPEG framing ----
        /// <summary>The JPEG with a COM segment FF FE "MXF\0" right after SOI; the microsecond timestamp
        /// sits little-endian at payload+8 (MxIndex.cs).</summary>
        public static byte[] MxFrame(byte[] jpeg, long ts)
        {
            // keep FF ED (the sound marker) out of the timestamp bytes, so no sound parser trips on it
            while (HasFfEd(BitConverter.GetBytes(ts))) ts++;
            var o = new byte[jpeg.Length + 20];
            o[0] = 0xFF; o[1] = 0xD8; o[2] = 0xFF; o[3] = 0xFE; o[4] = 0; o[5] = 18;
            o[6] = (byte)'M'; o[7] = (byte)'X'; o[8] = (byte)'F'; o[9] = 0;
            for (int i = 0; i < 8; i++) o[14 + i] = (byte)(ts >> (8 * i));
            Buffer.BlockCopy(jpeg, 2, o, 22, jpeg.Length - 2);
            return o;
        }
        static bool HasFfEd(byte[] b) { for (int i = 0; i + 1 < b.Length; i++) if (b[i] == 0xFF && b[i + 1] == 0xED) return true; return b[b.Length - 1] == 0xFF; }

        /// <summary>A sound segment FF ED, big-endian length, payload: 4 bytes sample count, 8 bytes
        /// little-endian microsecond timestamp (payload+4), then 8 kHz A-law (payload+12).</summary>
        public static byte[] AudioSeg(long ts, byte[] alaw)
        {
            var o = new byte[16 + alaw.Length];
            int len = 14 + alaw.Length;
            o[0] = 0xFF; o[1] = 0xED; o[2] = (byte)(len >> 8); o[3] = (byte)len;
            o[4] = (byte)alaw.Length; o[5] = (byte)(alaw.Length >> 8);
            for (int i = 0; i < 8; i++) o[8 + i] = (byte)(ts >> (8 * i));
            Buffer.BlockCopy(alaw, 0, o, 16, alaw.Length);
            return o;
        }

        // G.711 A-law: the same expansion the program uses (ALaw.cs); encoding picks the nearest code.
        static readonly short[] Dec = Enumerable.Range(0, 256).Select(i =>
        {
            int a = i ^ 0x55, m = (a & 0x0f) << 4, seg = (a & 0x70) >> 4;
            m += seg == 0 ? 8 : 0x108; if (seg > 1) m <<= seg - 1;
            return (short)((a & 0x80) != 0 ? m : -m);
        }).ToArray();
        static byte Enc(int s)
        {
            int best = 0, bd = int.MaxValue;
            for (int i = 0; i < 256; i++) { int d = Math.Abs(Dec[i] - s); if (d < bd) { bd = d; best = i; } }
            return (byte)best;
        }

        /// <summary>Sound as it is produced: a steady sine tone (audio section tone_hz, 1000 Hz by default),
        /// 40 ms segments timestamped on the same microsecond clock as the pictures.</summary>
        public class Sound
        {
            long _next;   // absolute sample number (microseconds / 125)
            public Sound() { _next = NowMicros() / 125 / 320 * 320; }
            public List<byte[]> Due(long nowMicros)
            {
                var r = new List<byte[]>();
                bool on = Camera.Get("audio", "microphone") == "enable";
                int hz = int.TryParse(Camera.Get("audio", "tone_hz"), out int v) ? v : 1000;
                while ((_next + 320) * 125 <= nowMicros)
                {
                    if (on)
                    {
                        var a = new byte[320];
                        for (int k = 0; k < 320; k++)
                        {
                            double t = (_next + k) / 8000.0;
                            a[k] = Enc((int)Math.Round(12000 * Math.Sin(2 * Math.PI * hz * (t % 1.0))));
                        }
                        r.Add(AudioSeg(_next * 125, a));
                    }
                    _next += 320;
                }
                return r;
            }
        }

        // ---- capture: a few pictures a second for the events' clips and the recording folder ----
        public class Chunk { public long Ts; public byte[] Data; }
        static readonly List<Chunk> Ring = new List<Chunk>();

        public static byte[] Clip(long fromTs, long toTs)
        {
            using (var ms = new MemoryStream())
            {
                lock (Ring) foreach (var c in Ring) if (c.Ts >= fromTs && c.Ts <= toTs) ms.Write(c.Data, 0, c.Data.Length);
                return ms.ToArray();
            }
        }

        public static void CaptureLoop()
        {
            var snd = new Sound();
            long nextTimer = NowMicros() + 1000000L * Math.Max(1, Camera.GetInt("eventcontrol", "event_timer", 30));
            while (true)
            {
                int fps = Math.Max(1, Camera.GetInt("recording", "rec_fps", 4));
                Thread.Sleep(1000 / fps);
                if (Camera.Down) continue;
                try
                {
                    long ts = NowMicros();
                    byte[] jpg = Render(640, 480, 60, "");
                    var ms = new MemoryStream();
                    var fr = MxFrame(jpg, ts); ms.Write(fr, 0, fr.Length);
                    foreach (var s in snd.Due(ts + 1000000L / fps)) ms.Write(s, 0, s.Length);   // the sound up to the next picture
                    var ch = new Chunk { Ts = ts, Data = ms.ToArray() };
                    lock (Ring) { Ring.Add(ch); Ring.RemoveAll(c => c.Ts < ts - 15000000L); }
                    lock (typeof(Recorder)) Recorder.Add(ch, jpg);
                    int timer = Camera.GetInt("eventcontrol", "event_timer", 30);
                    if (timer <= 0 || Camera.Get("eventcontrol", "arming") != "enable") nextTimer = ts + 1000000L * Math.Max(1, timer);
                    else if (ts >= nextTimer) { nextTimer = ts + 1000000L * timer; Camera.StoreEvent("TIM"); }
                }
                catch (Exception e) { Camera.Message("STORAGE", "capture", "capture error: " + e.Message); Thread.Sleep(1000); }
            }
        }
    }

    /// <summary>Recording to a folder: DIR/&lt;factory ip with _&gt;/&lt;block&gt;/&lt;minute&gt;/ with M00000.jpg...
    /// pieces of MxPEG (joined in name order), E00000.jpg and DIR/&lt;..&gt;/.erdinfo (ArchiveCamera.cs).
    /// ArchiveCamera dates a minute by its folder's write time and the previous minute's, and a block's
    /// first minute as 60 s before it closed - so each block starts with a one-picture minute, after which
    /// every minute's start is exact.</summary>
    public static class Recorder
    {
        public static string CamDir;
        static string _block, _minute, _prevMinute;
        static int _minuteNo, _pieceNo;
        static long _minuteStart, _pieceStart;
        static bool _leadIn;
        static MemoryStream _piece = new MemoryStream();
        public static long Pieces, BytesWritten;

        public static void WriteErdinfo()
        {
            if (CamDir == null) return;
            Directory.CreateDirectory(CamDir);
            var b = new List<byte> { (byte)'E', (byte)'v', 1, 0 };
            foreach (var s in new[] { Camera.Name, Camera.Ip, Camera.Model, Camera.Mac }) { b.AddRange(Encoding.ASCII.GetBytes(s)); b.Add(0); }
            File.WriteAllBytes(Path.Combine(CamDir, ".erdinfo"), b.ToArray());
        }

        public static void Add(Media.Chunk c, byte[] jpg)
        {
            if (CamDir == null) return;
            if (Camera.Get("eventcontrol", "recording_activ") != "enable") { Close(); return; }
            if (_block == null)
            {
                int no = Directory.GetDirectories(CamDir).Select(Path.GetFileName).Where(d => d.Length <= 6 && d.All(char.IsDigit)).Select(int.Parse).DefaultIfEmpty(0).Max() + 1;
                _block = Path.Combine(CamDir, no.ToString("D6"));
                Directory.CreateDirectory(_block);
                _minuteNo = 0; _leadIn = true;
                Camera.Message("STORAGE", "recorder", "recording to " + _block);
            }
            if (_minute == null)
            {
                _minute = Path.Combine(_block, _minuteNo++.ToString("D6"));
                Directory.CreateDirectory(_minute);
                // the previous minute closed when this one starts (ArchiveCamera takes a minute's start from the previous one's write time)
                if (_prevMinute != null) Directory.SetLastWriteTimeUtc(_prevMinute, new DateTime(621355968000000000L + c.Ts * 10, DateTimeKind.Utc));
                File.WriteAllBytes(Path.Combine(_minute, "E00000.jpg"), jpg);
                _minuteStart = _pieceStart = c.Ts; _pieceNo = 0;
            }
            _piece.Write(c.Data, 0, c.Data.Length);
            if (_leadIn) { Flush(); _prevMinute = _minute; _minute = null; _leadIn = false; return; }
            if (c.Ts - _pieceStart >= 2000000L) Flush();
            if (c.Ts - _minuteStart >= 60000000L) { Flush(); _prevMinute = _minute; _minute = null; }
        }

        static void Flush()
        {
            if (_minute == null || _piece.Length == 0) return;
            string tmp = Path.Combine(_minute, "piece.tmp"), dst = Path.Combine(_minute, "M" + _pieceNo++.ToString("D5") + ".jpg");
            File.WriteAllBytes(tmp, _piece.ToArray());
            File.Move(tmp, dst);
            Pieces++; BytesWritten += _piece.Length;
            _piece.SetLength(0);
            _pieceStart = Media.NowMicros();
        }

        /// <summary>Recording stops (switched off, or the camera goes down): the open piece is written, the next start opens a new block.</summary>
        public static void Close()
        {
            try { Flush(); } catch { }
            _piece.SetLength(0); _minute = _prevMinute = null; _block = null;
        }
    }
}
