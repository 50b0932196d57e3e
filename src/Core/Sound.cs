using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MxScout.Core;

public static class Sound
{
    public const int Rate = 8000;   // MxPEG sound: 8 kHz, 16-bit mono

    static IAudioSink _sink;        // the Windows sound device
    static IAudioSource _target;    // whatever we're listening to
    static Thread _thread;
    static readonly object _lock = new object();
    public static string LastError = "";
    public static string LoopError = "";
    static DateTime _toneUntil;

    public static bool Available => _sink != null;

    public static void Start(IAudioSink sink = null)
    {
        lock (_lock)
        {
            // If the device fails to open, the loop thread still starts; it stays quiet until
            // Reopen or UseSink supplies a sink.
            if (_sink == null)
                try { _sink = sink ?? new WaveOutSink(); }
                catch (Exception e) { LastError = e.Message; _sink = null; }
            if (_thread != null) return;
            _thread = new Thread(Loop) { IsBackground = true, Name = "Sound", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }
    }

    /// <summary>Reopen the sound device (after the user changes the output device).</summary>
    public static string Reopen()
    {
        lock (_lock)
        {
            // A sink handed in from outside is kept; only the WaveOutSink opened here is replaced.
            if (_sink != null && !(_sink is WaveOutSink)) return "";   // keep a sink that wasn't opened here
            try { _sink?.Dispose(); } catch { }
            _sink = null;
            try { _sink = new WaveOutSink(); LastError = ""; return ""; }
            catch (Exception e) { LastError = e.Message; return e.Message; }
        }
    }

    /// <summary>A short 660 Hz beep, played straight away (test button).</summary>
    public static string PlayTestTone()
    {
        IAudioSink sink;
        lock (_lock) { sink = _sink; }
        if (sink == null)
            return "No sound device is open" + (LastError.Length > 0 ? ": " + LastError : ".");
        var n = Rate;
        var buf = new short[n];
        for (int i = 0; i < n; i++)
        {
            // An 800-sample (100 ms) fade-in and fade-out stop the tone from clicking. The tone
            // runs Rate samples, one second at 8 kHz.
            double env = Math.Min(1, Math.Min(i, n - i) / 800.0);
            buf[i] = (short)(9000 * env * Math.Sin(2 * Math.PI * 660 * i / Rate));
        }
        // The 1.2 s window is a little longer than the one-second tone, so its tail is not flushed
        // by the loop.
        _toneUntil = DateTime.Now.AddSeconds(1.2);   // while the tone plays, the loop feeds nothing else
        sink.Flush();
        sink.Write(buf, n);
        return "";
    }

    /// <summary>A plain-English description of the current sound state (the Sound Info box).</summary>
    public static string Describe()
    {
        IAudioSource t; IAudioSink s;
        lock (_lock) { t = _target; s = _sink; }
        var set = ConfigStore.Config.Settings;
        var sb = new StringBuilder();
        sb.AppendLine("Sound device:  " + (s == null ? "NOT OPEN - " + (LastError.Length > 0 ? LastError : "none found") : "open (Windows default output)"));
        sb.AppendLine("All sound:  " + (set.SoundMuted ? "MUTED (toolbar speaker / Ctrl+M)" : "on") + ",  volume " + set.SoundVolume + "%");
        sb.AppendLine("Listening to:  " + (t == null ? "nothing - click a tile to make it the active one (a camera muted on its name bar gives no sound)" : t.Describe()));
        if (s != null) sb.AppendLine("Queued in the sound card:  " + s.QueuedMs + " ms");
        if (LoopError.Length > 0) sb.AppendLine("Last problem:  " + LoopError);
        return sb.ToString();
    }

    /// <summary>Replace the sound device with a sink that wasn't opened by Start.</summary>
    public static void UseSink(IAudioSink sink)
    {
        lock (_lock) { _sink?.Dispose(); _sink = sink; }
    }

    /// <summary>What to listen to: a camera's live microphone (LiveAudio), or a recording (AudioPlayer).</summary>
    public static IAudioSource Target
    {
        get => _target;
        set
        {
            lock (_lock)
            {
                // Setting the same source again does nothing, so the queued sound is not flushed.
                if (ReferenceEquals(_target, value)) return;
                var old = _target;
                _target = value;
                // The old source is detached inside the lock, so the loop cannot pump it after the
                // switch.
                try { old?.Detach(); } catch { }
                var sink = _sink;
                if (sink == null) return;
                sink.Flush();                       // drop anything still queued from the old source
            }
        }
    }

    /// <summary>The combined level: muted means silence, otherwise the volume slider squared
    /// (loudness isn't linear) with a boost at the top end.</summary>
    public static float Gain
    {
        get
        {
            var set = ConfigStore.Config.Settings;
            if (set.SoundMuted) return 0f;
            var v = Math.Max(0, Math.Min(100, set.SoundVolume)) / 100f;
            // Volume 100 gives a gain of 1.6 and volume 50 gives 0.4; Scale clips anything that
            // goes past 16 bits.
            return v * v * 1.6f;
        }
    }

    static void Loop()
    {
        bool quiet = true;
        while (true)
        {
            try
            {
                // Gain reads the settings outside the lock.
                var gain = Gain;
                lock (_lock)
                {
                    var src = _target;
                    var sink = _sink;
                    // While the test tone plays, nothing else is written and nothing is flushed.
                    if (DateTime.Now < _toneUntil) { /* keep our own tone, nothing else plays over it */ }
                    else if (sink != null && src != null && gain > 0)
                    {
                        src.Pump(sink, gain);
                        quiet = false;
                    }
                    else if (!quiet)
                    {
                        sink?.Flush();              // stopped or muted: don't let old sound keep playing
                        quiet = true;
                    }
                }
            }
            catch (Exception e) { LoopError = e.Message; }
            Thread.Sleep(40);
        }
    }

    /// <summary>Scale 16-bit samples in place by a gain factor, clipped to the 16-bit range.</summary>
    public static void Scale(short[] buf, int count, float gain)
    {
        // A gain within 0.001 of 1 leaves the samples untouched and skips the loop.
        if (Math.Abs(gain - 1f) < 0.001f) return;
        for (int i = 0; i < count; i++)
        {
            int v = (int)(buf[i] * gain);
            buf[i] = (short)(v > 32767 ? 32767 : v < -32768 ? -32768 : v);
        }
    }
}

/// <summary>
/// The live sound of a camera, read from its MxPEG stream ("faststream.jpg?stream=MxPEG"); the
/// AudioSegmentParser picks the sound out of it. On a 401 the login style (basic/digest) is switched
/// once before the error is shown.
/// </summary>
public class LiveAudio : IAudioSource
{
    readonly Camera _cam;
    Thread _thread;
    volatile HttpWebRequest _req;
    readonly ConcurrentQueue<short[]> _q = new ConcurrentQueue<short[]>();
    long _received;
    DateTime _lastSound = DateTime.MinValue;
    bool _digest;
    bool _triedBoth;
    public string Status = "";
    volatile object _run;
    DateTime _fillSince = DateTime.MinValue;
    readonly Queue<short> _res = new Queue<short>();
    int _burst = 4000;       // how much sound currently arrives at once (it arrives in bursts)
    bool _filling = true;

    public LiveAudio(Camera cam) { _cam = cam; }

    public string Describe()
    {
        if (_received == 0)
            return _cam.Display + " live microphone - " + (Status.Length > 0
                ? "can't get sound: " + Status
                : "connected, but no sound received yet (does the camera have a microphone, and is it switched on in the camera's Audio settings?)");
        // The counts are in samples at 8000 per second, so 16000 waiting samples show as 2000 ms.
        return _cam.Display + " live microphone - " + $"received {_received / (double)Sound.Rate:0.0} s of sound, {_res.Count * 1000 / Sound.Rate} ms waiting"
            + (_filling ? ", filling before playing" : ", playing") + (HasSound ? "" : " - nothing new for 3+ s");
    }

    /// <summary>Sound arrived within the last three seconds.</summary>
    public bool HasSound => (DateTime.Now - _lastSound).TotalSeconds < 3;

    /// <summary>
    /// Each write is 640 samples, 80 ms at 8 kHz.
    /// </summary>
    readonly short[] _chunk = new short[640];

    public void Pump(IAudioSink sink, float gain)
    {
        if (_thread == null)
        {
            // Each reader thread gets its own token object. Detach clears _run, so an old reader
            // stops even if a new one starts before it exits.
            var me = new object();
            _run = me;
            _thread = new Thread(() => Reader(me)) { IsBackground = true, Name = "Live sound " + _cam.Host };
            _thread.Start();
        }
        // Sound arrives in bursts. The reserve aims at about one burst plus a little; when it grows
        // far beyond that (a stall), it is cut back so the delay doesn't keep growing.

        int newData = 0;
        while (_q.TryDequeue(out var pkt)) { foreach (var s in pkt) _res.Enqueue(s); newData += pkt.Length; }
        _received += newData;
        // The burst estimate drops by 1/16 per pump that brings data, but jumps straight up to any
        // larger arrival.
        if (newData > 0) _burst = Math.Max(_burst * 15 / 16, newData);
        // The target reserve is one burst plus 2000 samples (250 ms), never more than 12000 (1.5
        // s).
        int low = Math.Min(_burst + 2000, 12000);
        // The reserve is cut back only when it exceeds the target by 16000 samples (2 s). It is
        // then trimmed to the target by dropping the oldest samples.
        if (_res.Count > low + 16000) { while (_res.Count > low) _res.Dequeue(); }

        // When everything ran dry, fill the reserve again before playing - but after 1.5 seconds of
        // filling, play whatever has arrived.
        if (sink.QueuedMs == 0 && !_filling && _res.Count == 0) _filling = true;
        if (_filling)
        {
            if (_fillSince == DateTime.MinValue) _fillSince = DateTime.Now;
            // Playback waits until the target is reached, or until 1.5 s of filling has passed
            // with at least one sample waiting.
            if (_res.Count < low && !(_res.Count > 0 && (DateTime.Now - _fillSince).TotalSeconds > 1.5)) return;
            _filling = false;
            _fillSince = DateTime.MinValue;
        }

        // About 320 ms is kept queued in the device, so a short delay in this loop does not cause
        // a gap.
        while (sink.QueuedMs < 320 && _res.Count > 0)
        {
            int c = Math.Min(_chunk.Length, _res.Count);
            for (int i = 0; i < c; i++) _chunk[i] = _res.Dequeue();
            Sound.Scale(_chunk, c, gain);
            sink.Write(_chunk, c);
        }
    }

    public void Detach()
    {
        _run = null;
        // Aborting the request unblocks a reader waiting in stream.Read.
        try { _req?.Abort(); } catch { }
        _thread = null;
        while (_q.TryDequeue(out _)) { }
        _res.Clear();
        _filling = true;
    }

    void Reader(object me)
    {
        while (_run == me)
        {
            try
            {
                // A port of 0 or below means the standard HTTP port 80.
                var req = CameraApi.MakeRequest(_cam.Host, _cam.Port <= 0 ? 80 : _cam.Port,
                    "/control/faststream.jpg?stream=MxPEG&fps=1", _cam.User, Secrets.Unprotect(_cam.PasswordProtected), 8000, _digest);
                req.ReadWriteTimeout = 15000;
                // KeepAlive is off so that each retry opens a fresh connection.
                req.KeepAlive = false;
                _req = req;
                using var resp = req.GetResponse();
                using var stream = resp.GetResponseStream();
                Status = "";
                // A connection that succeeds resets the switch flag, so a later 401 again gets one
                // retry with the other login style.
                _triedBoth = false;
                var parser = new AudioSegmentParser();
                byte[] buf = new byte[32768];
                int n;
                while (_run == me && (n = stream.Read(buf, 0, buf.Length)) > 0)
                    foreach (var pkt in parser.Feed(buf, n)) { _q.Enqueue(pkt); _lastSound = DateTime.Now; }
            }
            catch (WebException wx) when ((wx.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                wx.Response.Close();   // frees the refused request's connection
                if (_run != me) break;
                // The first 401 switches between basic and digest login and retries at once, with
                // no 3 s wait.
                if (!_triedBoth) { _triedBoth = true; _digest = !_digest; continue; }   // try the other login style first
                _triedBoth = false;
                Status = "the camera refused the login for sound (401). The picture uses the same name and password - "
                    + "check that this camera user may hear audio (camera > Admin Menu > Group Access Control Lists).";
            }
            catch (Exception e) { (e as WebException)?.Response?.Close(); if (_run == me) Status = e is WebException we ? CameraApi.Friendly(we) : e.Message; }
            // After any error or end of stream the reader waits 3 s before reconnecting, but stops
            // within 100 ms once detached.
            for (int i = 0; i < 30 && _run == me; i++) Thread.Sleep(100);   // wait 3 s, checking every 100 ms for Detach
        }
    }
}
