using System;
using System.Drawing;
using System.Threading;

namespace MxScout.Core
{
    /// <summary>
    /// One tile's playback: the picture recorded at the time the bar asks for, from the camera's
    /// recordings (RecordingLibrary.Match - a folder, clip files or the camera itself). Requests come
    /// on the UI thread many times a second; one worker thread loads the minute that holds the time
    /// (ArchiveCamera.FindMinute, LoadedMinute) and decodes the frame (MxpegClip.GetFrame). It also
    /// carries the recording's sound (IAudioSource), read from the same minute.
    /// </summary>
    public class PlaybackSource : IAudioSource, IDisposable
    {
        readonly Camera _cam;
        readonly object _lock = new object();
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        Thread _thread;
        volatile bool _stop;

        // the newest request; the worker always takes the latest, skipping those it was too slow for
        DateTime _want = DateTime.MinValue; double _speed; bool _scrubbing; int _width = 160; long _asked, _done;

        LoadedMinute _loaded;            // the minute the picture and the sound come from
        LoadedMinute _shownMin; int _shownFrame = -1, _shownWidth;
        string _status = "";

        public ArchiveCamera Archive;    // RecordingLibrary.Match(cam), found when the worker starts
        public string Stats = "";

        /// <summary>The decoded picture and its recorded time. The bitmap stays the source's (the clip's
        /// frame cache): the receiver must not dispose it.</summary>
        public event Action<Bitmap, DateTime> FrameReady;
        /// <summary>"" while pictures show; "No recording at ..." where nothing is recorded (the form skips
        /// gaps on that), or what went wrong.</summary>
        public event Action<string> StatusChanged;

        public PlaybackSource(Camera cam) { _cam = cam; }

        public void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(Run) { IsBackground = true, Name = "Playback " + _cam.Display };
            _thread.Start();
        }

        public void Dispose()
        {
            _stop = true;
            _wake.Set();
            FrameReady = null; StatusChanged = null;
        }

        /// <summary>Show the picture recorded at t. speed 0 = paused, negative = backwards; while
        /// scrubbing only key frames are shown (no decoding forward through a whole GOP).</summary>
        public void Request(DateTime t, double speed, bool scrubbing, int widthPx)
        {
            lock (_lock) { _want = t; _speed = speed; _scrubbing = scrubbing; _width = widthPx; _asked++; }
            _wake.Set();
        }

        void Run()
        {
            try { Archive = RecordingLibrary.Match(_cam); } catch { }
            if (Archive == null) SetStatus("Recordings not found - is the folder/drive still there?");
            while (!_stop)
            {
                _wake.WaitOne(1000);
                if (_stop || Archive == null) continue;
                DateTime t; bool scrub; int w;
                lock (_lock)
                {
                    if (_asked == _done) continue;
                    _done = _asked; t = _want; scrub = _scrubbing; w = _width;
                }
                try { Show(t, scrub, w); }
                catch (Exception e) { SetStatus("Can't play the recording at " + t.ToString("yyyy-MM-dd HH:mm:ss") + ": " + e.Message); }
            }
        }

        void Show(DateTime t, bool scrubbing, int width)
        {
            LoadedMinute lm = MinuteAt(t);
            if (lm == null || lm.Clip.FrameCount == 0)
            {
                SetStatus("No recording at " + t.ToString("yyyy-MM-dd HH:mm:ss"));
                return;
            }
            int k = lm.FrameAt(t);
            if (scrubbing) k = lm.Clip.Index.KeyBefore(k);
            // the same frame at the same size is not decoded or sent again
            if (lm == _shownMin && k == _shownFrame && width == _shownWidth) { SetStatus(""); return; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Bitmap bmp = lm.Clip.GetFrame(k, width, true);
            if (bmp == null) { SetStatus("No recording at " + t.ToString("yyyy-MM-dd HH:mm:ss")); return; }
            _shownMin = lm; _shownFrame = k; _shownWidth = width;
            Stats = string.Format("{0}  |  frame {1}/{2}  |  {3:0.0} fps  |  {4:0.0} MB in {5:0} ms  |  decode {6:0} ms",
                Archive.ThroughCamera ? "camera" : "files", k + 1, lm.Clip.FrameCount, lm.Clip.Index.Fps,
                lm.Bytes / 1048576.0, lm.LoadMs, sw.Elapsed.TotalMilliseconds);
            SetStatus("");
            var h = FrameReady;
            if (h != null && !_stop) h(bmp, lm.TimeOf(k));
        }

        /// <summary>The loaded minute holding t: the one already loaded, else found and loaded. null
        /// where nothing is recorded.</summary>
        LoadedMinute MinuteAt(DateTime t)
        {
            LoadedMinute lm;
            lock (_lock) lm = _loaded;
            if (lm != null && t >= lm.Minute.Start && t < lm.Minute.End.AddSeconds(1)) return lm;
            RecMinute m = Archive.FindMinute(t);
            if (m == null) return null;
            return Load(m);
        }

        LoadedMinute Load(RecMinute m)
        {
            lock (_lock) if (_loaded != null && ReferenceEquals(_loaded.Minute, m)) return _loaded;
            SetStatus("Loading " + m + "...");
            LoadedMinute lm = LoadedMinute.Load(m);
            lock (_lock) _loaded = lm;
            return lm;
        }

        void SetStatus(string s)
        {
            if (s == _status) return;
            _status = s;
            var h = StatusChanged;
            if (h != null && !_stop) h(s);
        }

        /// <summary>The time of the recorded frame just after (dir &gt; 0) or before (dir &lt; 0) at, into
        /// the next or previous minute when at is on the edge of one; null when there is none.</summary>
        public DateTime? StepFrom(DateTime at, int dir)
        {
            var a = Archive;
            if (a == null || dir == 0) return null;
            try
            {
                LoadedMinute lm = MinuteAt(at);
                for (int tries = 0; tries < 2; tries++)
                {
                    if (lm != null)
                    {
                        int n = lm.Clip.FrameCount, k = lm.FrameAt(at);
                        if (dir > 0) { while (k < n && lm.TimeOf(k) <= at) k++; if (k < n) return lm.TimeOf(k); }
                        else { while (k >= 0 && lm.TimeOf(k) >= at) k--; if (k >= 0) return lm.TimeOf(k); }
                    }
                    // none on this side within the minute (or at is in a gap): the neighbouring minute
                    RecMinute m = dir > 0 ? a.NextMinuteAfter(lm != null ? lm.Minute.Start : at) : a.PrevMinuteBefore(lm != null ? lm.Minute.End : at);
                    if (m == null) return null;
                    lm = Load(m);
                }
            }
            catch { }
            return null;
        }

        // ---- sound: the loaded minute's, while playing forwards at 1x to 4x (faster sounds higher) ----
        DateTime _soundAt = DateTime.MinValue;     // the time of the next sample to write
        readonly short[] _chunk = new short[640];  // 80 ms at 8 kHz
        short[] _read = new short[640];            // the recording's samples behind one chunk (speed x more)

        public bool HasSound { get { var lm = _loaded; return lm != null && lm.HasAudio; } }

        public string Describe()
        {
            var lm = _loaded;
            return _cam.Display + " recording - " + (lm == null ? "nothing loaded yet"
                : lm.HasAudio ? "sound of " + lm.Minute : "no sound recorded in " + lm.Minute);
        }

        public void Pump(IAudioSink sink, float gain)
        {
            LoadedMinute lm; DateTime at; double speed; bool scrubbing;
            lock (_lock) { lm = _loaded; at = _want; speed = _speed; scrubbing = _scrubbing; }
            if (lm == null || !lm.HasAudio || speed < 1 || speed > 4 || scrubbing)
            {
                // paused, above 4x, backwards or dragging: no sound, and nothing old left playing
                if (_soundAt != DateTime.MinValue) { sink.Flush(); _soundAt = DateTime.MinValue; }
                return;
            }
            // What the device plays now lies QueuedMs behind what was written; more than half a second
            // away from the picture (a jump, or the first pump) starts the sound again at the picture.
            DateTime heard = _soundAt.AddMilliseconds(-sink.QueuedMs * speed);
            if (_soundAt == DateTime.MinValue || Math.Abs((heard - at).TotalSeconds) > 0.5)
            {
                sink.Flush(); _soundAt = at;
            }
            // About 320 ms is kept queued, as for live sound.
            while (sink.QueuedMs < 320 && _soundAt < lm.Minute.End)
            {
                int n = (int)(_chunk.Length * speed);
                if (_read.Length < n) _read = new short[n];
                Array.Clear(_read, 0, n);                  // ReadAudio leaves samples it has none for untouched
                lm.ReadAudio(_soundAt, _read, n);
                for (int i = 0; i < _chunk.Length; i++) _chunk[i] = _read[(int)(i * speed)];   // every speed-th sample: faster is higher
                Sound.Scale(_chunk, _chunk.Length, gain);
                sink.Write(_chunk, _chunk.Length);
                _soundAt = _soundAt.AddSeconds(n / (double)LoadedMinute.AudioRate);
            }
        }

        public void Detach() { _soundAt = DateTime.MinValue; }
    }
}
