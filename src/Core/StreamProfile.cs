using System;
using System.Net;
using System.Threading;

namespace MxScout.Core
{
    /// <summary>How to request a live stream for a camera. The app bargains with the camera - the camera holds the pictures, the app decides which pictures to ask for: full size or a smaller picture made by the camera, and how fast.</summary>
    public struct StreamProfile : IEquatable<StreamProfile>
    {
        public int Fps;
        public int PreviewWidth;    // 0 = full size from the sensor
        public int PreviewHeight;
        public int Quality;         // JPEG quality for the camera-made picture

        public bool Equals(StreamProfile o)
        {
            return Fps == o.Fps && PreviewWidth == o.PreviewWidth && PreviewHeight == o.PreviewHeight && Quality == o.Quality;
        }
        public override string ToString()
        {
            return PreviewWidth > 0 ? PreviewWidth + "x" + PreviewHeight + " @ " + Fps + " fps" : "full size @ " + Fps + " fps";
        }

        /// <summary>The right profile for a tile of this size with this many tiles showing: several cameras share the link, so a tile covering a small part of the window needs a small picture, not a full size one throttled at the camera.</summary>
        public static StreamProfile For(int tileWidth, int tileHeight, int tilesShowing, AppSettings s)
        {
            // Quality is clamped to 10..100 even when no preview is requested, where it is not
            // used.
            var p = new StreamProfile { Quality = Math.Max(10, Math.Min(100, s.PreviewQuality)) };
            if (!s.AutoThrottle)
            {
                // Without auto throttle every tile streams full size (PreviewWidth stays 0) at the
                // single-tile rate, floored at 1 fps.
                p.Fps = Math.Max(1, s.FpsSingle);
                return p;
            }
            // The buckets are 0 or 1 tile, 2-4, 5-16 and 17 or more. The result is then kept
            // within 1..30 fps.
            p.Fps = tilesShowing <= 1 ? s.FpsSingle : tilesShowing <= 4 ? s.FpsSmallGrid : tilesShowing <= 16 ? s.FpsMediumGrid : s.FpsLargeGrid;
            p.Fps = Math.Max(1, Math.Min(30, p.Fps));

            // The height is turned into a 4:3 width with integer division. For example, a 480x300
            // tile gives max(480, 300*4/3 = 400) = 480, so it gets 640x480.
            int longSide = Math.Max(tileWidth, tileHeight * 4 / 3);
            // A single tile always gets full size, whatever its pixel size.
            if (tilesShowing <= 1 || longSide > 900) { p.PreviewWidth = 0; return p; }   // full size from the sensor
            if (longSide > 400) { p.PreviewWidth = 640; p.PreviewHeight = 480; }         // flipbook on a big screen
            else { p.PreviewWidth = 320; p.PreviewHeight = 240; }                        // a small grid: plenty
            return p;
        }
    }

    /// <summary>One live stream from one camera. Prefers the camera's own multipart JPEG stream (a single long-lived connection, which is light on the camera's limited number of simultaneous HTTP connections); falls back to polling full-size pictures when the stream is not available.</summary>
    public class LiveStream : IDisposable
    {
        public readonly string Host;
        public readonly int Port;
        private readonly string _user, _pass;

        private StreamProfile _profile;
        /// <summary>
        /// These are written from the UI thread and read by the stream thread, so they are
        /// volatile.
        /// </summary>
        private volatile bool _stop, _paused, _reconnect;
        private Thread _thread;
        private readonly object _respLock = new object();
        private HttpWebResponse _resp;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Once set, Digest stays on for the life of this stream.
        /// </summary>
        private bool _useDigest;

        public LiveStream(string host, int port, string user, string pass, StreamProfile profile)
        {
            Host = host; Port = port; _user = user ?? ""; _pass = pass ?? ""; _profile = profile;
        }

        public event Action<System.Drawing.Bitmap> FrameReady;
        public event Action<string> StatusChanged;

        /// <summary>The live-view mode to poll with (a face zoom on a MOBOTIX AI); when set, the stream is polled.</summary>
        public string DisplayMode = "";

        public StreamProfile Profile { get { return _profile; } }
        public double MeasuredFps { get; private set; }
        public long BytesReceived { get; private set; }
        public string Status { get; private set; } = "Starting...";

        public void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(Run) { IsBackground = true, Name = "Live " + Host };
            _thread.Start();
        }

        /// <summary>Ask for a different size or speed (a tile was resized). Reconnects only if it really changed.</summary>
        public void SetProfile(StreamProfile p)
        {
            // All four fields are compared, so an unchanged profile causes no reconnect.
            if (p.Equals(_profile)) return;
            _profile = p;
            _reconnect = true;
            // Closing the response unblocks a pending read, so the loop notices _reconnect
            // straight away.
            AbortResponse();
            _wake.Set();
        }

        /// <summary>Pause halts TRAFFIC to the camera, not just the display: on a camera with one connection slot, a tile parked off screen holding its stream would keep that slot from the person's own window.</summary>
        public void SetPaused(bool paused)
        {
            if (_paused == paused) return;
            _paused = paused;
            if (paused) AbortResponse();    // the stream ends; the loop then sits waiting
            _wake.Set();
        }

        private void SetStatus(string s)
        {
            if (s == Status) return;
            Status = s;
            try { if (StatusChanged != null) StatusChanged(s); } catch { }
        }

        private void AbortResponse()
        {
            lock (_respLock)
            {
                try { if (_resp != null) _resp.Close(); } catch { }
                _resp = null;
            }
        }

        private string StreamPath()
        {
            var p = _profile;
            var q = "/control/faststream.jpg?stream=full&needlength&fps=" + p.Fps;
            if (p.PreviewWidth > 0)
                q += "&preview&previewsize=" + p.PreviewWidth + "x" + p.PreviewHeight + "&quality=" + p.Quality;
            return q;
        }

        private void Run()
        {
            // The wait between attempts doubles from 1 s through 2, 4 and 8 s to a cap of 15 s. It
            // is reset after a pass that ends without an exception.
            int backoff = 1000;
            bool noStream = false;
            while (!_stop)
            {
                if (_paused)
                {
                    SetStatus("Paused");
                    _wake.WaitOne(1000);
                    continue;
                }
                // Cleared before connecting, so a SetProfile that arrives during the attempt is
                // not lost.
                _reconnect = false;
                try
                {
                    SetStatus("Connecting...");
                    // noStream is never reset on this thread. After one 404 or non-multipart
                    // answer, the stream stays on polling.
                    if (noStream || !string.IsNullOrEmpty(DisplayMode)) RunPolling();
                    else
                    {
                        var r = RunStream();
                        // The loop continues without waiting, so polling starts at once.
                        if (r == StreamResult.NotSupported) { noStream = true; continue; }
                        if (r == StreamResult.LoginFailed) { SetStatus("Wrong password - right-click > Camera Properties"); _wake.WaitOne(15000); continue; }
                        // Ended = camera closed the stream (often right after a reboot) - reconnect with a short backoff.
                    }
                    backoff = 1000;
                }
                catch (Exception ex)
                {
                    if (_stop) break;
                    // The exception came from this object closing the response itself. The loop
                    // reconnects or pauses without showing an error.
                    if (_reconnect || _paused) continue;
                    var http = ex as WebException;
                    string what = http != null ? CameraApi.Friendly(http) : "Connection lost";
                    SetStatus(string.Format("{0} - retrying in {1} s", what, backoff / 1000));
                }
                if (_stop) break;
                // Reconnect and pause skip the wait. After a normal end, the wait is 1 s.
                if (!_reconnect && !_paused) { _wake.WaitOne(backoff); backoff = Math.Min(15000, backoff * 2); }
            }
            AbortResponse();
        }

        private enum StreamResult { Ended, NotSupported, LoginFailed }

        private StreamResult RunStream()
        {
            var req = CameraApi.MakeRequest(Host, Port, StreamPath(), _user, _pass, 8000, _useDigest);
            req.ReadWriteTimeout = 15000;
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                var r = (HttpWebResponse)ex.Response;
                int code = (int)r.StatusCode;
                string challenge = r.Headers["WWW-Authenticate"] ?? "";
                r.Close();
                // The switch to Digest happens only once. A later 401 while using Digest counts as
                // a wrong password.
                if (code == 401 && !_useDigest && challenge.IndexOf("digest", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _useDigest = true;
                    return StreamResult.Ended;          // reconnect now, this time with a Digest password
                }
                if (code == 401 || code == 403) return StreamResult.LoginFailed;
                if (code == 404) return StreamResult.NotSupported;
                // Any other HTTP error goes to the backoff in Run.
                throw;
            }
            // The response is kept where AbortResponse, called from another thread, can close it.
            lock (_respLock) { _resp = resp; }
            try
            {
                string ct = resp.ContentType ?? "";
                if (ct.IndexOf("multipart", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Some cameras send one JPEG then nothing; treat a single image as "not a stream".
                    if (ct.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                    { using (var s = resp.GetResponseStream()) Deliver(ReadAll(s)); }
                    // A single image is still shown once. Returning NotSupported then moves this
                    // stream to polling for good.
                    return StreamResult.NotSupported;
                }
                SetStatus("Live");
                using (var s = new System.IO.BufferedStream(resp.GetResponseStream(), 65536))
                {
                    var reader = new MjpegReader(s);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    int frames = 0;
                    while (!_stop && !_reconnect && !_paused)
                    {
                        byte[] jpg = reader.NextFrame();
                        if (jpg == null) break;
                        BytesReceived += jpg.Length;
                        Deliver(jpg);
                        frames++;
                        // The rate is averaged over windows of at least 2 s. For example, 25
                        // frames in 2000 ms gives 12.5 fps.
                        if (sw.ElapsedMilliseconds >= 2000) { MeasuredFps = frames * 1000.0 / sw.ElapsedMilliseconds; frames = 0; sw.Restart(); }
                    }
                }
                return StreamResult.Ended;
            }
            finally { AbortResponse(); }
        }

        /// <summary>Polls still pictures one after another - the path where the camera makes a different picture for each request, such as a face zoom.</summary>
        private void RunPolling()
        {
            bool view = !string.IsNullOrEmpty(DisplayMode);
            SetStatus(view ? "Live" : "Live (picture by picture)");
            while (!_stop && !_reconnect && !_paused)
            {
                int t0 = Environment.TickCount;
                int status; string err;
                byte[] jpg = view ? FetchView(out status, out err) : CameraApi.TrySnapshot(Host, Port, _user, _pass, out status, out err);
                if (jpg == null)
                {
                    // A 401 ends polling without an exception. Run then waits the normal backoff
                    // before trying again.
                    if (status == 401) { SetStatus("Wrong password - right-click > Camera Properties"); return; }
                    throw new System.IO.IOException(err.Length > 0 ? err : "No picture");
                }
                BytesReceived += jpg.Length;
                Deliver(jpg);
                // A view mode is polled at no more than 8 fps.
                int fps = view ? Math.Min(8, Math.Max(1, _profile.Fps)) : Math.Max(1, _profile.Fps);
                // The fetch time is subtracted from the frame period. For example, at 10 fps a 40
                // ms fetch leaves a 60 ms wait, and a slow fetch gives no wait at all.
                int wait = 1000 / fps - (Environment.TickCount - t0);
                if (wait > 0) _wake.WaitOne(wait);
            }
        }

        private byte[] FetchView(out int status, out string err)
        {
            // A full-size profile falls back to 1280x960 at quality 70.
            int w = _profile.PreviewWidth > 0 ? _profile.PreviewWidth : 1280, h = _profile.PreviewHeight > 0 ? _profile.PreviewHeight : 960;
            string q = "/cgi-bin/image.jpg?display_mode=" + Uri.EscapeDataString(DisplayMode) + "&preview&size=" + w + "x" + h + "&quality=" + (_profile.PreviewWidth > 0 ? _profile.Quality : 70) + "&error=empty";
            var res = CameraApi.Get(Host, Port, q, _user, _pass, 8000, 8 * 1024 * 1024);
            status = res.Status; err = res.Error ?? "";
            // Only a body that starts with the JPEG start marker FF D8 counts as a picture.
            if (res.Ok && res.Body.Length > 4 && res.Body[0] == 0xFF && res.Body[1] == 0xD8) return res.Body;
            if (res.Ok && err.Length == 0) err = "The camera didn't give a picture in this view mode";
            return null;
        }

        private void Deliver(byte[] jpg)
        {
            if (jpg == null || jpg.Length < 4) return;
            System.Drawing.Bitmap bmp;
            try { bmp = new System.Drawing.Bitmap(new System.IO.MemoryStream(jpg)); }
            catch { return; }           // a torn frame - skip it, the next one will be whole
            var h = FrameReady;
            // The handler owns the bitmap. With no subscriber it is disposed here.
            if (h != null) h(bmp); else bmp.Dispose();
        }

        private static byte[] ReadAll(System.IO.Stream s)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public void Dispose()
        {
            // The thread is not joined. It leaves at its next _stop check, and the closed response
            // and the wake signal make that check come soon.
            _stop = true;
            AbortResponse();
            _wake.Set();
        }
    }

    /// <summary>Pulls JPEG frames out of a "multipart/x-mixed-replace" stream without needing the server to pace them: a Content-Length is used when the camera sent one once, otherwise the JPEG itself is found by its markers.</summary>
    public class MjpegReader
    {
        private readonly System.IO.Stream _s;

        public MjpegReader(System.IO.Stream s) { _s = s; }

        /// <returns>One JPEG, or null when the stream has ended.</returns>
        public byte[] NextFrame()
        {
            // Skip part headers down to the blank line that ends them.
            int contentLength = -1;
            bool sawHeader = false, inJpeg = false;
            // At most 64 lines are read, so a stream with endless headers cannot hold the reader
            // here.
            for (int guard = 0; guard < 64; guard++)
            {
                string line = ReadLine();
                if (line == null) return null;
                // Blank lines before the first header, such as the CRLF after a boundary, are
                // skipped.
                if (line.Length == 0) { if (!sawHeader) continue; break; }
                // Bytes become chars one for one, so a line starting with 0xFF is image data.
                if (line[0] == 0xFF) { inJpeg = true; break; }     // camera skipped the header block: a JPEG already
                sawHeader = true;
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(line.Substring(colon + 1).Trim(), out contentLength);
            }
            // Only a length of 1 byte to just under 64 MiB is trusted. Any other value falls back
            // to the marker scan.
            if (contentLength > 0 && contentLength < 64 * 1024 * 1024)
            {
                byte[] jpg = new byte[contentLength];
                int got = 0;
                while (got < contentLength)
                {
                    int n = _s.Read(jpg, got, contentLength - got);
                    if (n <= 0) return null;
                    got += n;
                }
                return jpg;
            }
            // No length: read bytes until the JPEG end marker. (The scan part of the body stops at the first FF D9, which is what the marker is - camera JPEGs have no stuffed FF D9 in their headers.)
            using (var ms = new System.IO.MemoryStream())
            {
                int prev = -1, b;
                bool started = false;
                // A JPEG that began on the line just read goes on from that line's bytes.
                if (inJpeg && _line.Length > 1 && _line.GetBuffer()[1] == 0xD8) { _line.WriteTo(ms); started = true; prev = _line.GetBuffer()[_line.Length - 1]; }
                while ((b = _s.ReadByte()) >= 0)
                {
                    if (!started)
                    {
                        // Bytes before the start marker are dropped.
                        if (prev == 0xFF && b == 0xD8) { started = true; ms.WriteByte(0xFF); ms.WriteByte(0xD8); }
                    }
                    else
                    {
                        ms.WriteByte((byte)b);
                        if (prev == 0xFF && b == 0xD9) return ms.ToArray();
                    }
                    prev = b;
                }
                return null;
            }
        }

        private readonly System.IO.MemoryStream _line = new System.IO.MemoryStream();   // the bytes ReadLine last took, line end included

        private string ReadLine()
        {
            var sb = new System.Text.StringBuilder();
            int b;
            _line.SetLength(0);
            while ((b = _s.ReadByte()) >= 0)
            {
                _line.WriteByte((byte)b);
                if (b == '\n')
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] == '\r') sb.Length--;
                    return sb.ToString();
                }
                sb.Append((char)b);
                // A line is cut at 4097 characters, and the next call goes on from there.
                if (sb.Length > 4096) return sb.ToString();   // a long header line; stop on it rather than eat the image
            }
            return sb.Length > 0 ? sb.ToString() : null;     // stream ended
        }
    }
}
